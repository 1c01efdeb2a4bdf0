// Stand-in for Unity's Selectable: the base of interactive UI controls: interactable flag, state tints, the graphic
// they tint (found on the same GameObject in Awake when none is set), and the currently selected control.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour
	{
		internal static Selectable currentSelected;

		public bool interactable { get; set; } = true;

		public ColorBlock colors { get; set; } = new ColorBlock
		{
			normalColor = new Color32(255, 255, 255, 255),
			highlightedColor = new Color32(245, 245, 245, 255),
			pressedColor = new Color32(200, 200, 200, 255)
		};

		internal Graphic targetGraphic;

		public Image image
		{
			get { return targetGraphic as Image; }
			set { targetGraphic = value; }
		}

		protected override void Awake()
		{
			base.Awake();
			if (targetGraphic == null)
				targetGraphic = GetComponent<Graphic>();
		}

		public virtual void Select()
		{
			currentSelected = this;
		}
	}
}
