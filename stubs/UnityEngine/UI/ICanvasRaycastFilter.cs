// Stand-in for Unity's ICanvasRaycastFilter: lets a UI element refuse a pointer raycast at a screen point.
namespace UnityEngine
{
	public interface ICanvasRaycastFilter
	{
		bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
	}
}
