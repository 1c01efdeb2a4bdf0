// Stand-in for Unity's RenderSettings: the scene's lighting settings, kept.
namespace UnityEngine
{
	public static class RenderSettings
	{
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
		public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
		public static bool fog { get; set; }
		public static Material skybox { get; set; }
	}
}
