// Stand-in for Unity's GL: immediate-mode drawing; nothing is drawn, the culling flag is kept.
namespace UnityEngine
{
	public static class GL
	{
		public const int QUADS = 7;

		public static bool invertCulling { get; set; }

		public static void PushMatrix()
		{
		}

		public static void PopMatrix()
		{
		}

		public static void LoadOrtho()
		{
		}

		public static void Begin(int mode)
		{
		}

		public static void Vertex3(float x, float y, float z)
		{
		}

		public static void End()
		{
		}

		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
		{
		}
	}
}
