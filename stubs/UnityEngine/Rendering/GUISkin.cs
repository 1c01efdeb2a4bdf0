// Stand-in for Unity's GUISkin: the set of styles immediate-mode GUI elements use.
namespace UnityEngine
{
	public class GUISkin : Object
	{
		public GUIStyle label { get; set; } = new GUIStyle();
		public GUIStyle box { get; set; } = new GUIStyle();
	}
}
