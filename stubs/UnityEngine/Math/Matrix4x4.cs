// Stand-in for Unity's Matrix4x4: 4x4 transform matrix (fields mRowCol), for points as column vectors.
namespace UnityEngine
{
	/// <summary>
	/// Unity's Matrix4x4 also has identity and zero, an indexer, transpose, MultiplyPoint,
	/// GetColumn and == operators, none of which exist in this stub.
	/// </summary>
	public struct Matrix4x4
	{
		public float m00, m01, m02, m03;
		public float m10, m11, m12, m13;
		public float m20, m21, m22, m23;
		public float m30, m31, m32, m33;

		// Row-major copies, used by the general operations below.
		float[] ToArray() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };

		static Matrix4x4 FromArray(float[] a) => new Matrix4x4
		{
			m00 = a[0], m01 = a[1], m02 = a[2], m03 = a[3],
			m10 = a[4], m11 = a[5], m12 = a[6], m13 = a[7],
			m20 = a[8], m21 = a[9], m22 = a[10], m23 = a[11],
			m30 = a[12], m31 = a[13], m32 = a[14], m33 = a[15],
		};

		public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
		{
			Vector3 r = q * new Vector3(s.x, 0f, 0f);
			Vector3 u = q * new Vector3(0f, s.y, 0f);
			Vector3 f = q * new Vector3(0f, 0f, s.z);
			return new Matrix4x4
			{
				m00 = r.x, m01 = u.x, m02 = f.x, m03 = pos.x,
				m10 = r.y, m11 = u.y, m12 = f.y, m13 = pos.y,
				m20 = r.z, m21 = u.z, m22 = f.z, m23 = pos.z,
				m33 = 1f,
			};
		}

		public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { m00 = vector.x, m11 = vector.y, m22 = vector.z, m33 = 1f };

		// OpenGL-style projection, as Unity's: fov is vertical, in degrees.
		public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
		{
			float cot = 1f / Mathf.Tan(fov * Mathf.Deg2Rad * 0.5f);
			float depth = zNear - zFar;
			return new Matrix4x4
			{
				m00 = cot / aspect,
				m11 = cot,
				m22 = (zFar + zNear) / depth,
				m23 = 2f * zFar * zNear / depth,
				m32 = -1f,
			};
		}

		public Matrix4x4 inverse
		{
			get
			{
				// Gauss-Jordan elimination with partial pivoting; a singular matrix gives zero, as in Unity.
				float[] src = ToArray();
				double[,] m = new double[4, 8];
				for (int r = 0; r < 4; r++)
				{
					for (int c = 0; c < 4; c++)
						m[r, c] = src[r * 4 + c];
					m[r, r + 4] = 1;
				}
				for (int c = 0; c < 4; c++)
				{
					int pivot = c;
					for (int r = c + 1; r < 4; r++)
						if (System.Math.Abs(m[r, c]) > System.Math.Abs(m[pivot, c]))
							pivot = r;
					if (System.Math.Abs(m[pivot, c]) < 1e-12)
						return new Matrix4x4();
					for (int k = 0; k < 8; k++)
						(m[c, k], m[pivot, k]) = (m[pivot, k], m[c, k]);
					double d = m[c, c];
					for (int k = 0; k < 8; k++)
						m[c, k] /= d;
					for (int r = 0; r < 4; r++)
					{
						if (r == c)
							continue;
						double f = m[r, c];
						for (int k = 0; k < 8; k++)
							m[r, k] -= f * m[c, k];
					}
				}
				float[] res = new float[16];
				for (int r = 0; r < 4; r++)
					for (int c = 0; c < 4; c++)
						res[r * 4 + c] = (float)m[r, c + 4];
				return FromArray(res);
			}
		}

		public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(
			m00 * point.x + m01 * point.y + m02 * point.z + m03,
			m10 * point.x + m11 * point.y + m12 * point.z + m13,
			m20 * point.x + m21 * point.y + m22 * point.z + m23);

		public Vector3 MultiplyVector(Vector3 vector) => new Vector3(
			m00 * vector.x + m01 * vector.y + m02 * vector.z,
			m10 * vector.x + m11 * vector.y + m12 * vector.z,
			m20 * vector.x + m21 * vector.y + m22 * vector.z);

		public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
		{
			float[] a = lhs.ToArray(), b = rhs.ToArray(), res = new float[16];
			for (int r = 0; r < 4; r++)
				for (int c = 0; c < 4; c++)
					res[r * 4 + c] = a[r * 4] * b[c] + a[r * 4 + 1] * b[4 + c] + a[r * 4 + 2] * b[8 + c] + a[r * 4 + 3] * b[12 + c];
			return FromArray(res);
		}

		public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector) => new Vector4(
			lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
			lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
			lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
			lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);
	}
}
