/*
 * Plays a keyframed camera path over a replay. Each LateUpdate reads the replay's time into the
 * recording, interpolates position, rotation and time scale between the surrounding keyframes, and
 * eases the camera toward them. BeginScriptedPlayback seeks to the first keyframe, starts playback
 * and hides the controls. Once time passes the last keyframe, the completion callback runs once
 * and the controls come back paused. AddKeyframe, DeleteKeyframe and GoToKeyframe edit the path at
 * the replay's current time, and keep Keyframes sorted by time for the lookup.
 */
using LinqUtils;
using System;
using System.Collections.Generic;
using UnityEngine;

public class ScriptedCamera : MonoBehaviour
{
	[Serializable]
	public struct Keyframe
	{
		/// <summary>
		/// Seconds from the start of the recording: playback time since the race started plus the
		/// race start's offset into the recording.
		/// </summary>
		public float TimeIntoRecording;

		public Vector3 AbsolutePosition;

		public Vector3 RelativePosition;

		public Quaternion Rotation;

		/// <summary>
		/// A relative position follows the car's position but not its rotation.
		/// </summary>
		public bool UseRelativePosition;

		/// <summary>
		/// Written into Time.timeScale, except while the game is stopped at 0.
		/// </summary>
		public float TimeScale;

		public Vector3 GetDesiredPosition(Transform relativeTo)
		{
			if (UseRelativePosition)
			{
				return relativeTo.position + RelativePosition;
			}
			return AbsolutePosition;
		}
	}

	/// <summary>
	/// A fixed 1/60 s step during scripted playback, so the easing advances the same amount each
	/// frame regardless of the real frame time.
	/// </summary>
	private const float ScriptedPlaybackFrameDeltaTime = 0.0166666675f;

	public Keyframe[] Keyframes;

	public bool PauseGameDuringCameraEditing = true;

	public float RotationHalflife = 0.1f;

	/// <summary>
	/// A value of 0 or less makes position snap to the keyframe path.
	/// </summary>
	public float PositionHalflife;

	private bool isInitialised;

	private ReplayRecorder replayRecorder;

	private Camera targetCamera;

	private ReplayControls replayControls;

	private Transform relativeToTarget;

	private RankAndLapReadouts rankAndLapReadouts;

	private MovableJoystick movableJoystick;

	private bool isInScriptedPlayback;

	private Action scriptedPlaybackCompletionCallback;

    /// <summary>
    /// Lookups are deferred to the first call, so the public methods work even if Start has not
    /// run.
    /// </summary>
    void EnsureInitialised()
	{
		if (!isInitialised)
		{
			isInitialised = true;
			replayRecorder = UnityEngine.Object.FindObjectOfType<ReplayRecorder>();
			targetCamera = GetComponent<Camera>();
			replayControls = UnityEngine.Object.FindObjectOfType<ReplayControls>();
			relativeToTarget = UnityEngine.Object.FindObjectOfType<SceneSetup>().PlayerCar.transform;
			rankAndLapReadouts = UnityEngine.Object.FindObjectOfType<RankAndLapReadouts>();
			JoystickController joystickController = UnityEngine.Object.FindObjectOfType<SceneSetup>().PlayerCar.CarController as JoystickController;
			// Stays null when the car's controller is not a JoystickController.
			movableJoystick = ((joystickController != null) ? joystickController.Joystick : null);
		}
	}

	private void Start()
	{
		EnsureInitialised();
	}

	private void LateUpdate()
	{
		EnsureInitialised();
		float deltaTime = isInScriptedPlayback ? ScriptedPlaybackFrameDeltaTime : Time.unscaledDeltaTime;
		UpdateCameraPosition(deltaTime);
	}

	public void ResetCameraPosition()
	{
		EnsureInitialised();
		// Passes the largest possible delta time to the easing instead of one frame's time.
		UpdateCameraPosition(float.MaxValue);
	}

	public void BeginScriptedPlayback(Action completionCallback)
	{
		EnsureInitialised();
		// The callback is stored before the playback check, so it stays set even when the method
		// returns early.
		scriptedPlaybackCompletionCallback = completionCallback;
		if (!replayRecorder.IsPlayingBack)
		{
			Debug.Log("Open the replay controls first");
			return;
		}
		isInScriptedPlayback = true;
		// Requires at least one keyframe.
		GoToKeyframe(Keyframes[0].TimeIntoRecording);
		replayControls.Play();
		replayControls.Hide();
		if (movableJoystick != null)
		{
			movableJoystick.gameObject.SetActive(value: false);
		}
		ResetCameraPosition();
	}

	private void UpdateCameraPosition(float deltaTime)
	{
		float currentTimeIntoRecording = replayRecorder.CurrentPlaybackTimeSinceRaceStarted + replayRecorder.RaceStartTimeIntoRecording;
		if (isInScriptedPlayback)
		{
			float timeWhenReplayingRecordingStarted = currentTimeIntoRecording - (ReplayRecorder.TimeExcludingReplays - Keyframes[0].TimeIntoRecording);
			rankAndLapReadouts.RefreshWithTimeOffset(timeWhenReplayingRecordingStarted);
			// The callback is cleared before it is invoked, so it fires only once. Showing and
			// pausing the controls repeats on each later frame past the end.
			if (Keyframes.Length != 0 && currentTimeIntoRecording > Keyframes[Keyframes.Length - 1].TimeIntoRecording)
			{
				if (scriptedPlaybackCompletionCallback != null)
				{
					Action action = scriptedPlaybackCompletionCallback;
					scriptedPlaybackCompletionCallback = null;
					action();
				}
				if (movableJoystick != null)
				{
					movableJoystick.gameObject.SetActive(value: true);
				}
				replayControls.Show();
				replayControls.Pause();
			}
		}
		if (replayRecorder.IsScrubbingTimeline)
		{
			// While scrubbing, time is rounded to 0.1 s; for example 12.34 becomes 12.3.
			currentTimeIntoRecording = 0.1f * Mathf.Round(currentTimeIntoRecording / 0.1f);
		}
		GetInterpolatedKeyframe(currentTimeIntoRecording, out var absolutePosition, out var rotation, out var timeScale);
		// Scrubbing snaps position and rotation with no easing.
		float positionHalflife = replayRecorder.IsScrubbingTimeline ? 0f : PositionHalflife;
		float rotationHalflife = replayRecorder.IsScrubbingTimeline ? 0f : RotationHalflife;
		float positionProportion = (positionHalflife > 0f) ? ExpTween.Proportion(deltaTime, positionHalflife) : 1f;
		float rotationProportion = (rotationHalflife > 0f) ? ExpTween.Proportion(deltaTime, rotationHalflife) : 1f;
		targetCamera.transform.position = Vector3.Lerp(targetCamera.transform.position, absolutePosition, positionProportion);
		targetCamera.transform.rotation = Quaternion.Slerp(targetCamera.transform.rotation, rotation, rotationProportion);
		if (Time.timeScale != 0f)
		{
			Time.timeScale = timeScale;
		}
	}

	private void GetInterpolatedKeyframe(float timeIntoRecording, out Vector3 absolutePosition, out Quaternion rotation, out float timeScale)
	{
		if (Keyframes.Length == 0)
		{
			// Fallback with no keyframes: 5 units behind, 2 to the right and 1.5 above the car,
			// looking back at it at normal speed.
			Vector3 offset = -relativeToTarget.forward * 5f + relativeToTarget.right * 2f + relativeToTarget.up * 1.5f;
			absolutePosition = relativeToTarget.position + offset;
			rotation = Quaternion.LookRotation(-offset);
			timeScale = 1f;
			return;
		}
		// The scan relies on ascending order. A time before the first keyframe uses the first one;
		// a time between two keyframes interpolates; a time at or after the last uses the last.
		// Example: keyframes at 10 and 20 with time 15 give t = 0.5. A time of exactly 10 blends
		// with t = 0.
		for (int i = 0; i < Keyframes.Length; i++)
		{
			bool isAfterRequestedTime = Keyframes[i].TimeIntoRecording > timeIntoRecording;
			if (isAfterRequestedTime)
			{
				if (i == 0)
				{
					absolutePosition = Keyframes[0].GetDesiredPosition(relativeToTarget);
					rotation = Keyframes[0].Rotation;
					timeScale = Keyframes[0].TimeScale;
				}
				else
				{
					Keyframe previousKeyframe = Keyframes[i - 1];
					Keyframe nextKeyframe = Keyframes[i];
					float t = Mathf.InverseLerp(previousKeyframe.TimeIntoRecording, nextKeyframe.TimeIntoRecording, timeIntoRecording);
					absolutePosition = Vector3.Lerp(previousKeyframe.GetDesiredPosition(relativeToTarget), nextKeyframe.GetDesiredPosition(relativeToTarget), t);
					rotation = Quaternion.Slerp(previousKeyframe.Rotation, nextKeyframe.Rotation, t);
					timeScale = Mathf.Lerp(previousKeyframe.TimeScale, nextKeyframe.TimeScale, t);
				}
				return;
			}
			if (i == Keyframes.Length - 1)
			{
				absolutePosition = Keyframes[Keyframes.Length - 1].GetDesiredPosition(relativeToTarget);
				rotation = Keyframes[Keyframes.Length - 1].Rotation;
				timeScale = Keyframes[Keyframes.Length - 1].TimeScale;
				return;
			}
		}
		throw new InvalidOperationException("Somehow, failed to pick an interpolation position. Shouldn't be possible as the above algorithm should always return from the function.");
	}

	public void AddKeyframe(Transform fromTransform)
	{
		EnsureInitialised();
		float currentPlaybackTimeSinceRaceStarted = replayRecorder.CurrentPlaybackTimeSinceRaceStarted;
		float timeIntoRecording = currentPlaybackTimeSinceRaceStarted + replayRecorder.RaceStartTimeIntoRecording;
		List<Keyframe> keyframes = new List<Keyframe>(Keyframes);
		// Replaces any keyframe at exactly the same time instead of adding a duplicate.
		keyframes.RemoveAll((Keyframe x) => x.TimeIntoRecording == timeIntoRecording);
		keyframes.Add(new Keyframe
		{
			TimeScale = 1f,
			TimeIntoRecording = timeIntoRecording,
			AbsolutePosition = fromTransform.position,
			RelativePosition = fromTransform.position - relativeToTarget.position,
			Rotation = fromTransform.rotation,
			UseRelativePosition = true
		});
		// Re-sorting keeps the order that GetInterpolatedKeyframe's scan depends on.
		Keyframes = keyframes.OrderBy((Keyframe x) => x.TimeIntoRecording).ToArray();
	}

	public void GoToKeyframe(float timeIntoReplay)
	{
		EnsureInitialised();
		replayRecorder.SeekPlaybackTime(timeIntoReplay);
		replayControls.Pause();
	}

	public void DeleteKeyframe(float timeIntoReplay)
	{
		EnsureInitialised();
		// Compares times with exact float equality, so the argument must be the stored
		// TimeIntoRecording value.
		Keyframes = Keyframes.Where((Keyframe x) => x.TimeIntoRecording != timeIntoReplay).ToArray();
	}
}
