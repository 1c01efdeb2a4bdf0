// Stand-in for Unity's Rigidbody: keeps its state (velocities, mass, centre of mass, flags); its pose is the
// transform's. There is no simulation, so forces change nothing.
namespace UnityEngine
{
	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }
		public float mass { get; set; } = 1f;
		public Vector3 centerOfMass { get; set; }
		public RigidbodyConstraints constraints { get; set; }
		public bool isKinematic { get; set; }
		public bool useGravity { get; set; } = true;

		public Vector3 position
		{
			get { return transform.position; }
			set { transform.position = value; }
		}

		public Quaternion rotation
		{
			get { return transform.rotation; }
			set { transform.rotation = value; }
		}

		public void AddForce(Vector3 force)
		{
		}

		public void AddForceAtPosition(Vector3 force, Vector3 position)
		{
		}

		public void AddRelativeTorque(float x, float y, float z)
		{
		}

		/// <summary>Velocity of a world point moving with the body: v + ω × (p − world centre of mass).</summary>
		public Vector3 GetPointVelocity(Vector3 worldPoint)
		{
			return velocity + Vector3.Cross(angularVelocity, worldPoint - transform.TransformPoint(centerOfMass));
		}

		/// <summary>Asleep when its kinetic energy per unit mass is under the default sleep threshold (0.005).</summary>
		public bool IsSleeping()
		{
			return 0.5f * (velocity.sqrMagnitude + angularVelocity.sqrMagnitude) < 0.005f;
		}

		/// <summary>No colliders are simulated, so a sweep hits nothing.</summary>
		public bool SweepTest(Vector3 direction, out RaycastHit hitInfo)
		{
			hitInfo = default(RaycastHit);
			return false;
		}
	}
}
