// Stand-in for Unity's WheelFrictionCurve: a tyre's friction settings.
namespace UnityEngine
{
	public struct WheelFrictionCurve
	{
		public float stiffness { get; set; }
	}
}
