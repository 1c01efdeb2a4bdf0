// Stand-in for Unity's LayoutRebuilder: rebuilds a layout at once. This run lays nothing out (LayoutUtility
// measures on demand), so there is nothing to rebuild.
namespace UnityEngine.UI
{
	public class LayoutRebuilder
	{
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
		{
		}
	}
}
