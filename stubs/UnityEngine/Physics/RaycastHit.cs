// Stand-in for Unity's RaycastHit: where a ray or sweep struck.
namespace UnityEngine
{
	public struct RaycastHit
	{
		public Vector3 point { get; }
		public Vector3 normal { get; }
	}
}
