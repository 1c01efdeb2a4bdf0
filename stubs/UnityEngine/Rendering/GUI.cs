// Stand-in for Unity's GUI: immediate-mode GUI. Nothing is drawn; a window's function still runs, as in OnGUI.
namespace UnityEngine
{
	public static class GUI
	{
		public delegate void WindowFunction(int id);

		public static GUISkin skin { get; } = new GUISkin();

		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
		{
			func(id);
			return clientRect;
		}
	}
}
