// Stand-in for Unity's EventSystem: the UI's input dispatcher, which event data belongs to (there is no pointer here).
namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
	}
}
