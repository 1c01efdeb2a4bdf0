// Stand-in for Unity's WheelCollider: keeps its settings. There is no ground to touch, so it is never grounded and
// the wheel's pose is its transform's.
namespace UnityEngine
{
	public class WheelCollider : Collider
	{
		public float mass { get; set; } = 20f;
		public float motorTorque { get; set; }
		public float steerAngle { get; set; }
		public WheelFrictionCurve forwardFriction { get; set; }
		public WheelFrictionCurve sidewaysFriction { get; set; }

		public bool isGrounded
		{
			get { return false; }
		}

		public bool GetGroundHit(out WheelHit hit)
		{
			hit = default(WheelHit);
			return false;
		}

		public void GetWorldPose(out Vector3 pos, out Quaternion quat)
		{
			pos = transform.position;
			quat = transform.rotation;
		}
	}
}
