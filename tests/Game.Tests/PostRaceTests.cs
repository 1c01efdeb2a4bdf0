using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// After the race (the results screen's video ad multiplier and feedback request) and before the next one
/// (a replay download that fails, and its retry).
public class PostRaceTests
{
	[Fact]
	public void AFinisherWellDownTheFieldIsOfferedToDoubleTheWinningsAndWatchingTheAdPaysThem()
	{
		// The preloader fetches an ad at launch.
		AdService.TryFetchNextAd(true);
		using var race = RaceTests.Race.StartQuick(laps: 1, playerFinishedRaces: 2);
		var others = race.Setup.RaceCarsContainer.GetComponentsInChildren<CarScript>().Where(c => c != race.Player).ToArray();
		FinishAtOnce(race, others[0]);
		FinishAtOnce(race, others[1]);

		race.DriveOverTheLine();
		race.Drive(race.Length);
		// Third of four in a 2200 quick race: 440 + 1760 / 3, which is under 70% of the prize.
		Assert.StartsWith("3", race.Results.PlayerPositionText.text);
		Assert.Equal("1027", race.Results.PlayerWinningsText.text);
		TestGame.StepUntil(() => race.Results.WatchVideoAdContainer.activeSelf, 10f);
		Assert.Equal("Double your winnings", race.Results.WatchVideoAdRewardLabel.text);
		Assert.False(race.Results.RequestFeedbackPanel.gameObject.activeSelf);

		race.Results.OnWatchVideoAdClicked();
		TestGame.StepUntil(() => race.Results.PlayerWinningsText.text == "2054", 10f);
		Assert.False(race.Results.WatchVideoAdContainer.activeSelf);
		// The starting 3500, the winnings, and as much again for the ad.
		TestGame.StepUntil(() => TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCoinsBalance()) == 3500 + 2 * 1027, 10f);
		race.AssertNoErrors();
	}

	[Fact]
	public void AWinAfterFiveFinishedRacesWithNoAdOfferAsksForFeedbackAndPaysTheAnswer()
	{
		using var race = RaceTests.Race.StartQuick(laps: 1, playerFinishedRaces: 5);
		race.DriveOverTheLine();
		race.Drive(race.Length);
		var panel = race.Results.RequestFeedbackPanel;
		TestGame.StepUntil(() => panel.gameObject.activeSelf, 10f);
		Assert.Equal("Are you enjoying the game?", panel.QuestionText.text);
		// The winner's full prize leaves nothing to multiply, so no ad is offered beside it.
		Assert.False(race.Results.WatchVideoAdContainer.activeSelf);
		// Not asked again for another 15 races (5 + 15).
		Assert.Equal(20, UnityPrefs.AllowRequestFeedbackAfterFinishedRaceCount);
		GameHost.Step();

		panel.YesButton.onClick.Invoke();
		Assert.Equal("Great! Would you rate it in the store?", panel.QuestionText.text);
		panel.YesButton.onClick.Invoke();

		Assert.False(panel.gameObject.activeSelf);
		Assert.Equal(int.MaxValue, UnityPrefs.AllowRequestFeedbackAfterFinishedRaceCount);
		// The answer's 100 coins are added to the winnings shown and to the balance.
		TestGame.StepUntil(() => race.Results.PlayerWinningsText.text == "2300", 10f);
		TestGame.StepUntil(() => TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCoinsBalance()) == 3500 + 2200 + 100, 10f);
		race.AssertNoErrors();
	}

	[Fact]
	public void AReplayThatCannotBeFetchedReportsTheErrorAndOffersARetry()
	{
		MenuTests.WithMenu((menu, server) =>
		{
			// The server goes away between handing out a replay's URL and the download.
			string replayGuid = Guid.NewGuid().ToString("D");
			var urls = new[] { new Sync.ReplayDownloadUrl { replayGuid = replayGuid, downloadUrl = server.BaseUrl + "replays/" + replayGuid } };
			server.Dispose();
			var overlay = ((Pane_MultiplayerFriendsLeagueTable)menu.Panes.Pane_MultiplayerFriendsLeagueTable).ReplaysDownloadingOverlay;
			overlay.Show();
			bool completed = false;
			int errors = 0;

			overlay.StartNewDownload(overlay.ExitEvent, urls, () => completed = true, e => errors++);
			TestGame.StepUntil(() => errors == 1 && overlay.RetryButtonContainer.activeSelf, 10f);
			Assert.Equal(0f, overlay.ProgressFill.localScale.x);
			overlay.OnRetryClicked();
			TestGame.StepUntil(() => errors == 2, 10f);

			Assert.False(completed);
			Assert.False(overlay.DownloadsCompletedSuccessfully);
			Assert.False(ReplayStore.HasReplayLocally(StoragePaths.GetInternalStoragePath_CallOnUIThread(), replayGuid));
		});
	}

	/// Sends another car the checkpoint triggers of a whole lap (the start line, each checkpoint, the line again):
	/// it finishes the 1-lap race straight away, ahead of the player.
	static void FinishAtOnce(RaceTests.Race race, CarScript car)
	{
		var onTriggerEnter = typeof(LapProgressWatcher).GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.NonPublic);
		foreach (int checkpoint in new[] { 0, 1, 2, 3, 0 })
			onTriggerEnter.Invoke(car.LapProgressWatcher, new object[] { race.Setup.CheckpointsContainer.GetChild(checkpoint).GetComponent<Collider>() });
		Assert.NotNull(car.LapProgressWatcher.TotalRaceDurationIfCompleted);
	}
}
