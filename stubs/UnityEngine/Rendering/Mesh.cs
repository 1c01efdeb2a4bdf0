// Stand-in for Unity's Mesh: keeps its vertex arrays (handed out as copies, as Unity does); setting vertices
// recomputes the bounds, and RecalculateNormals works out area-weighted vertex normals from the triangles.
using System;

namespace UnityEngine
{
	public class Mesh : Object
	{
		Vector3[] meshVertices = new Vector3[0];
		Vector3[] meshNormals = new Vector3[0];
		Vector2[] meshUv = new Vector2[0];
		Color[] meshColors = new Color[0];
		int[] meshTriangles = new int[0];

		public Bounds bounds { get; set; }

		public Vector3[] vertices
		{
			get { return (Vector3[])meshVertices.Clone(); }
			set
			{
				meshVertices = (Vector3[])value.Clone();
				RecalculateBounds();
			}
		}

		public Vector3[] normals
		{
			get { return (Vector3[])meshNormals.Clone(); }
			set { meshNormals = (Vector3[])value.Clone(); }
		}

		public Vector2[] uv
		{
			get { return (Vector2[])meshUv.Clone(); }
			set { meshUv = (Vector2[])value.Clone(); }
		}

		public Color[] colors
		{
			set { meshColors = (Color[])value.Clone(); }
		}

		public int[] triangles
		{
			get { return (int[])meshTriangles.Clone(); }
			set { meshTriangles = (int[])value.Clone(); }
		}

		internal Mesh Copy()
		{
			// The arrays are never changed in place (set and get copy them), so the copy may share them.
			return new Mesh
			{
				name = name + " Instance",
				meshVertices = meshVertices, meshNormals = meshNormals, meshUv = meshUv,
				meshColors = meshColors, meshTriangles = meshTriangles, bounds = bounds
			};
		}

		public void MarkDynamic()
		{
		}

		void RecalculateBounds()
		{
			if (meshVertices.Length == 0)
			{
				bounds = new Bounds(Vector3.zero, Vector3.zero);
				return;
			}
			var b = new Bounds(meshVertices[0], Vector3.zero);
			foreach (Vector3 v in meshVertices)
				b.Encapsulate(v);
			bounds = b;
		}

		public void RecalculateNormals()
		{
			var result = new Vector3[meshVertices.Length];
			for (int i = 0; i + 2 < meshTriangles.Length; i += 3)
			{
				int a = meshTriangles[i], b = meshTriangles[i + 1], c = meshTriangles[i + 2];
				// The cross product's length is twice the triangle's area, which weights the sum.
				Vector3 face = Vector3.Cross(meshVertices[b] - meshVertices[a], meshVertices[c] - meshVertices[a]);
				result[a] += face;
				result[b] += face;
				result[c] += face;
			}
			for (int i = 0; i < result.Length; i++)
				result[i] = result[i].normalized;
			meshNormals = result;
		}
	}
}
