/*
 * Moves a camera along the track spline while aiming it just ahead of the player car. Init finds
 * the scene objects, drops the spline's control points onto the terrain and refreshes the spline.
 * SetParams plans a pass timed so the camera and car meet halfway through it. Update then follows
 * that plan by elapsed time, offsetting sideways and holding a height above the terrain. Init must
 * run before SetParams, which reads the spline and the car's rigidbody.
 */
using System.Collections.Generic;
using UnityEngine;

public class OnTrackSpline : MonoBehaviour
{
	public enum CameraSpeed
	{
		Static,
		Slow,
		Med,
		Fast,
		MedReverse
	}

	private const float LookAheadDistance = 6f;

	/// <summary>
	/// Speeds along the spline in distance per second. A negative speed travels against the track
	/// direction.
	/// </summary>
	private static Dictionary<CameraSpeed, float> cameraSpeeds = new Dictionary<CameraSpeed, float>
	{
		{
			CameraSpeed.Static,
			0f
		},
		{
			CameraSpeed.Slow,
			20f
		},
		{
			CameraSpeed.Med,
			45f
		},
		{
			CameraSpeed.Fast,
			70f
		},
		{
			CameraSpeed.MedReverse,
			-45f
		}
	};

	private Transform cameraTransform;

	private CurvySpline trackSpline;

	private Transform targetObject;

	private LapProgressWatcher targetObjectLapProgressWatcher;

	private Rigidbody targetObjectRigidbody;

	private Terrain terrain;

	private float movementStartDistanceAlongTrack;

	private float movementTotalDistanceToCover;

	private float movementStartTime;

	private float movementDuration = 1f;

	private float movementHeightAboveGround;

	private float movementLateralDistanceFromTrack;

	private bool disableTweeningForNextUpdate;

	public void Init()
	{
		cameraTransform = base.GetComponent<Transform>();
		SceneSetup sceneSetup = Object.FindObjectOfType<SceneSetup>();
		trackSpline = sceneSetup.WaypointsSpline;
		terrain = sceneSetup.Terrain;
		// Only the heights of the control points change; x and z stay. The spline is refreshed
		// afterward so distance queries reflect the moved points.
		MoveSplineToGroundLevel(trackSpline, sceneSetup.Terrain);
		trackSpline.RefreshImmediately(true, false, true);
		targetObject = Object.FindObjectOfType<SceneSetup>().PlayerCar.transform;
		targetObjectLapProgressWatcher = targetObject.GetComponent<LapProgressWatcher>();
		targetObjectRigidbody = targetObject.GetComponent<Rigidbody>();
	}

	private void MoveSplineToGroundLevel(CurvySpline spline, Terrain terrain)
	{
		for (int i = 0; i < spline.ControlPointCount; i++)
		{
			CurvySplineSegment curvySplineSegment = spline.ControlPoints[i];
			float groundHeight = terrain.SampleHeight(curvySplineSegment.Position);
			curvySplineSegment.Position = new Vector3(curvySplineSegment.Position.x, groundHeight, curvySplineSegment.Position.z);
		}
	}

	public void SetParams(float heightAboveGround, float lateralDistFromTrack, CameraSpeed cameraSpeed, float cameraTravelDuration, bool interpolateToNewPosition)
	{
		float targetSpeed = targetObjectRigidbody.velocity.magnitude;
		float distanceAlongTrack = trackSpline.Length * targetObjectLapProgressWatcher.ProportionOfLapCompleted;
		// Where the car will be halfway through the pass, assuming it keeps its current speed.
		// Example: a 1000-long track, half a lap done, speed 30, duration 4 gives 500 + 60 = 560.
		float midpointDistance = Mathf.Repeat(distanceAlongTrack + targetSpeed * cameraTravelDuration / 2f, trackSpline.Length);
		float speedAlongTrack = cameraSpeeds[cameraSpeed];
		// Continuing that example with Med (45): the start is 560 − 90 = 470 and the pass covers
		// 180. After 2 s the camera is at 560, where the car should be. Repeat wraps across the
		// finish line.
		movementStartDistanceAlongTrack = Mathf.Repeat(midpointDistance - speedAlongTrack * cameraTravelDuration / 2f, trackSpline.Length);
		movementTotalDistanceToCover = speedAlongTrack * cameraTravelDuration;
		movementStartTime = Time.time;
		movementDuration = cameraTravelDuration;
		movementHeightAboveGround = heightAboveGround;
		movementLateralDistanceFromTrack = lateralDistFromTrack;
		disableTweeningForNextUpdate = !interpolateToNewPosition;
	}

	private void Update()
	{
		float elapsed = Time.time - movementStartTime;
		// Progress is not clamped, so after the duration ends the camera keeps moving at the same
		// rate.
		float progress = elapsed / movementDuration;
		float distance = Mathf.Repeat(movementStartDistanceAlongTrack + progress * movementTotalDistanceToCover, trackSpline.Length);
		Vector3 pointOnTrack = trackSpline.InterpolateByDistance(distance);
		Vector3 tangent = trackSpline.GetTangentByDistance(distance);
		// Cross(tangent, up) is horizontal and perpendicular to the track. The sign of the lateral
		// distance picks the side.
		Vector3 lateralOffset = Vector3.Cross(tangent, Vector3.up) * movementLateralDistanceFromTrack;
		Vector3 position = pointOnTrack + lateralOffset;
		// The terrain is sampled again at the offset point, so the height follows the ground
		// beside the track.
		Vector3 desiredPosition = new Vector3(position.x, terrain.SampleHeight(position) + movementHeightAboveGround, position.z);
		cameraTransform.position = ((!disableTweeningForNextUpdate) ? ExpTween.Next(cameraTransform.position, desiredPosition, Time.deltaTime, 0.2f) : desiredPosition);
		// Aims 6 units ahead along the car's velocity. With zero velocity the normalized vector is
		// zero, so the camera aims at the car itself.
		Vector3 lookTarget = targetObject.position + targetObjectRigidbody.velocity.normalized * LookAheadDistance;
		Quaternion desiredRotation = Quaternion.LookRotation(lookTarget - cameraTransform.position, Vector3.up);
		cameraTransform.rotation = ((!disableTweeningForNextUpdate) ? Quaternion.Slerp(cameraTransform.rotation, desiredRotation, ExpTween.Proportion(Time.deltaTime, 0.1f)) : desiredRotation);
		// Only one update snaps; later ones ease.
		disableTweeningForNextUpdate = false;
	}
}
