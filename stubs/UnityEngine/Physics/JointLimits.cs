// Stand-in for Unity's JointLimits: a hinge's angle range in degrees.
namespace UnityEngine
{
	public struct JointLimits
	{
		public float min { get; set; }
		public float max { get; set; }
	}
}
