// Stand-in for Unity's layout groups (LayoutGroup, HorizontalOrVerticalLayoutGroup, VerticalLayoutGroup): they
// arrange their children; this run does not lay UI out.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class LayoutGroup : UIBehaviour
	{
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
	}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}
}
