/*
 * Samples a spline every InterpolateDistance units into x/z waypoints and indexes them in a
 * KD-tree, so the waypoint nearest a point can be found by its index.
 */
using System.Collections.Generic;
using UnityEngine;

public class RacingLine
{
    const float InterpolateDistance = 4;

    public List<Vector2> Waypoints;
    public int NumWaypoints;
    private KDTree2D<int> _waypointsTree;

    public RacingLine(CurvySpline spline)
    {
        spline.RefreshImmediately(true, false, true);
        float distance = 0;

        Waypoints = new List<Vector2>();
        // A length of 10 samples distances 0, 4 and 8, giving three waypoints.
        for (; distance < spline.Length; distance += InterpolateDistance)
        {
            var position = spline.InterpolateByDistance(distance);
            Waypoints.Add(new Vector2(position.x, position.z));
        }

        NumWaypoints = Waypoints.Count;


        _waypointsTree = new KDTree2D<int>(NumericUtils.Range(0, NumWaypoints), i => Waypoints[i]);
    }

    public int FindClosestWaypoint(Vector3 toPosition)
    {
        return FindClosestWaypoint(new Vector2(toPosition.x, toPosition.z));
    }

    /// <summary>
    /// The tree holds indices, so the result indexes Waypoints; the squared distance is discarded.
    /// </summary>
    public int FindClosestWaypoint(Vector2 toPosition)
    {
        float outDistanceSqr;
        return _waypointsTree.FindClosestToPoint(toPosition, out outDistanceSqr);
    }
}
