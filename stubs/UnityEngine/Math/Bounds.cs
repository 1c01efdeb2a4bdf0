// Stand-in for Unity's Bounds: axis-aligned box given by center and extents (half the size).
namespace UnityEngine
{
	/// <summary>
	/// Here center, extents and size are read-only and SetMinMax is private, while Unity's Bounds
	/// lets each of these, and min and max, be set.
	/// </summary>
	public struct Bounds
	{
		Vector3 m_Center;
		Vector3 m_Extents;

		public Bounds(Vector3 center, Vector3 size)
		{
			m_Center = center;
			m_Extents = size * 0.5f;
		}

		public Vector3 center { get => m_Center; }
		public Vector3 extents { get => m_Extents; }
		public Vector3 size { get => m_Extents * 2f; }
		public Vector3 min => m_Center - m_Extents;
		public Vector3 max => m_Center + m_Extents;

		void SetMinMax(Vector3 min, Vector3 max)
		{
			m_Extents = (max - min) * 0.5f;
			m_Center = min + m_Extents;
		}

		public void Encapsulate(Vector3 point)
		{
			Vector3 lo = min, hi = max;
			SetMinMax(
				new Vector3(Mathf.Min(lo.x, point.x), Mathf.Min(lo.y, point.y), Mathf.Min(lo.z, point.z)),
				new Vector3(Mathf.Max(hi.x, point.x), Mathf.Max(hi.y, point.y), Mathf.Max(hi.z, point.z)));
		}

		public void Encapsulate(Bounds bounds)
		{
			Encapsulate(bounds.min);
			Encapsulate(bounds.max);
		}

		public static bool operator ==(Bounds lhs, Bounds rhs) => lhs.center == rhs.center && lhs.extents == rhs.extents;
		public static bool operator !=(Bounds lhs, Bounds rhs) => !(lhs == rhs);

		public override bool Equals(object other) => other is Bounds b && center.Equals(b.center) && extents.Equals(b.extents);
		public override int GetHashCode() => center.GetHashCode() ^ (extents.GetHashCode() << 2);

		public override string ToString() => string.Format("Center: {0}, Extents: {1}", m_Center, m_Extents);
	}
}
