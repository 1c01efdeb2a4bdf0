// Stand-in for Unity's BaseEventData: the data of a UI input event.
namespace UnityEngine.EventSystems
{
	public class BaseEventData
	{
		public BaseEventData(EventSystem eventSystem)
		{
		}
	}
}
