// Stand-in for Unity's ContactPoint: one point of a collision.
namespace UnityEngine
{
	public struct ContactPoint
	{
		internal Vector3 contactPoint;
		internal Vector3 contactNormal;
		internal Collider contactOtherCollider;

		public Vector3 point
		{
			get { return contactPoint; }
		}

		public Vector3 normal
		{
			get { return contactNormal; }
		}

		public Collider otherCollider
		{
			get { return contactOtherCollider; }
		}
	}
}
