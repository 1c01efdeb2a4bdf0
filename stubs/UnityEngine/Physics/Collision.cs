// Stand-in for Unity's Collision: what OnCollisionEnter/Exit are told about a contact.
namespace UnityEngine
{
	public class Collision
	{
		internal Collider otherCollider;
		internal ContactPoint[] contactPoints = new ContactPoint[0];
		internal Vector3 collisionImpulse;
		internal Vector3 collisionRelativeVelocity;

		public Collider collider
		{
			get { return otherCollider; }
		}

		public GameObject gameObject
		{
			get { return otherCollider != null ? otherCollider.gameObject : null; }
		}

		public ContactPoint[] contacts
		{
			// Gives back the same array on every call, unlike Unity, whose contacts hands out a
			// new copy each time.
			get { return contactPoints; }
		}

		public Vector3 impulse
		{
			get { return collisionImpulse; }
		}

		public Vector3 relativeVelocity
		{
			get { return collisionRelativeVelocity; }
		}
	}
}
