// Stand-in for Unity's SphereCollider: a sphere (centre, radius); bounds follow the transform's scale.
namespace UnityEngine
{
	public class SphereCollider : Collider
	{
		public Vector3 center { get; }
		public float radius { get; set; } = 0.5f;

		public override Bounds bounds
		{
			get
			{
				Vector3 s = transform.lossyScale;
				float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
				return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
			}
		}
	}
}
