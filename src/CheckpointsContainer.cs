/*
 * Turns the scene's checkpoint colliders into linked CheckpointInfo records, built lazily on first
 * query and then reused. Each record holds its nearest waypoint, links to its neighbours forming a
 * loop, and the range of waypoint indices a car may occupy while approaching it.
 * IsWaypointInAllowableRange tests indices against that range.
 */
using System.Collections.Generic;
using UnityEngine;

public class CheckpointsContainer : MonoBehaviour
{
    public WaypointsContainer WaypointsContainer;
    private Dictionary<Collider, CheckpointInfo> checkpointsByCollider;
    private Dictionary<int, CheckpointInfo> checkpointsByIndex;

    public Dictionary<Collider, CheckpointInfo> GetCheckpointsByCollider()
    {
        EnsurePopulated();
        return checkpointsByCollider;
    }

    public CheckpointInfo GetStartFinishLineCheckpoint()
    {
        EnsurePopulated();
        // Child 0 is always the start/finish line; with no checkpoint children the key is absent
        // and this lookup throws.
        return checkpointsByIndex[0];
    }

    /// <summary>
    /// Static, so every container instance shares one lock.
    /// </summary>
    private static readonly object PopulationLock = new object();
    private void EnsurePopulated()
    {
        lock (PopulationLock)
        {
            if (checkpointsByCollider == null)
            {
                Populate();
            }
        }
    }

    private void Populate()
    {
        var allWaypoints = WaypointsContainer.GetWaypoints();

        var checkpointsContainer = FindObjectOfType<SceneSetup>().CheckpointsContainer;

        checkpointsByCollider = new Dictionary<Collider, CheckpointInfo>();
        checkpointsByIndex = new Dictionary<int, CheckpointInfo>();
        // Child order defines checkpoint order, so reordering children changes the indices and
        // which checkpoint is the start/finish line.
        for (var i = 0; i < checkpointsContainer.childCount; i++)
        {
            var checkpointCollider = checkpointsContainer.GetChild(i).GetComponent<Collider>();

            var checkpointData = new CheckpointInfo
            {
                CheckpointIndex = i,
                IsStartFinishLine = i == 0,
                InfinitePlanePoint = checkpointCollider.bounds.center,
                InfinitePlaneNormal = checkpointCollider.transform.forward.normalized,
                ClosestWaypointIndex = FindClosestWaypointIndex(allWaypoints, checkpointCollider.bounds.center),
                TotalNumWaypointsOnEntireTrack = allWaypoints.Count
            };
            // Add throws if the same collider appears twice.
            checkpointsByCollider.Add(checkpointCollider, checkpointData);
            checkpointsByIndex.Add(i, checkpointData);
        }

        for (var i = 0; i < checkpointsByCollider.Count; i++)
        {
            var thisCheckpoint = checkpointsByIndex[i];
            // Checkpoint 0's predecessor is the last checkpoint, which closes the loop.
            var prevCheckpoint = checkpointsByIndex[i == 0 ? checkpointsByCollider.Count-1 : i - 1];

            thisCheckpoint.PrevCheckpoint = prevCheckpoint;
            prevCheckpoint.NextCheckpoint = thisCheckpoint;

            // Separated into a few statements so we can tell what's going on
            var lowerBoundExclusive = prevCheckpoint.ClosestWaypointIndex + 1;
            var upperBoundInclusive = thisCheckpoint.ClosestWaypointIndex;

            // If the previous checkpoint sits at the last waypoint, the lower bound equals the
            // waypoint count, and the modulo folds it to 0.
            thisCheckpoint.MinAllowableWaypointIndexOnApproach = lowerBoundExclusive % allWaypoints.Count; // handle trivial case
            thisCheckpoint.MaxAllowableWaypointIndexOnApproach = upperBoundInclusive % allWaypoints.Count;
            // Wraps across the start of the waypoint list; e.g. 100 waypoints, previous at 95,
            // this at 3: lower bound 96, width 3 - 96 + 1 + 100 = 8.
            thisCheckpoint.AllowableWaypointIndexRangeWidth = upperBoundInclusive - lowerBoundExclusive + 1;
            if (thisCheckpoint.AllowableWaypointIndexRangeWidth < 0)
            {
                thisCheckpoint.AllowableWaypointIndexRangeWidth += allWaypoints.Count;
            }
        }
    }

    private int FindClosestWaypointIndex(List<Vector2> allWaypoints, Vector3 location)
    {
        var location2D = new Vector2(location.x, location.z);
        // Distances are compared in the x/z plane only, so height is ignored.
        return allWaypoints.IndexOfMin(waypoint => (waypoint - location2D).sqrMagnitude);
    }
}

public class CheckpointInfo
{
    public bool IsStartFinishLine;
    public int CheckpointIndex;
    public Vector3 InfinitePlanePoint;
    public Vector3 InfinitePlaneNormal;
    public int ClosestWaypointIndex;
    public CheckpointInfo NextCheckpoint;
    public CheckpointInfo PrevCheckpoint;
    public int MinAllowableWaypointIndexOnApproach;
    public int MaxAllowableWaypointIndexOnApproach;
    public int AllowableWaypointIndexRangeWidth;
    public int TotalNumWaypointsOnEntireTrack;

    public bool IsWaypointInAllowableRange(int waypointIndex)
    {
        // Shifts indices so the minimum maps to 0. For example, with min 11, width 10 and 100
        // waypoints, index 20 gives 9 (inside) and index 10 gives -1 + 100 = 99 (outside).
        var adjustedIndex = waypointIndex - MinAllowableWaypointIndexOnApproach;
        if (adjustedIndex < 0)
            adjustedIndex += TotalNumWaypointsOnEntireTrack;

        // Strict comparison; the width counts every index from the minimum up to and including
        // the checkpoint's own nearest waypoint, so that waypoint falls inside the range.
        return adjustedIndex < AllowableWaypointIndexRangeWidth;
    }
}
