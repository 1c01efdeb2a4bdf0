using UnityEngine;

/// <summary>
/// Reports whether gizmos should draw for the current camera; it always returns false.
/// </summary>
public static class GizmoHelpers
{
	public static bool IsValidGizmoCamera()
	{
		return false;
	}
}
