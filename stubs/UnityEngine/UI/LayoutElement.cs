// Stand-in for Unity's LayoutElement: overrides the sizes a layout gives its GameObject (-1 = no override).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class LayoutElement : UIBehaviour, ILayoutElement
	{
		public float preferredWidth { get; set; } = -1f;
		public float preferredHeight { get; set; } = -1f;

		int ILayoutElement.layoutPriority
		{
			get { return 1; }
		}
	}
}
