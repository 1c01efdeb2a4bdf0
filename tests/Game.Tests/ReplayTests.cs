/*
 * Runs races through the RaceTests.Race helper and checks the replay recorder from several sides.
 * It covers action-replay playback opened from the pause menu and ended back into it,
 * scripted-camera keyframes, the desert truck being put back on its highway spline, and a finish
 * recording raced later as a solid car plus ghost. A compressor round trip through a binary stream
 * is also checked. Car positions are compared by distance along the waypoint spline through
 * AssertNear, so cars moved by the helper can be checked without physics. Every race test ends
 * with AssertNoErrors.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// Replays: recorded in the race, watched as an action replay, saved and raced against.
public class ReplayTests
{
	[Fact]
	public void AnActionReplayPlaysTheLastTenSecondsBackThenReturnsToThePausedRace()
	{
		using var race = RaceTests.Race.StartQuick(laps: 2);
		float startedAt = race.Driven;
		race.DriveOverTheLine();
		race.Drive(700f);
		var car = race.Player.transform;
		Vector3 stoppedAt = car.position;
		var recorder = UnityEngine.Object.FindObjectOfType<ReplayRecorder>();
		var camera = UnityEngine.Object.FindObjectOfType<CameraSwitcher>();
		recorder.PauseMenu.Show();
		// Read while paused and before playback, so the check after playback can show that neither
		// the pause nor the replay advanced TimeExcludingReplays.
		float raceTime = ReplayRecorder.TimeExcludingReplays;

		recorder.StartPlayback();
		// Playback runs at full speed even though the pause menu had stopped time; time scale is 0
		// again once playback ends.
		Assert.Equal(1f, Time.timeScale);
		Assert.False(recorder.PauseMenu.gameObject.activeInHierarchy);
		Assert.True(recorder.ReplayControls.gameObject.activeInHierarchy);
		Assert.Equal(CameraSwitcher.CameraMode.FollowObjectMidFixed, camera.CurrentMode);
		// It starts ten seconds before the car stopped (physics, inert here, would then carry it on).
		AssertNear(race, race.Driven - 10f * RaceTests.Race.Speed, car.position);
		// The scrubber seeks: five seconds after the start the car had driven 300 m from the grid.
		recorder.SeekPlaybackTime(recorder.RaceStartTimeIntoRecording + 5f);
		AssertNear(race, startedAt + 5f * RaceTests.Race.Speed, car.position);
		// The camera buttons: a trackside camera, then automatic switching again.
		GameHost.Step();
		var cameraButtons = recorder.ReplayControls.CameraModeButtonsContainer.GetComponentsInChildren<CameraModeButton>();
		// Picking a fixed mode through its button turns automatic switching off. The button
		// flagged EnableAutoSwitching turns it back on.
		cameraButtons.Single(b => b.CameraMode == CameraSwitcher.CameraMode.TracksideStatic).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		Assert.Equal(CameraSwitcher.CameraMode.TracksideStatic, camera.CurrentMode);
		Assert.False(camera.EnableAutoModeSwitching);
		cameraButtons.Single(b => b.EnableAutoSwitching).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		Assert.True(camera.EnableAutoModeSwitching);

		recorder.EndPlayback();
		// Exact equality: ending playback puts the car back precisely where it was paused, not
		// merely near it.
		Assert.Equal(stoppedAt, car.position);
		Assert.True(recorder.PauseMenu.gameObject.activeInHierarchy);
		Assert.Equal(0f, Time.timeScale);
		Assert.Equal(CameraSwitcher.CameraMode.FollowObjectMidRotates, camera.CurrentMode);
		// Time spent watching is left out of the race's time.
		recorder.PauseMenu.Hide();
		GameHost.Step();
		// One frame is stepped after unpausing, so the clock must have grown by one frame time, to
		// 2 decimal places. The ten seconds of replay watched must not have counted.
		Assert.Equal(raceTime + GameHost.FrameTime, ReplayRecorder.TimeExcludingReplays, 2);
		race.AssertNoErrors();
	}

	[Fact]
	public void TheScriptedCameraPlaysItsKeyframesBackFromTheFirstAndHandsTheControlsBackAfterTheLast()
	{
		using var race = RaceTests.Race.StartQuick(laps: 2);
		race.DriveOverTheLine();
		race.Drive(300f);
		var recorder = UnityEngine.Object.FindObjectOfType<ReplayRecorder>();
		var scripted = UnityEngine.Object.FindObjectOfType<ScriptedCamera>();
		recorder.PauseMenu.Show();
		recorder.StartPlayback();
		GameHost.Step();
		// Keyframes set in the editor: two seconds apart, from where the camera stands.
		foreach (float second in new[] { 1f, 3f })
		{
			// Each keyframe takes the camera transform at the playback time sought to, 1 s and 3 s
			// after the race start.
			recorder.SeekPlaybackTime(recorder.RaceStartTimeIntoRecording + second);
			scripted.AddKeyframe(scripted.transform);
		}
		bool played = false;

		// The scripted camera's button (the editor shows it), then its playback.
		recorder.ReplayControls.CameraModeButtonsContainer.GetComponentsInChildren<CameraModeButton>().Single(b => b.CameraMode == CameraSwitcher.CameraMode.Scripted)
			.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		scripted.BeginScriptedPlayback(() => played = true);
		// The last seek left playback at 3 s, yet starting scripted playback jumps back to the
		// first keyframe at 1 s.
		Assert.Equal(1f, recorder.CurrentPlaybackTimeSinceRaceStarted, 1);
		Assert.False(recorder.ReplayControls.gameObject.activeSelf);
		// Steps at most 90 frames, stopping early once the completion callback sets played.
		for (int i = 0; i < 30 * 3 && !played; i++)
			GameHost.Step();
		Assert.True(played);
		Assert.True(recorder.ReplayControls.gameObject.activeSelf);
		race.AssertNoErrors();
	}

	[Fact]
	public void TheDesertsTruckIsPulledAlongItsHighwayAndTheReplayPutsItWhereItWas()
	{
		var desert = Tracks.AllTracks.First(t => t.SceneInfo.SceneAssetName == Scenes.TrucksSceneName);
		using var race = RaceTests.Race.StartQuick(laps: 1, track: desert);
		var trucks = UnityEngine.Object.FindObjectOfType<TrucksManager>();
		var highway = trucks.GetComponent<DriveAlongSpline>();
		var truck = trucks.VehicleInstancesContainer.GetChild(0);
		race.Drive(300f);
		// The spring pulls it on along the highway (physics, inert here, would carry it).
		Vector3 ahead = highway.InterpolateDistance(ReplayRecorder.TimeExcludingReplays * trucks.Speed + 1f).Position - truck.position;
		Assert.True(Vector3.Dot(truck.GetComponent<Rigidbody>().velocity, ahead) > 0f);

		var recorder = UnityEngine.Object.FindObjectOfType<ReplayRecorder>();
		recorder.PauseMenu.Show();
		recorder.StartPlayback();
		foreach (float second in new[] { 2f, 4f })
		{
			recorder.SeekPlaybackTime(recorder.RaceStartTimeIntoRecording + second);
			// During replay the position is exact: at 4 s, for instance, the truck sits 4 × Speed
			// along the highway.
			Assert.Equal(highway.InterpolateDistance(second * trucks.Speed).Position, truck.position);
		}
		race.AssertNoErrors();
	}

	[Fact]
	public void TheReplaySavedAtTheFinishIsRacedNextTimeAsASolidCarAndAGhost()
	{
		string replayGuid;
		float startedAt, duration;
		using (var first = RaceTests.Race.StartCareer())
		{
			startedAt = first.Driven;
			first.DriveOverTheLine();
			// Drives a whole lap after crossing the line, so the career race finishes and saves a
			// result with its replay.
			first.Drive(first.Length);
			Func<RaceResult> saved = () => GameDb.Instance.GetSingleRaceResultFullInfo(first.Info.RaceId, first.Player.DriverGuid)?.RaceResult;
			// The result is saved asynchronously. The query is polled on the background thread for
			// up to 10 s; a missing row reads as null through the null-conditional.
			TestGame.StepUntil(() => TestGame.RunOnBackgroundThread(saved) != null, 10f);
			replayGuid = TestGame.RunOnBackgroundThread(saved).ReplayGuid;
			// Read inside the using block, while the first race's recorder still exists.
			duration = UnityEngine.Object.FindObjectOfType<ReplayRecorder>().PlayerCarRecording.TotalDuration;
		}

		using var race = RaceTests.Race.StartQuick(laps: 1, replayGuidOnSameData: replayGuid);
		var cars = race.Setup.RaceCarsContainer.GetComponentsInChildren<CarScript>();
		// Assert.Single with a predicate requires exactly one car of each kind.
		var solid = Assert.Single(cars, c => c.GetComponent<NpcPlusReplayController>() != null);
		var ghost = Assert.Single(cars, c => c.GetComponent<GhostCarScript>() != null);
		var loaded = solid.GetComponent<NpcPlusReplayController>().ReplayRecording;
		Assert.True(loaded.IsReadOnly);
		Assert.Equal(duration, loaded.TotalDuration);
		// On the grid the ghost waits where the recording starts: where the player stood in the first race.
		AssertNear(race, startedAt, ghost.transform.position);
		race.AssertNoErrors();
	}

	[Fact]
	public void AReplayWhoseFileIsGoneLeavesItsSolidCarAndGhostOffTheGrid()
	{
		TestGame.StartWithoutDatabase();
		// The random GUID names a replay with no stored file.
		using var race = RaceTests.Race.StartQuick(laps: 1, replayGuidOnSameData: Guid.NewGuid().ToString("D"));
		race.Drive(100f);
		// Passing true includes inactive children, so a car that was created but disabled would
		// still fail the check.
		var cars = race.Setup.RaceCarsContainer.GetComponentsInChildren<CarScript>(true);
		Assert.DoesNotContain(cars, c => c.GetComponent<NpcPlusReplayController>() != null || c.GetComponent<GhostCarScript>() != null);
		race.AssertNoErrors();
	}

	[Fact]
	public void AStraightRunIsStoredAsItsEndsAndACornerKeptWhileFramesReadBackAsWritten()
	{
		var compressor = new SlidingClusteredCompressor(10);
		// Near the player (so within 0.1 m): 30 m straight in a second, then 30 m at right angles.
		for (int i = 0; i <= 30; i++)
			compressor.RecordFrame(Frame(i / 30f, new Vector3(i, 0f, 0f)), 0f, false);
		for (int i = 1; i <= 30; i++)
			compressor.RecordFrame(Frame(1f + i / 30f, new Vector3(30f, 0f, i)), 0f, false);

		var stream = new MemoryStream();
		compressor.WriteToBinaryWriter(new BinaryWriter(stream));
		stream.Position = 0;
		var read = new SlidingClusteredCompressor(0);
		read.PopulateFromBinaryReader(new BinaryReader(stream));
		// The stream opens with an Int32 frame count. The 61 recorded frames must shrink to 3 to
		// 5: roughly the start, the corner and the end.
		Assert.InRange(BitConverter.ToInt32(stream.ToArray(), 0), 3, 5);
		foreach (var playback in new[] { compressor, read })
		{
			// Midpoints at 0.5 s and 1.5 s are rebuilt from the kept frames, checked on both the
			// recorder and the read-back copy.
			Assert.True((playback.PlaybackInterpolated(0.5f).Position - new Vector3(15f, 0f, 0f)).magnitude < 0.1f);
			Assert.True((playback.PlaybackInterpolated(1.5f).Position - new Vector3(30f, 0f, 15f)).magnitude < 0.1f);
			// Past the end it holds the last frame.
			Assert.Equal(new Vector3(30f, 0f, 30f), playback.PlaybackInterpolated(9f).Position);
		}

		// A forged (negative) frame count is refused.
		var forged = new MemoryStream(BitConverter.GetBytes(-5));
		// The reader rejects the negative count with InvalidDataException instead of reading
		// frames.
		Assert.Throws<InvalidDataException>(() => read.PopulateFromBinaryReader(new BinaryReader(forged)));
	}

	static RigidbodyReplayFrame Frame(float time, Vector3 position) =>
		new RigidbodyReplayFrame { Timestamp = time, Position = position, Rotation = Quaternion.identity };

	static void AssertNear(RaceTests.Race race, float distanceAlongTrack, Vector3 position)
	{
		// Adding Length before the modulo wraps negative distances onto the lap's end: with a 1000
		// m lap, −200 looks up 800. Height is ignored, and up to 5 m of horizontal error is
		// allowed.
		Vector3 expected = race.Setup.WaypointsSpline.InterpolateByDistance((distanceAlongTrack + race.Length) % race.Length);
		Assert.True(new Vector2(position.x - expected.x, position.z - expected.z).magnitude < 5f, "At " + position + ", expected near " + expected);
	}
}
