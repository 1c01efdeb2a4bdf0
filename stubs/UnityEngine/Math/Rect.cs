// Stand-in for Unity's Rect: 2D rectangle given by x, y, width, height (y grows upwards in UI space).
using System.Globalization;

namespace UnityEngine
{
	/// <summary>
	/// Every property is read-only here and min, Contains and Overlaps are absent, while Unity's
	/// Rect lets position, size, center and each edge be set.
	/// </summary>
	public struct Rect
	{
		float m_XMin;
		float m_YMin;
		float m_Width;
		float m_Height;

		public Rect(float x, float y, float width, float height)
		{
			m_XMin = x;
			m_YMin = y;
			m_Width = width;
			m_Height = height;
		}

		public Rect(Vector2 position, Vector2 size)
			: this(position.x, position.y, size.x, size.y)
		{
		}

		public float x { get => m_XMin; }
		public float y { get => m_YMin; }
		public float width { get => m_Width; }
		public float height { get => m_Height; }

		public Vector2 position
		{
			get => new Vector2(m_XMin, m_YMin);
		}

		public Vector2 size
		{
			get => new Vector2(m_Width, m_Height);
		}

		public Vector2 center
		{
			get => new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);
		}

		public Vector2 max
		{
			get => new Vector2(xMax, yMax);
		}

		public float xMin
		{
			get => m_XMin;
		}

		public float yMin
		{
			get => m_YMin;
		}

		public float xMax { get => m_Width + m_XMin; }
		public float yMax { get => m_Height + m_YMin; }

		public static bool operator ==(Rect lhs, Rect rhs) =>
			lhs.m_XMin == rhs.m_XMin && lhs.m_YMin == rhs.m_YMin && lhs.m_Width == rhs.m_Width && lhs.m_Height == rhs.m_Height;
		public static bool operator !=(Rect lhs, Rect rhs) => !(lhs == rhs);

		public override bool Equals(object other) => other is Rect r && this == r;
		public override int GetHashCode() => m_XMin.GetHashCode() ^ (m_Width.GetHashCode() << 2) ^ (m_YMin.GetHashCode() >> 2) ^ (m_Height.GetHashCode() >> 1);

		public override string ToString() =>
			string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
	}
}
