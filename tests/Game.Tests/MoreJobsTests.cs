using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using static MenuTests;

/// Smaller jobs: the menu music, an invite code typed in, sharing a leaderboard position and the
/// automatic quality optimisation in a race.
public class MoreJobsTests
{
	[Fact]
	public void OneMenuMusicStartsAtThePreloaderPlaysOnIntoTheMenuAndMovesToTheNextTrack()
	{
		WithGame(server =>
		{
			StartGame(server);
			MenuMusic music = null;
			TestGame.StepUntil(() => (music = UnityEngine.Object.FindObjectOfType<MenuMusic>()) != null && music.GetComponent<AudioSource>().clip != null, 20f);
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<PreloaderManager>());
			var source = music.GetComponent<AudioSource>();
			Assert.Equal("cant-slow-down", source.clip.name);
			Assert.Equal(1, PlayerPrefs.GetInt("NextMenuMusicTrack", 0));

			// The menu scene asks for music again: the same one plays on.
			WaitForMenu();
			Assert.Same(music, Assert.Single(UnityEngine.Object.FindObjectsOfType<MenuMusic>()));

			// Near the end of the track the next one starts.
			source.time = source.clip.length - 0.1f;
			TestGame.StepUntil(() => source.clip.name != "cant-slow-down", 5f);
			Assert.Equal("show-some-respect", source.clip.name);
			Assert.Equal(2, PlayerPrefs.GetInt("NextMenuMusicTrack", 0));
		});
	}

	[Fact]
	public void AnInviteCodeTypedIntoTheOverlayIsFetchedAtOnceAndOfferedOnTheFriendsHome()
	{
		WithGame(server =>
		{
			string code = AnnCreatesALeagueAndAnInviteCodeOnAnotherDevice();
			var home = BenAtTheFriendsHome(server);
			// The poll on showing finds nothing to ask for, and waits for something to wake it.
			StepGameTime(3f);
			Assert.False(home.InvitesReceivedButtonHolder.activeSelf);

			// No pane opens it (a debug menu would); hidden overlays wait in the canvas manager's holding area.
			var overlay = UnityEngine.Object.FindObjectOfType<CanvasElementActivationManager>().GetComponentInChildren<FakeReceiveInviteOverlay>(true);
			overlay.Show();
			Assert.True(home.MenuManager.IsTopmostVisibleOverlay(overlay));
			overlay.ShortCode.text = code;
			overlay.OnOK();

			TestGame.StepUntil(() => home.InvitesReceivedButtonHolder.activeSelf, 10f);
			Assert.False(overlay.gameObject.activeSelf);
			Assert.StartsWith("1 ", home.InvitesReceivedButtonLabel.text);
			AssertAnnsInviteIsStored();
		});
	}

	[Fact]
	public void AnInviteLinkTheGameIsOpenedFromIsFetchedAndOfferedOnTheFriendsHome()
	{
		WithGame(server =>
		{
			string code = AnnCreatesALeagueAndAnInviteCodeOnAnotherDevice();
			// Codes sometimes arrive with spaces around them.
			Branch.SetLinkParametersForTests(new System.Collections.Generic.Dictionary<string, object> { { "invite", " " + code + " " } });
			var home = BenAtTheFriendsHome(server);

			TestGame.StepUntil(() => home.InvitesReceivedButtonHolder.activeSelf, 20f);
			AssertAnnsInviteIsStored();
		});
	}

	[Fact]
	public void SharingALeaderboardPositionHandsTheServersTextAndLinkToTheShareSheet()
	{
		WithGame(server =>
		{
			StartGame(server);
			var menu = WaitForMenu();
			KeepSubmittingAnalytics();
			RegisterPlayer("Ben", "FR");
			var home = OpenGlobalHomeWithARaceLeftMidway(menu);
			TestGame.StepUntil(() => home.LeaderboardContentsContainer.gameObject.activeSelf, 30f);
			var board = home.LeaderboardTemplate.transform.parent.GetComponentsInChildren<GlobalMultiplayerHome_Leaderboard>().First(b => b != home.LeaderboardTemplate);
			board.OnShowDetailsClicked();
			var overlay = home.LeaderboardsOverlay;
			Assert.True(menu.IsTopmostVisibleOverlay(overlay));
			string boardName = overlay.TitleLabel.text;
			int sharesBefore = UM_ShareUtility.RecordedShares.Count;

			overlay.OnShareNativeClicked();
			Assert.False(overlay.ShareNativeButton.interactable);
			TestGame.StepUntil(() => UM_ShareUtility.RecordedShares.Count > sharesBefore, 20f);

			Assert.Contains("POST /globalMultiplayer/shareLeaderboard", server.Requests);
			var share = UM_ShareUtility.RecordedShares.Last();
			Assert.Equal("media", share.Channel);
			Assert.Matches("^Ben is (#[0-9]+|unranked) in " + boardName + "$", share.Caption);
			Assert.StartsWith("Ben is ", share.Message);
			Assert.Contains(boardName, share.Message);
			Assert.Contains(server.BaseUrl + "share/", share.Message);
			Assert.True(overlay.ShareNativeButton.interactable);
			TestGame.StepUntil(() => server.EventBodies.Any(b => b.Contains("SharedGlobalMultiplayerLeaderboard")), 20f);
			var recorded = JsonNode.Parse(server.EventBodies.First(b => b.Contains("SharedGlobalMultiplayerLeaderboard")))["events"].AsArray()
				.Single(e => (string)e["type"] == "SharedGlobalMultiplayerLeaderboard")["values"];
			Assert.Equal("native", (string)recorded["shareType"]);
			Assert.Equal(boardName, (string)recorded["leaderboardName"]);
			Assert.True((bool)recorded["didSucceed"]);
		});
	}

	[Fact]
	public void DroppedFramesInARaceLowerOneSettingAStepWhichIsSavedForTheNextScene()
	{
		using var race = RaceTests.Race.StartQuick(laps: 1);
		var optimiser = UnityEngine.Object.FindObjectOfType<OptimisationManager>();
		optimiser.SetAllQualitySettingsToMax();
		var before = Levels(optimiser);

		// Frames of 1/30 s against the 60 fps the preloader asks for: every other frame is dropped.
		Application.targetFrameRate = 60;
		float deadline = Time.unscaledTime + 20f;
		while (Levels(optimiser).SequenceEqual(before))
		{
			Assert.True(Time.unscaledTime < deadline, "No setting was lowered");
			GameHost.Step();
		}
		var after = Levels(optimiser);
		Assert.Equal(new[] { -1 }, after.Zip(before, (a, b) => a - b).Where(d => d != 0));

		// Leaving the race saves the settings, and the menu scene starts from them.
		UnityEngine.Object.FindObjectOfType<ReplayRecorder>().PauseMenu.QuitGame(true);
		Assert.Equal(after, UnityPrefs.OptimisationsManagerState.Select(s => s.L));
		TestGame.StepUntil(() => UnityEngine.Object.FindObjectOfType<MainMenuManager>() != null && Levels(UnityEngine.Object.FindObjectOfType<OptimisationManager>()).Length > 0, 30f);
		Assert.Equal(after, Levels(UnityEngine.Object.FindObjectOfType<OptimisationManager>()));
		race.AssertNoErrors();
	}

	static int[] Levels(OptimisationManager optimiser) =>
		JsonUtils.Parse<SavedOptimisationState[]>(optimiser.FormatCurrentStateAsJson()).Select(s => s.L).ToArray();

	/// Ann makes a league and a code to share it by; then her database goes, so the game starts as another device.
	static string AnnCreatesALeagueAndAnInviteCodeOnAnotherDevice()
	{
		RegisterPlayer("Ann", "GB");
		string leagueGuid = Run(() => FriendsMultiplayer.CreateNewLeague("Ann's League", 3, Tracks.AllTracks.Take(2).Select(t => t.TrackCode).ToArray()));
		string code = TestGame.CreateSmsInviteCode(leagueGuid);
		File.Delete(Path.Combine(StoragePaths.GetInternalStoragePath_CallOnUIThread(), "game.db"));
		return code;
	}

	/// The game started on this device: Ben registers, then opens the friends home.
	static Pane_MultiplayerHome BenAtTheFriendsHome(GameServerHost server)
	{
		StartGame(server);
		var menu = WaitForMenu();
		RegisterPlayer("Ben", "FR");
		((Pane_GameMode)menu.Panes.Pane_GameMode).FriendsMultiplayer();
		var home = (Pane_MultiplayerHome)menu.Panes.Pane_MultiplayerHome;
		StepUntilShown(menu, home);
		return home;
	}

	static void AssertAnnsInviteIsStored()
	{
		var invite = Assert.Single(Run(() => GameDb.Instance.InviteGetMostRecentReceived(50)));
		Assert.Equal("Ann's League", invite.InfoFromJson.leagueInfo.leagueName);
	}

	/// Empties the analytics queue and has it sent from this engine (its first scan was scheduled on whichever engine
	/// touched it first).
	static void KeepSubmittingAnalytics()
	{
		var submitter = AnalyticsSubmitter.SubmissionQueue;
		lock (submitter.QueuedItems_AccessOnlyWithLock)
		{
			submitter.QueuedItems_AccessOnlyWithLock.Clear();
		}
		var scheduleNextScan = submitter.GetType().GetMethod("ScheduleNextScan", BindingFlags.NonPublic | BindingFlags.Instance);
		BackgroundWorker.Instance.DispatchToForegroundThreadRegardlessOfCurrentThread(() => scheduleNextScan.Invoke(submitter, null));
	}

	/// Steps the engine until the given seconds of game time have passed.
	static void StepGameTime(float seconds)
	{
		float until = Time.unscaledTime + seconds;
		TestGame.StepUntil(() => Time.unscaledTime >= until, seconds * 10f + 5f);
	}
}
