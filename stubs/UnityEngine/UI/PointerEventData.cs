// Stand-in for Unity's PointerEventData: a pointer (touch or mouse) event: where it is, where it pressed, whether
// it is dragging.
namespace UnityEngine.EventSystems
{
	public class PointerEventData : BaseEventData
	{
		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}

		public Vector2 position { get; set; }
		public Vector2 pressPosition { get; set; }
		public bool dragging { get; }
	}
}
