// Stand-in for Unity's Gizmos: editor-only drawing aids; the settings are kept and nothing is drawn.
namespace UnityEngine
{
	public static class Gizmos
	{
		public static Color color { get; set; } = Color.white;

		public static void DrawLine(Vector3 from, Vector3 to)
		{
		}

		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation)
		{
		}
	}
}
