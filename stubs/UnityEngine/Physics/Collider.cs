// Stand-in for Unity's Collider: a shape that takes part in physics; nothing collides here. Its world bounds are
// worked out from the shape and the transform.
namespace UnityEngine
{
	public class Collider : Component
	{
		public Rigidbody attachedRigidbody
		{
			get { return GetComponentInParent<Rigidbody>(); }
		}

		/// <summary>A collider with no shape of its own is a point at its transform.</summary>
		public virtual Bounds bounds
		{
			get { return new Bounds(transform.position, Vector3.zero); }
		}
	}
}
