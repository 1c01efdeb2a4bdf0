// Stand-in for Unity's VertexHelper: collects a UI mesh as vertices and triangle indices, which are kept.
using System.Collections.Generic;

namespace UnityEngine.UI
{
	public class VertexHelper
	{
		internal readonly List<UIVertex> vertices = new List<UIVertex>();
		internal readonly List<int> indices = new List<int>();

		public void Clear()
		{
			vertices.Clear();
			indices.Clear();
		}

		/// <summary>Four corners in winding order make two triangles (0,1,2) and (2,3,0).</summary>
		public void AddUIVertexQuad(UIVertex[] verts)
		{
			int start = vertices.Count;
			vertices.AddRange(verts);
			indices.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 3, start });
		}

		/// <summary>Every three vertices make a triangle.</summary>
		public void AddUIVertexTriangleStream(List<UIVertex> verts)
		{
			int start = vertices.Count;
			vertices.AddRange(verts);
			for (int i = 0; i < verts.Count; i++)
				indices.Add(start + i);
		}

		/// <summary>Fills the list with one vertex per triangle corner.</summary>
		public void GetUIVertexStream(List<UIVertex> stream)
		{
			stream.Clear();
			foreach (int index in indices)
				stream.Add(vertices[index]);
		}
	}
}
