// Stand-in for Unity's GUISkin: the set of styles immediate-mode GUI elements use.
namespace UnityEngine
{
	public class GUISkin : Object
	{
		public GUIStyle label { get; } = new GUIStyle();
		public GUIStyle box { get; } = new GUIStyle();
	}
}
