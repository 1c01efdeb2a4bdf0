using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Attached to the single-instance Waypoints prefab.
/// 
/// Expects a child CurvySpline object containing waypoints.
/// </summary>
public class WaypointsContainer : MonoBehaviour
{
    internal const float InterpolateDistance = 4.0f;

    private List<Vector2> waypoints;

    private static object PopulationLock = new object();

    public List<Vector2> GetWaypoints()
    {
        lock (PopulationLock)
        {
            // Built lazily on the first request; the lock keeps concurrent callers from building
            // it twice.
            if (waypoints == null)
            {
                Populate();
            }
        }

        return waypoints;
    }

    private void Populate()
    {
        var spline = FindObjectOfType<SceneSetup>().WaypointsSpline;
        
        // Refreshed before sampling so the length and interpolation reflect the current control
        // points.
        spline.RefreshImmediately(true, false, true);

        float distance = 0.0f;
        waypoints = new List<Vector2>();

        // Samples every 4 m along the spline, keeping only x and z as the 2D waypoint; the end
        // point is included only when the length is an exact multiple.
        while (distance < spline.Length)
        {
            var point = spline.InterpolateByDistance(distance);
            waypoints.Add(new Vector2(point.x, point.z));
            distance += InterpolateDistance;
        }

        // The waypoints have been copied, so the spline is no longer needed.
        spline.gameObject.SetActive(false);
    }
}
