// Stand-in for Unity's Canvas: the root that UI elements draw under; ForceUpdateCanvases rebuilds dirty graphics now.
namespace UnityEngine
{
	public class Canvas : Behaviour
	{
		public static void ForceUpdateCanvases()
		{
			UI.Graphic.RebuildDirtyGraphics();
		}
	}
}
