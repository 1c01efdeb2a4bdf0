using System;
using System.IO;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;

// Appends car state to a log file, one row per physics tick while a wheel is on the ground. In numerical order:
// 1. player controlled orientation
// 2. local x offset to the closest waypoint
// 3. local rotation about Y axis (angle) towards a waypoint +4 waypoints from the nearest waypoint 
// 4. local rotation about X axis (pitch) towards a waypoint +4 waypoints from the nearest waypoint 
// 5. local rotation about Y axis (angle) towards a waypoint +17 waypoints from the nearest waypoint
// 6. local rotation about X axis (pitch) towards a waypoint +17 waypoints from the nearest waypoint
// 7. local velocity along X axis
// 8. local velocity along Y axis
// 9. local velocity along Z axis
public class DrivingLog : MonoBehaviour
{
	/// <summary>
	/// Rows are only written while a wheel touches the ground, so airborne stretches leave gaps.
	/// </summary>
	private const int LookaheadNearDistance = 16;
	private const int LookaheadFarDistance = 70;
	private const int LookaheadNearWaypoints = 4;
	private const int LookaheadFarWaypoints = 17;

    public WaypointsContainer WaypointsContainer;

	private CarScript carScript;
	private ControllerBase controller;
	private LapProgressWatcher lapProgressWatcher;

	// Waypoints in world space, at terrain height
	private List<Vector3> waypoints;

	/// <summary>
	/// Static and opened with append, so rows from every session and every car with this script go
	/// into the same file.
	/// </summary>
	private static string LogPath;
	private StreamWriter outputWriter;
	private static StreamWriter sharedWriter;
	private static int sharedWriterUsers;

	private void Start()
	{
		carScript = GetComponent<CarScript>();
		controller = carScript.CarController;
		lapProgressWatcher = carScript.LapProgressWatcher;
		var terrain = UnityEngine.Object.FindObjectOfType<SceneSetup>().Terrain;
		// Waypoints are lifted to terrain height so the pitch columns reflect slopes.
		waypoints = WaypointsContainer.GetWaypoints().Select(w => new Vector3(w.x, terrain.SampleHeight(new Vector3(w.x, 0, w.y)), w.y)).ToList();
		if(sharedWriter == null)
		{
			LogPath = LogPath ?? Path.Combine(UnityEngine.Application.persistentDataPath, "DrivingLog.txt");
			sharedWriter = new StreamWriter(LogPath, append:true);
		}
		sharedWriterUsers++;
		outputWriter = sharedWriter;
	}

	private void OnDestroy()
	{
		if(outputWriter != null && --sharedWriterUsers == 0)
		{
			sharedWriter.Dispose();
			sharedWriter = null;
		}
	}

	private void FixedUpdate()
	{
		if(!carScript.IsAnyWheelOnGround())
		{
			return;
		}

		var posWorld = transform.position;
		// Applies the same 180° heading convention used when cars are placed.
		var rotWorld = Quaternion.AngleAxis(180, Vector3.up)*transform.rotation; // Add a correction from the legacy rotation conventions
		
		var rotLocalToWorldInverse = Quaternion.Inverse(rotWorld);

		var playerDesiredAngle = Quaternion.Euler(0, controller.GetDesiredWorldAngle(), 0);
		var playerDesiredAngleLocal = rotLocalToWorldInverse*playerDesiredAngle;

		// Car-relative velocity: x is sideways, y is vertical, z is along the heading.
		var velocityLocal = rotLocalToWorldInverse*carScript.carRigidbody.velocity;

		float closestWaypointDistSqr;
		var closestWaypointIndex = lapProgressWatcher.FindClosestWaypointIndexToCurrentPosition(out closestWaypointDistSqr);

		// Modulo wraps the lookahead past the end of the lap.
		var nearWaypointIndex = (closestWaypointIndex + LookaheadNearWaypoints) % waypoints.Count;
		var farWaypointIndex = (closestWaypointIndex + LookaheadFarWaypoints) % waypoints.Count;
		var closestWaypoint = waypoints[closestWaypointIndex];
		var nearWaypoint = waypoints[nearWaypointIndex];
		var farWaypoint = waypoints[farWaypointIndex];

		var closestPositionLocal = rotLocalToWorldInverse*(closestWaypoint - posWorld);
		var nearWaypointDirLocal = rotLocalToWorldInverse*(nearWaypoint - posWorld);
		var farWaypointDirLocal = rotLocalToWorldInverse*(farWaypoint - posWorld);

		// Yaw and pitch that turn the car's forward axis onto the waypoint direction.
		var nearWaypointDirToFacingRot = Quaternion.FromToRotation(Vector3.forward, nearWaypointDirLocal);
		var farWaypointDirToFacingRot = Quaternion.FromToRotation(Vector3.forward, farWaypointDirLocal);

		var dataRow = new[]
		{
			NormaliseAngle(playerDesiredAngleLocal.eulerAngles.y), // player controlled orientation
			closestPositionLocal.x, // local x offset to the closest waypoint
			NormaliseAngle(nearWaypointDirToFacingRot.eulerAngles.y), // local rotation about Y axis (angle) towards a waypoint +4 waypoints from the nearest waypoint
			NormaliseAngle(nearWaypointDirToFacingRot.eulerAngles.x), // local rotation about X axis (pitch) towards a waypoint +4 waypoints from the nearest waypoint
			NormaliseAngle(farWaypointDirToFacingRot.eulerAngles.y), // local rotation about Y axis (angle) towards a waypoint +17 waypoints from the nearest waypoint
			NormaliseAngle(farWaypointDirToFacingRot.eulerAngles.x), // local rotation about X axis (pitch) towards a waypoint +17 waypoints from the nearest waypoint
			velocityLocal.x, // local velocity along X axis
			velocityLocal.y, // local velocity along Y axis
			velocityLocal.z, // local velocity along Z axis
		};

		WriteRow(dataRow);
	}

	private void WriteRow(float[] dataRow)
	{
		var isFirst = true;
		foreach(var d in dataRow)
		{
			if(isFirst)
			{
				// Each row is written as "[ a, b, ... ]," so a row ends with a trailing comma.
				outputWriter.Write("[ ");
				isFirst = false;
			}
			else
			{
				outputWriter.Write(", ");
			}

			outputWriter.Write(d);
		}
		
		outputWriter.WriteLine(" ],");
	}

	private float NormaliseAngle(float angle)
	{
		// Maps Euler angles from 0–360 into -180–180, e.g. 350 becomes -10 and 90 stays 90.
		return (angle + 180)%360 - 180;
	}
}
