// Stand-in for Unity's HingeJoint: a joint turning about one axis, within limits; settings kept.
namespace UnityEngine
{
	public class HingeJoint : Joint
	{
		public JointLimits limits { get; set; }
		public bool useLimits { get; }
	}
}
