// Stand-in for Unity's WheelHit: what a wheel touched, with the force of the contact.
namespace UnityEngine
{
	public struct WheelHit
	{
		public float force { get; }
	}
}
