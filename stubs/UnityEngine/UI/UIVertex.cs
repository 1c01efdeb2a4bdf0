// Stand-in for Unity's UIVertex: one vertex of a UI mesh.
namespace UnityEngine
{
	public struct UIVertex
	{
		public Vector3 position;
		public Vector3 normal;
		public Color32 color;
		public Vector2 uv0;

		/// <summary>A white vertex at the origin facing the viewer.</summary>
		public static UIVertex simpleVert
		{
			get { return new UIVertex { normal = Vector3.back, color = new Color32(255, 255, 255, 255) }; }
		}
	}
}
