// Stand-in for Unity's Graphics: draw calls; nothing is drawn.
namespace UnityEngine
{
	public static class Graphics
	{
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer)
		{
		}
	}
}
