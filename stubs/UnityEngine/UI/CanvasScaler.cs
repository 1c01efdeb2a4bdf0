// Stand-in for Unity's CanvasScaler: scales a canvas to the screen (this run keeps a scale of 1).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class CanvasScaler : UIBehaviour
	{
	}
}
