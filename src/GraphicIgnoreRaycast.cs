using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Graphic that can ignore raycasts.
/// </summary>
public class GraphicIgnoreRaycast : MonoBehaviour, ICanvasRaycastFilter
{
    /// <summary>
    /// Always false, so the raycast passes through this object's UI to whatever lies beneath.
    /// </summary>
    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        return false;
    }
}
