using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// The race scene: a race started as the panes start it, on the host's track scene. Physics is inert, so
/// the player's car is moved along the waypoints spline, and it is sent the checkpoint triggers it passes.
public class RaceTests
{
	[Fact]
	public void ANewPlayersTutorialIsRacedAloneAndItsLastLapMarksItDoneAndOpensTheMenu()
	{
		using var race = Race.StartTutorial();
		Assert.Equal(LeagueType.Tutorial, race.Info.RaceLeagueType);
		Assert.Same(race.Player, Assert.Single(race.Setup.RaceCarsContainer.GetComponentsInChildren<CarScript>()));
		var start = UnityEngine.Object.FindObjectOfType<RaceStartManager>();
		TestGame.StepUntil(() => start.RaceHasStarted, 20f);
		string lastScene = null;
		Action<string> onLoaded = name => lastScene = name;
		EngineHost.SceneLoaded += onLoaded;
		try
		{
			race.DriveOverTheLine();
			// Towards the first corner at 60 m/s: its trigger warns of it.
			var tutorial = UnityEngine.Object.FindObjectOfType<TutorialOrchestrator>();
			race.Drive(race.Length * 0.2f);
			Assert.True(tutorial.MessageText.gameObject.activeSelf);
			Assert.Equal("Slow down for the bend!", tutorial.MessageText.text);
			race.Drive(race.Length * (race.Info.NumLapsInRace - 1) + race.Length * 0.7f);
			Assert.False(UnityPrefs.HasCompletedTutorialFlag);
			race.Drive(race.Length * 0.1f);
			Assert.True(UnityPrefs.HasCompletedTutorialFlag);
			race.AssertNoErrors();
			TestGame.StepUntil(() => lastScene == LevelLoader.MainMenuSceneName, 30f);
			MenuTests.WaitForMenu();
		}
		finally
		{
			EngineHost.SceneLoaded -= onLoaded;
		}
	}

	[Fact]
	public void TheGridPutsEachDriversCarBehindTheStartLineWithThePlayerOnTheJoystick()
	{
		using var race = Race.StartQuick(laps: 2);
		var cars = race.Setup.RaceCarsContainer.GetComponentsInChildren<CarScript>();

		Assert.Equal(4, cars.Length);
		Assert.Same(race.Player, cars[0]);
		Assert.Equal(race.Info.Drivers.Select(d => d.CarCode.Model.PrefabName.ToString()).OrderBy(n => n), cars.Select(c => c.CarCode.Model.PrefabName.ToString()).OrderBy(n => n));
		Assert.NotNull(race.Player.GetComponent<JoystickController>());
		Assert.NotNull(race.Player.GetComponentInChildren<CarDirectionArrow>());
		Assert.All(cars.Where(c => c != race.Player), c => Assert.NotNull(c.GetComponent<NpcController>()));
		// Grid slot n stands 5 + 4.5 n metres before the line, alternately 3 m either side.
		float length = race.Setup.WaypointsSpline.Length;
		foreach (var car in cars)
		{
			int slot = car.StartGridPos.Value;
			Vector3 onLine = race.Setup.WaypointsSpline.InterpolateByDistance(length - (5f + 4.5f * slot));
			Vector3 offset = car.transform.position - onLine;
			Assert.Equal(3f, new Vector2(offset.x, offset.z).magnitude, 1);
		}
		Assert.Equal(2, race.Setup.NumLapsInRace);
		Assert.Equal(4, race.Results.NumDriversInRace);
		race.AssertNoErrors();
	}

	[Fact]
	public void TheCountdownShowsThreeTwoOneGoThenFreesTheJoystick()
	{
		using var race = Race.StartQuick(laps: 1, skipCountdown: false);
		var start = UnityEngine.Object.FindObjectOfType<RaceStartManager>();
				var shown = new List<string>();
		while (!start.RaceHasStarted)
		{
			Assert.False(race.Player.CarController.IsAllowingMovement());
			GameHost.Step();
			if (start.StartCountdownText.gameObject.activeSelf && shown.LastOrDefault() != start.StartCountdownText.text)
				shown.Add(start.StartCountdownText.text);
			Assert.True(Time.time < 10f, "The race never started");
		}

		Assert.Equal(new[] { "3", "2", "1", "GO" }, shown);
		Assert.True(race.Player.CarController.IsAllowingMovement());
		Assert.Equal(ReplayRecorder.TimeExcludingReplays, start.RaceStartTimestamp, 1);
		race.AssertNoErrors();
	}

	[Fact]
	public void ATouchInsideTheDeadZoneDoesNotDriveWhilePushesAheadLeftAndRightDriveAndSteerApart()
	{
		using var race = Race.StartQuick(laps: 1);
		var joystick = ((JoystickController)race.Player.CarController).Joystick;
		Vector2 centre = joystick.transform.position;   // the canvas covers the screen, a pixel a unit
		Func<float, float, (float drive, float steer)> touch = (x, y) =>
		{
			joystick.OnPointerDown(new PointerEventData(null) { position = centre + new Vector2(x, y) });
			GameHost.Step();
			GameHost.Step();
			var control = (race.Player.CarController.GetDriveDirection(), race.Player.CurrentSteerAngle);
			joystick.OnPointerUp(new PointerEventData(null));
			GameHost.Step();
			return control;
		};

		Assert.Equal((0f, 0f), touch(5f, 0f));
		Assert.Equal((1f, 0f), touch(0f, 100f));
		var left = touch(-100f, 0f);
		var right = touch(100f, 0f);
		Assert.Equal((1f, 1f), (left.drive, right.drive));
		Assert.True(left.steer < 0f, "Left steers " + left.steer);
		Assert.Equal(-left.steer, right.steer);
		race.AssertNoErrors();
	}

	[Fact]
	public void DrivingThroughTheCheckpointsCountsTheLapsAndPutsThePlayerAhead()
	{
		using var race = Race.StartQuick(laps: 2);
		var watcher = race.Player.LapProgressWatcher;
		var readouts = UnityEngine.Object.FindObjectOfType<RankAndLapReadouts>();
		int lapsSeen = -1;
		watcher.OnLapStartFinish((completed, total) => lapsSeen = completed);

		// Over the start line: lap 1 of 2 begins.
		race.DriveOverTheLine();
		Assert.Equal(0, lapsSeen);
		Assert.Equal(1, watcher.CurrentLapNumberOneBased);
		// A checkpoint crossed out of turn (the third, before the second) counts for nothing.
		race.Cross(2);
		race.Drive(race.Length * 0.6f);
		readouts.Refresh();
		Assert.StartsWith("1<size=24>st</size>", readouts.RankText.text);
		Assert.Equal("LAP 1/2", readouts.LapCountText.text.TrimEnd('\0'));   // padded with nulls, which show as nothing
		Assert.InRange(watcher.TotalRaceProgress, 0.55f, 0.7f);

		// Round to the line again: one lap done, timed.
		race.Drive(race.Length * 0.4f);
		Assert.Equal(1, lapsSeen);
		Assert.Equal(2, watcher.CurrentLapNumberOneBased);
		float lap = Assert.Single(watcher.AllLapTimes);
		Assert.Equal(race.Length / Race.Speed, lap, 0);
		Assert.Null(watcher.TotalRaceDurationIfCompleted);
		race.AssertNoErrors();
	}

	[Fact]
	public void ComputerDriversSteerForTheRacingLineAheadAndSpeedUpWhenThePlayerPullsAway()
	{
		using var race = Race.StartQuick(laps: 2);
		var npc = race.Setup.RaceCarsContainer.GetComponentsInChildren<NpcController>().First(c => c.gameObject != race.Player.gameObject);
		var until = Time.time + 16f;   // past the reaction time and the catch-up fade-in
		TestGame.StepUntil(() => Time.time > until, 60f);

		// On the grid, pointing along the track: the wanted heading is the track's, give or take a lane change.
		Vector3 along = race.Setup.WaypointsSpline.GetTangentByDistance(race.Length - (5f + 4.5f * npc.GetComponent<CarScript>().StartGridPos.Value));
		Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg, npc.GetDesiredWorldAngle())), 0f, 30f);

		float besideThePlayer = npc.GetDriveDirection();
		race.DriveOverTheLine();
		race.Drive(race.Length * 0.5f);
		Assert.True(npc.GetDriveDirection() > besideThePlayer * 1.2f, "The computer driver did not give chase");
		race.AssertNoErrors();
	}

	[Fact]
	public void AStrandedCarInThePlayersFirstRacesIsPutBackOnTheTrack()
	{
		using var race = Race.StartQuick(laps: 1);
		int reached = Strand(race);
		for (int i = 0; i < 30 * 6 && race.Player.CarRespawner.RespawnLog.Count == 0; i++)
			GameHost.Step();

		AssertRespawnedBehind(race, reached);
	}

	[Fact]
	public void AfterTenRacesAStrandedCarWaitsForATapOnTheRespawnButton()
	{
		using var race = Race.StartQuick(laps: 1, playerFinishedRaces: 10);
		var button = ((JoystickController)race.Player.CarController).RespawnButton;
		button.RespawnPlayerIfAvailable();   // hidden: nothing happens
		int reached = Strand(race);
		for (int i = 0; i < 30 * 6 && !button.IsVisible; i++)
			GameHost.Step();
		Assert.True(button.gameObject.activeSelf);
		Assert.Empty(race.Player.CarRespawner.RespawnLog);

		button.RespawnPlayerIfAvailable();
		AssertRespawnedBehind(race, reached);
	}

	/// Off into a field, 100 m from the track, 60 m into the race, where it stays (respawns are first offered 4 s into
	/// the race); returns the last waypoint it reached.
	static int Strand(Race race)
	{
		race.Drive(60f);
		int reached = race.Player.LapProgressWatcher.FindClosestWaypointIndexToCurrentPosition(out _);
		race.Player.transform.position *= 1.7f;
		return reached;
	}

	/// Once, back on the track, five waypoints behind the last one it reached.
	static void AssertRespawnedBehind(Race race, int reached)
	{
		var respawner = race.Player.CarRespawner;
		for (int i = 0; i < 30 * 2; i++)
			GameHost.Step();
		Assert.Equal(CarRespawner.RespawnPhase.None, Internal<CarRespawner.RespawnPhase>(respawner, "CurrentRespawnPhase"));
		Assert.Single(respawner.RespawnLog);
		Vector3 at = race.Player.transform.position;
		Assert.InRange(new Vector2(at.x, at.z).magnitude, 145f, 155f);
		int waypoint = race.Player.LapProgressWatcher.FindClosestWaypointIndexToCurrentPosition(out _);
		Assert.InRange(waypoint, reached - 6, reached - 4);
		race.AssertNoErrors();
	}

	[Fact]
	public void FinishingACareerRaceFirstSavesTheResultWithItsReplayAndPaysTheTopPrize()
	{
		using var race = Race.StartCareer();
		int coinsBefore = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCoinsBalance());

		race.DriveOverTheLine();
		race.Drive(race.Length);
		var end = UnityEngine.Object.FindObjectOfType<RaceEndManager>();
		TestGame.StepUntil(() => Internal<bool>(end, "HasFinishedSavingPlayerRaceResult"), 10f);
		var saved = TestGame.RunOnBackgroundThread(() => new
		{
			result = GameDb.Instance.GetSingleRaceResultFullInfo(race.Info.RaceId, race.Player.DriverGuid),
			coins = GameDb.Instance.GetCoinsBalance(),
			finished = GameDb.Instance.GetPlayerAllTimeRacesFinishedCount(),
			needingSync = GameDb.Instance.GetRaceResultsNeedingSync(LeagueType.Career),
		});

		float raceTime = race.Player.LapProgressWatcher.TotalRaceDurationIfCompleted.Value;
		Assert.Equal(raceTime, saved.result.RaceResult.TotalRaceTime);
		Assert.False(saved.result.RaceResult.DidForfeit);
		Assert.Equal(coinsBefore + (int)race.Info.RaceCareerLeagueInfoOrNull.MaxRacePrize, saved.coins);
		Assert.Equal(1, saved.finished);
		Assert.Equal(race.Player.DriverGuid, Assert.Single(saved.needingSync).DriverGuid);
		string replay = ReplayStore.GetReplayFilePath(race.Storage, saved.result.RaceResult.ReplayGuid);
		Assert.True(new FileInfo(replay).Length > 1000);
		// The results panel shows the player first, and the car drives on by itself.
		Assert.Equal(0, Internal<int>(race.Player.LapProgressWatcher, "CurrentRankZeroBased"));
		Assert.IsType<NpcController>(race.Player.CarController);
		race.AssertNoErrors();
	}

	[Fact]
	public void LeavingAFinishedCareerRaceSavesMadeUpTimesForTheOthersAndOpensTheStandings()
	{
		using var race = Race.StartCareer();
		race.DriveOverTheLine();
		race.Drive(race.Length);
		var end = UnityEngine.Object.FindObjectOfType<RaceEndManager>();
		TestGame.StepUntil(() => Internal<bool>(end, "HasFinishedSavingPlayerRaceResult"), 10f);
		string lastScene = null;
		Action<string> onLoaded = name => lastScene = name;
		EngineHost.SceneLoaded += onLoaded;
		try
		{
			race.Results.OnExitToMenusClicked();
			TestGame.StepUntil(() => lastScene == LevelLoader.MainMenuSceneName, 30f);
			// The standings are shown once their table is read; ending earlier would leave that read to the next test.
			var menu = MenuTests.WaitForMenu();
			MenuTests.StepUntilShown(menu, menu.Panes.Pane_SinglePlayerLeagueTable);
		}
		finally
		{
			EngineHost.SceneLoaded -= onLoaded;
		}

		Assert.Equal(LevelLoader.MenuEntryPoint.CareerStandings, LevelLoader.NextMenuEntryPoint);
		var results = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRaceResultsFullInfo(race.Info.RaceLeagueGuid, race.Info.RaceSequenceNumber));
		Assert.Equal(race.Info.Drivers.Length, results.Count(r => r.RaceResult != null));
		float playerTime = results.Single(r => r.Driver is PcDriver).RaceResult.TotalRaceTime;
		// Cars still on the grid made no progress: about 100 s a lap from the start, give or take a fifth.
		Assert.All(results.Where(r => !(r.Driver is PcDriver)), r => Assert.InRange(r.RaceResult.TotalRaceTime, playerTime + 75f, playerTime + 125f));
		// The automatic quality settings are kept for the next race.
		Assert.False(string.IsNullOrEmpty(PlayerPrefs.GetString("Optimisations")));
	}

	[Fact]
	public void PausingStopsTimeAndQuittingMidRaceAsksFirstThenLeavesTheRaceToBeForfeited()
	{
		using var race = Race.StartCareer();
		race.Drive(100f);
		var pause = UnityEngine.Object.FindObjectOfType<ReplayRecorder>().PauseMenu;

		pause.Show();
		Assert.Equal(0f, Time.timeScale);
		Assert.True(PauseMenu.IsPaused);
		Assert.True(pause.ActionReplayButton.gameObject.activeSelf);
		pause.Hide();
		Assert.Equal(1f, Time.timeScale);
		pause.Show();
		pause.QuitGame(false);
		Assert.True(pause.ForfeitRaceUIContainer.activeSelf);
		var end = UnityEngine.Object.FindObjectOfType<RaceEndManager>();
		Assert.False(end.enabled);

		pause.QuitGame(true);
		Assert.True(end.enabled);
		TestGame.StepUntil(() => LevelLoader.NextMenuEntryPoint == LevelLoader.MenuEntryPoint.CareerStandings && UnityEngine.Object.FindObjectOfType<RaceEndManager>() == null, 30f);
		// The next menu visit finalises the race: the player, with no result, forfeits.
		TestGame.RunOnBackgroundThread(() => { GameDb.Instance.FinaliseAllInProgressRaces(); return 0; });
		var results = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRaceResultsFullInfo(race.Info.RaceLeagueGuid, race.Info.RaceSequenceNumber));
		Assert.True(results.Single(r => r.Driver is PcDriver).RaceResult.DidForfeit);
		Assert.All(results.Where(r => !(r.Driver is PcDriver)), r => Assert.False(r.RaceResult.DidForfeit));
	}

	[Fact]
	public void TheCameraFollowsThePlayerThenSwitchesByItselfAfterTheFinish()
	{
		using var race = Race.StartQuick(laps: 1);
		var switcher = UnityEngine.Object.FindObjectOfType<CameraSwitcher>();
		Assert.Equal(CameraSwitcher.CameraMode.FollowObjectMidRotates, switcher.CurrentMode);
		Assert.True(switcher.GetComponent<FollowObject>().enabled);
		Assert.False(switcher.EnableAutoModeSwitching);

		race.DriveOverTheLine();
		race.Drive(race.Length);
		Assert.True(switcher.EnableAutoModeSwitching);
		var modes = new HashSet<CameraSwitcher.CameraMode>();
		for (int i = 0; i < 30 * 40; i++)
		{
			GameHost.Step();
			modes.Add(switcher.CurrentMode);
		}
		Assert.True(modes.Count >= 4, string.Join(", ", modes));
		race.AssertNoErrors();
	}

	[Fact]
	public void ThePlacementScreenKeepsTheJoystickChoiceAndTheNextRaceStartsItWhereThePlayerLastPutIt()
	{
		using (var race = Race.StartQuick(laps: 1))
		{
			// Hidden screens wait in the canvas manager's holding area.
			var screen = UnityEngine.Object.FindObjectOfType<CanvasElementActivationManager>().GetComponentInChildren<PlaceJoystickScreen>(true);
			var switcher = UnityEngine.Object.FindObjectOfType<CameraSwitcher>();
			var joystick = (RectTransform)UnityEngine.Object.FindObjectOfType<MovableJoystick>().transform;

			screen.Show();
			GameHost.Step();
			// This device has no tilt sensor: only the joystick is offered.
			Assert.False(screen.ControlModeUIContainer.activeSelf);
			Assert.Equal("PLACE JOYSTICK", screen.PlaceJoystickCaption.text);
			screen.OnControlModeChosen_Joystick();
			// Dragged to a point, then shown again and dragged to another: each is saved from the lower left.
			foreach (var point in new[] { new Vector2(300f, 200f), new Vector2(140f, 90f) })
			{
				if (point.x < 300f)
					screen.Show();
				screen.OnPointerDown(new PointerEventData(null) { position = point - new Vector2(100f, 60f) });
				screen.OnDrag(new PointerEventData(null) { position = point });
				screen.Hide();
				Assert.True((point - joystick.anchoredPosition).magnitude < 0.5f, joystick.anchoredPosition.ToString());
				Assert.Equal(joystick.anchoredPosition, SavedJoystickPosition());
			}

			Assert.Equal(CameraSwitcher.CameraMode.FollowObjectMidRotates, switcher.CurrentMode);
			Assert.True(UnityPrefs.TryGetSavedControlMode(out ControlModeChoice saved));
			Assert.Equal(ControlModeChoice.Joystick, saved);
			Assert.True(screen.ControllersContainer.gameObject.activeInHierarchy);
			race.AssertNoErrors();
		}
		using (var next = Race.StartQuick(laps: 1, sameData: true))
			Assert.Equal(SavedJoystickPosition(), ((RectTransform)((JoystickController)next.Player.CarController).Joystick.transform).anchoredPosition);
	}

	static Vector2 SavedJoystickPosition() =>
		new Vector2(PlayerPrefs.GetFloat("MovableJoystick.anchoredPosition.fromLeft", float.NaN), PlayerPrefs.GetFloat("MovableJoystick.anchoredPosition.fromBottom", float.NaN));

	[Fact]
	public void ALightBumpFromAnotherCarSoundsAndAHardHitDentsTheBodyForARepairCostAtTheFinish()
	{
		using var race = Race.StartQuick(laps: 1);
		race.Drive(30f);
		var other = race.Setup.RaceCarsContainer.GetComponentsInChildren<CarScript>().First(c => c != race.Player);
		var collisionAudio = race.Player.GetComponentInChildren<CollisionSounds>().GetComponent<AudioSource>();
		Vector3 side = race.Player.transform.right;
		Vector3 frontRightCorner = race.Player.transform.TransformPoint(new Vector3(0.9f, 1.2f, 1.8f));

		race.Hit(other, frontRightCorner, side, -side * 10f, -side * 500f);
		Assert.NotEqual(1f, collisionAudio.pitch);   // a clip was played, at a pitch of its own
		for (int i = 0; i < 10; i++)
			GameHost.Step();
		Assert.Equal(0f, race.Player.Meshinator.CurrentDamageProportion);

		race.Hit(other, frontRightCorner, side, -side * 40f, -side * 40000f);
		TestGame.StepUntil(() => race.Player.Meshinator.CurrentDamageProportion > 0f, 10f);
		race.DriveOverTheLine();
		race.Drive(race.Length);
		TestGame.StepUntil(() => race.Results.PlayerRepairCostText.text.Length > 0, 10f);
		Assert.True(int.Parse(race.Results.PlayerRepairCostText.text) > 0, race.Results.PlayerRepairCostText.text);
		Assert.False(race.Results.PlayerDamageText.text.StartsWith("0<"), race.Results.PlayerDamageText.text);
		race.AssertNoErrors();
	}

	[Fact]
	public void TheQualityMenuCyclesTheFrameRateAndTakesComputerCarsOffTheTrack()
	{
		using var race = Race.StartQuick(laps: 1);
		var menu = UnityEngine.Object.FindObjectOfType<QualityMenu>();
		menu.Show();
		GameHost.Step();
		Assert.False(UnityEngine.Object.FindObjectOfType<OptimisationManager>().AutomaticOptimisation);
		Application.targetFrameRate = 60;
		Action<string, object[]> click = (handler, args) => typeof(QualityMenu).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu, args);

		click("CycleTargetFrameRate", null);
		Assert.Equal(120, Application.targetFrameRate);
		var npcs = race.Setup.RaceCarsContainer.GetComponentsInChildren<NpcController>().Where(n => n.gameObject != race.Player.gameObject).ToArray();
		click("ChangeCarCount", new object[] { false });
		Assert.Equal(npcs.Length - 1, npcs.Count(n => n.gameObject.activeSelf));
		click("ChangeCarCount", new object[] { true });
		Assert.All(npcs, n => Assert.True(n.gameObject.activeSelf));
		race.AssertNoErrors();
	}

	/// A field the game keeps internal.
	static T Internal<T>(object owner, string field) =>
		(T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(owner);

	/// A started race: its start info, scene set-up and player car.
	internal class Race : IDisposable
	{
		public const float Speed = 60f;   // metres a second the player's car is moved at
		public LevelLoader.RaceStartInfo Info;
		public SceneSetup Setup;
		public CarScript Player;
		public RaceResultsDisplay Results;
		public string Storage;
		public float Length => Setup.WaypointsSpline.Length;
		readonly List<string> errors = new List<string>();
		float driven;   // distance along the spline from where the player started
		public float Driven => driven;

		/// A quick race as Pane_QuickRace builds it (the player in slot 2 of 4, having finished the given number of
		/// races before), past its countdown unless asked. Given a replay kept from an earlier race (same data), slot 3
		/// races it as a solid car and slot 1 as a ghost. The track is the first open one unless given.
		public static Race StartQuick(int laps, bool skipCountdown = true, string replayGuidOnSameData = null, int playerFinishedRaces = 0, TrackInfo track = null, bool sameData = false)
		{
			var race = new Race();
			race.Storage = replayGuidOnSameData != null || sameData ? RestartOnTheSameData() : TestGame.StartWithoutDatabase();
			var nationalities = TestGame.MenuSceneObject<NationalityService>();
			var info = TestGame.RunOnBackgroundThread(() =>
			{
				var player = SavePlayer();
				for (int i = 0; i < playerFinishedRaces; i++)
					GameDb.Instance.IncrementPlayerAllTimeRacesFinishedCount();
				var names = PopulationDb.Instance.GetRandomNames(nationalities, 4);
				return new LevelLoader.RaceStartInfo
				{
					RaceId = -3, RaceLeagueGuid = string.Empty, RaceLeagueType = LeagueType.QuickRace, NumLapsInRace = laps,
					Track = track ?? Tracks.AllTracksInPickerOrder.First(t => t.UnlockableItemSkuOrNull == null),
					Drivers = Enumerable.Range(0, 4).Select(i => i == 2
						? new LevelLoader.DriverWithStartGridPos(i, new PcDriver(player.DriverGuid, player.Nationality, "You"), GameDb.Instance.LoadPlayerCurrentCarCode(), null)
						: replayGuidOnSameData != null && i % 2 == 1
						? new LevelLoader.DriverWithStartGridPos(i, i == 3 ? ReplayDriver.NewAsSolidCar(player, replayGuidOnSameData, 1f) : ReplayDriver.NewAsGhostCar(player, replayGuidOnSameData), GameDb.Instance.LoadPlayerCurrentCarCode(), 100f)
						: Npc(i, names[i])).ToArray(),
					QuickRaceMaxPrize = 2200, QuickRaceDifficultyForAnalytics = "Hard", SkipCountdown = skipCountdown,
					PlayerAllTimeFinishedRacesCount = GameDb.Instance.GetPlayerAllTimeRacesFinishedCount(),
				};
			});
			race.Load(info);
			return race;
		}

		/// The first career race, as Pane_RaceStarting starts it: the league's drivers, the race marked in progress.
		public static Race StartCareer()
		{
			var race = new Race();
			race.Storage = TestGame.StartWithoutDatabase();
			var nationalities = TestGame.MenuSceneObject<NationalityService>();
			var info = TestGame.RunOnBackgroundThread(() =>
			{
				SavePlayer();
				GameDb.Instance.EnsureCareerIsStarted(nationalities);
				var next = GameDb.Instance.GetCurrentCareerLeagueStatusOverview().NextRace;
				var drivers = GameDb.Instance.GetDriversByLeague(next.LeagueGuid);
				var playerCar = GameDb.Instance.LoadPlayerCurrentCarCode();
				GameDb.Instance.MarkRaceAsInProgress(next.RaceId, false);
				return new LevelLoader.RaceStartInfo
				{
					RaceId = next.RaceId, RaceSequenceNumber = next.SequenceNumber, RaceLeagueGuid = next.LeagueGuid, RaceLeagueType = LeagueType.Career,
					NumLapsInRace = 1, Track = next.Track, SkipCountdown = true,
					Drivers = drivers.Select((d, i) => new LevelLoader.DriverWithStartGridPos(i, d, d is NpcDriver ? ((NpcDriver)d).CarCode : playerCar, null)).ToArray(),
					RaceCareerLeagueInfoOrNull = GameDb.Instance.GetCurrentCareerLeagueInfo(),
					PlayerAllTimeFinishedRacesCount = GameDb.Instance.GetPlayerAllTimeRacesFinishedCount(),
				};
			});
			race.Load(info);
			return race;
		}

		/// Loads the track scene through the loading scene and waits for the race to start.
		void Load(LevelLoader.RaceStartInfo info)
		{
			Info = info;
			Application.logMessageReceivedThreaded += OnLog;
			Scenes.Register();
			Prefabs.Register();
			LevelLoader.StartRaceViaLoadingScreen(info);
			Attach();
		}

		/// A new player's first launch, from the first scene: the tutorial's own race is set up, up to its countdown.
		public static Race StartTutorial()
		{
			var race = new Race();
			race.Storage = TestGame.StartWithoutDatabase();
			GameHost.Start(EngineHost.DataFolder);
			Application.logMessageReceivedThreaded += race.OnLog;
			race.Attach();
			race.Info = LevelLoader.NextRaceStartInfo;
			return race;
		}

		/// Waits for the loaded scene's grid, and for the race to start if it skips the countdown.
		void Attach()
		{
			TestGame.StepUntil(() => UnityEngine.Object.FindObjectOfType<GridPreparer>() != null && UnityEngine.Object.FindObjectOfType<SceneSetup>().PlayerCar != null, 30f);
			Setup = UnityEngine.Object.FindObjectOfType<SceneSetup>();
			Player = Setup.PlayerCar;
			Results = UnityEngine.Object.FindObjectOfType<GridPreparer>().ResultsDisplay;
			if (LevelLoader.NextRaceStartInfo.SkipCountdown)
				TestGame.StepUntil(() => UnityEngine.Object.FindObjectOfType<RaceStartManager>().RaceHasStarted, 10f);
			driven = Length - (5f + 4.5f * Player.StartGridPos.Value);
		}

		/// Moves the player's car on along the waypoints spline at Speed, a frame at a time, sending it each checkpoint
		/// trigger it passes (checkpoint k stands k quarters of the way round from the start line); then it stops.
		public void Drive(float metres)
		{
			float step = Speed * GameHost.FrameTime, quarter = Length / 4f;
			var body = Player.GetComponent<Rigidbody>();
			for (float end = driven + metres; driven < end; )
			{
				float from = driven;
				driven = Mathf.Min(end, driven + step);
				float at = driven % Length;
				Player.transform.position = Setup.WaypointsSpline.InterpolateByDistance(at);
				Vector3 heading = Setup.WaypointsSpline.GetTangentByDistance(at).normalized;
				Player.transform.rotation = Quaternion.LookRotation(heading);
				body.velocity = heading * Speed;
				if (Mathf.Floor(driven / quarter) > Mathf.Floor(from / quarter))
					Cross((int)Mathf.Floor(driven / quarter) % 4);
				GameHost.Step();
			}
			body.velocity = Vector3.zero;
		}

		/// From the grid to 5 m past the start line.
		public void DriveOverTheLine() => Drive(Length + 5f - driven);

		/// The physics message of the player's car entering checkpoint k.
		public void Cross(int checkpoint)
		{
			var collider = Setup.CheckpointsContainer.GetChild(checkpoint).GetComponent<Collider>();
			typeof(LapProgressWatcher).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Player.LapProgressWatcher, new object[] { collider });
		}

		/// The physics message of the player's car hit by another car's chassis at the point, the closing velocity
		/// and impulse given (physics, inert here, would send it).
		public void Hit(CarScript by, Vector3 point, Vector3 normal, Vector3 relativeVelocity, Vector3 impulse)
		{
			var collider = by.GetComponent<Collider>();
			object contact = new ContactPoint();
			SetInternal(contact, "contactPoint", point);
			SetInternal(contact, "contactNormal", normal);
			SetInternal(contact, "contactOtherCollider", collider);
			var collision = new Collision();
			SetInternal(collision, "otherCollider", collider);
			SetInternal(collision, "contactPoints", new[] { (ContactPoint)contact });
			SetInternal(collision, "collisionRelativeVelocity", relativeVelocity);
			SetInternal(collision, "collisionImpulse", impulse);
			typeof(CarScript).GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Player, new object[] { collision });
		}

		static void SetInternal(object owner, string field, object value) =>
			owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);

		public void Dispose()
		{
			Application.logMessageReceivedThreaded -= OnLog;
			TestGame.Reset();
		}

		public void AssertNoErrors()
		{
			lock (errors)
				Assert.True(errors.Count == 0, string.Join("\n---\n", errors.Take(3)));
		}

		void OnLog(string message, string stackTrace, LogType type)
		{
			if (type == LogType.Exception || type == LogType.Error)
				lock (errors)
					errors.Add(message + "\n" + stackTrace);
		}

		static PcDriver SavePlayer()
		{
			GameDb.Instance.SavePcDriver(new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), "GB", "Test Driver"));
			return GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
		}

		static LevelLoader.DriverWithStartGridPos Npc(int gridPos, PersonInfo person)
		{
			var carCode = CarCode.CreateRandomCarCodeForNpcSkill(0.5f);
			return new LevelLoader.DriverWithStartGridPos(gridPos, new NpcDriver(null, person.Nationality.CountryCode, carCode, person.FirstName, person.LastName, 0.5f), carCode, null);
		}

		/// A fresh engine on the same data folder: the prefs, database and replays stay.
		static string RestartOnTheSameData()
		{
			string folder = EngineHost.DataFolder;
			TestGame.Reset();
			EngineHost.DataFolder = folder;
			return StoragePaths.GetInternalStoragePath_CallOnUIThread();
		}
	}
}
