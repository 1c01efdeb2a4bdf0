/*
 * Plays a recorded car back as a ghost. Init parks the car far below the scene, disables gravity,
 * moves it onto the ghost layer, hides its shadow and applies ghosted materials; it must run first
 * because it sets the recording and recorder. Play and Pause map the shared replay clock onto a
 * race time, and FixedUpdate advances the recording only while playing and while the replay
 * recorder is not playing back.
 */
using System.Linq;
using LinqUtils;
using UnityEngine;

// Plays back a recorded car as a ghost, starting from a chosen lap.
public class GhostCarScript : MonoBehaviour
{
	public static readonly string GhostCarLayerName = "GhostCarLayer";

	private Rigidbody carRigidbody;
	private CarReplayRecording recording;
	private float playbackTimeOffset;
	private ReplayRecorder replayRecorder;
	private bool isPlayingBack;

	public CarReplayRecording Recording
	{
		get { return recording; }
	}

	private float currentTimeSinceRaceStart
	{
		// Example: with the clock at 50, Play(10) sets the offset to -40, so two seconds later
		// this returns 12.
		get { return ReplayRecorder.TimeExcludingReplays + playbackTimeOffset; }
	}

	public void Init(CarReplayRecording recording, ReplayRecorder replayRecorder)
	{
		this.recording = recording;
		this.replayRecorder = replayRecorder;
		carRigidbody = GetComponent<Rigidbody>();
		transform.position = -10000 * Vector3.up; // teleport off screen
		carRigidbody.useGravity = false;

		transform.SetLayerWithDescendants(LayerMask.NameToLayer(GhostCarLayerName));

		transform.FindSelfOrChild("VolumeShadow").gameObject.SetActive(false);
		
		FindObjectOfType<GhostedMaterialManager>().MakeGhosted(transform);
	}

	public void BeginReplayingLap(int lapNumberOneBased)
	{
		var lapStartTime = recording.GetLapStartTimeIntoRecording(lapNumberOneBased);
		// Play expects time since race start, not time into the recording.
		var lapStartTimeSinceRaceStart = lapStartTime - recording.RaceStartTimeIntoRecording;

		Play(lapStartTimeSinceRaceStart);
	}

	public void Pause(float atTimeSinceRaceStart)
	{
		isPlayingBack = false;
		recording.PlaybackPaused(atTimeSinceRaceStart);
	}

	public void Play(float atTimeSinceRaceStart)
	{
		isPlayingBack = true;
		playbackTimeOffset = atTimeSinceRaceStart - ReplayRecorder.TimeExcludingReplays;
		recording.PlaybackPaused(currentTimeSinceRaceStart);
	}

	private void FixedUpdate()
	{
		if(isPlayingBack && !replayRecorder.IsPlayingBack)
		{
			recording.Playback(currentTimeSinceRaceStart);
		}
	}
}
