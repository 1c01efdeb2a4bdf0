using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class CareerTests
{
	[Fact]
	public void ReturningToTheCareerKeepsTheStartedSeasonWithItsFirstRaceNext()
	{
		var nationalityService = StartCareer();
		// The leagues list pane, entered a second time.
		var shown = TestGame.RunOnBackgroundThread(() =>
		{
			// Read before the second EnsureCareerIsStarted call so the later assert can prove that
			// call kept the existing league instead of starting a new one.
			string leagueGuid = GameDb.Instance.GetCurrentCareerLeagueStatusOverview().LeagueGuid;
			GameDb.Instance.EnsureCareerIsStarted(nationalityService);
			return new { leagueGuid, leagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo(), overview = GameDb.Instance.GetCurrentCareerLeagueStatusOverview() };
		});

		// Same, not Equal: the current league info must be the ladder's own first entry, not a
		// copy.
		Assert.Same(CareerLeagues.LeaguesSortedBySeniorityAscending[0], shown.leagueInfo);
		Assert.Equal("Amateur League D", shown.leagueInfo.DisplayNameIncludingGroup);
		Assert.Equal(shown.leagueGuid, shown.overview.LeagueGuid);
		Assert.Equal(0, shown.overview.NumCompletedRaces);
		Assert.Equal(shown.leagueInfo.NumRaces, shown.overview.NumRemainingRaces);
		// No races are completed yet, so the next race is the season's first.
		Assert.Equal(1, shown.overview.NextRace.SequenceNumber);
		Assert.Equal(LeagueType.Career, shown.overview.NextRace.LeagueType);
		Assert.Equal(shown.leagueInfo.NumLaps, shown.overview.NextRace.NumLapsInRace);
		Assert.NotNull(shown.overview.NextRace.Track);
	}

	[Fact]
	public void AFinishedRaceIsScoredIntoTheStandingsWhenTheLeagueTableOpens()
	{
		StartCareer();
		// With 150 s the player's best lap is stored as 75 s, half the total, so the player has
		// the only recorded time.
		RunNextCareerRace(playerTime: 150f);

		// What the league table pane reads after finalising.
		var shown = TestGame.RunOnBackgroundThread(() => new
		{
			table = GameDb.Instance.GetCurrentCareerLeagueTable(),
			overview = GameDb.Instance.GetCurrentCareerLeagueStatusOverview(),
			coins = GameDb.Instance.GetCoinsBalance(),
			needingSync = GameDb.Instance.GetRaceResultsNeedingSync(LeagueType.Career),
		});

		Assert.IsType<PcDriver>(shown.table[0].Driver);
		// Ten rows: the first eight places score 10, 8, 6, 5, 4, 3, 2, 1 and the last two score
		// nothing.
		Assert.Equal(new[] { 10, 8, 6, 5, 4, 3, 2, 1, 0, 0 }, shown.table.Select(r => r.Points));
		Assert.Equal(150f, shown.table[0].TimeOverAllRaces);
		Assert.Equal(1, shown.overview.NumCompletedRaces);
		// One race done and one left means the first league's season has two races.
		Assert.Equal(1, shown.overview.NumRemainingRaces);
		Assert.Equal(2, shown.overview.NextRace.SequenceNumber);
		Assert.Equal(3500, shown.coins);
		// Only the player's own result goes to the server.
		Assert.Equal(shown.table[0].Driver.DriverGuid, Assert.Single(shown.needingSync).DriverGuid);
	}

	[Fact]
	public void WinningTheSeasonPromotesThePlayerAndTheRunnerUpAndAwardsATrack()
	{
		var nationalityService = StartCareer();
		// The table is taken before end-of-season processing, so it still holds the old league's
		// drivers for comparison afterwards.
		var oldTable = WinSeason();

		var summary = TestGame.RunOnBackgroundThread(() => GameDb.Instance.ProcessCareerEndOfSeason(nationalityService, false));
		var after = TestGame.RunOnBackgroundThread(() =>
		{
			string sku;
			UnlockReasonForAnalytics reason;
			bool hasTrack = GameDb.Instance.TryGetItemReadyToUnlock(UnlockedItem.SkuPrefix.Track, out sku, out reason);
			return new { leagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo(), table = GameDb.Instance.GetCurrentCareerLeagueTable(), hasTrack, sku, reason };
		});

		Assert.True(summary.PlayerWasPromoted);
		Assert.Equal(1, summary.PlayerRankOneBased);
		Assert.Equal(1, summary.SeasonNumber);
		Assert.Equal("ama-d", summary.LeagueCode);
		// The first league has no demotions: only the top two leave.
		Assert.Equal(new[] { oldTable[0].Driver.DriverGuid, oldTable[1].Driver.DriverGuid },
			summary.PromotionsDemotions.Select(p => p.ExitingDriver.DriverGuid));
		Assert.All(summary.PromotionsDemotions, p => Assert.Equal(GameDb.CareerLeaguePromotionDemotionDirection.Up, p.ExitDirection));

		Assert.Equal("ama-c", after.leagueInfo.LeagueCode);
		Assert.Equal(10, after.table.Count);
		Assert.All(after.table, r => Assert.Equal(0, r.Points));
		var newGuids = after.table.Select(r => r.Driver.DriverGuid).ToList();
		Assert.Contains(oldTable[1].Driver.DriverGuid, newGuids);
		// Only two old drivers carry over, the player and the runner-up, so the other eight
		// drivers in the new league are not from the old table.
		Assert.Equal(2, newGuids.Intersect(oldTable.Select(r => r.Driver.DriverGuid)).Count());

		Assert.True(after.hasTrack);
		// The award is the first track in the unlockable list.
		Assert.Equal(Tracks.TracksUnlockableInCareerOrGlobalMode[0].UnlockableItemSkuOrNull, after.sku);
		Assert.Equal(UnlockReasonForAnalytics.AwardForProgress, after.reason);
	}

	[Fact]
	public void AnUnlockedTrackIsPutIntoTheNewSeasonsRaces()
	{
		StartCareer();
		var track = Tracks.TracksUnlockableInCareerOrGlobalMode[0];

		// The awarded track is unlocked, then the season-starting overlay makes sure a race uses it.
		var races = TestGame.RunOnBackgroundThread(() =>
		{
			GameDb.Instance.MarkItemAsUnlocked(track.UnlockableItemSkuOrNull, UnlockReasonForAnalytics.AwardForProgress);
			GameDb.Instance.FinaliseAllInProgressRaces();
			var leagueGuid = GameDb.Instance.GetCurrentCareerLeagueStatusOverview().LeagueGuid;
			// Shows the awarded track is absent from the season's races until they are recomputed.
			Assert.DoesNotContain(GameDb.Instance.GetRacesByLeague(leagueGuid), r => r.Track == track);
			GameDb.Instance.RecomputeTracksForCurrentCareerLeague(GameDb.Instance.GetCurrentCareerLeagueInfo());
			return GameDb.Instance.GetRacesByLeague(leagueGuid);
		});

		Assert.Contains(races, r => r.Track == track);
		// No two races of a season share a scene.
		Assert.Equal(races.Count, races.Select(r => r.Track.SceneInfo.SceneCode).Distinct().Count());
	}

	[Fact]
	public void EndingTheCareerStartsAgainInTheFirstLeagueWithNewRivals()
	{
		var nationalityService = StartCareer();
		var oldTable = WinSeason();
		string leagueGuid = TestGame.RunOnBackgroundThread(() =>
		{
			// The player is promoted here, so the captured GUID belongs to the second league, not
			// the first.
			GameDb.Instance.ProcessCareerEndOfSeason(nationalityService, false);
			return GameDb.Instance.GetCurrentCareerLeagueStatusOverview().LeagueGuid;
		});
		string playerGuid = oldTable[0].Driver.DriverGuid;

		// The end-career prompt.
		var after = TestGame.RunOnBackgroundThread(() =>
		{
			// This call makes the player start over in the first league.
			GameDb.Instance.ResetAllCareerDataAndStartFirstSeason(nationalityService);
			var overview = GameDb.Instance.GetCurrentCareerLeagueStatusOverview();
			return new
			{
				leagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo(),
				overview,
				table = GameDb.Instance.GetCurrentCareerLeagueTable(),
				player = GameDb.Instance.LoadPlayerDriver(),
				previousLeague = GameDb.Instance.GetCareerLeagueInfo(leagueGuid),
			};
		});

		Assert.Same(CareerLeagues.LeaguesSortedBySeniorityAscending[0], after.leagueInfo);
		Assert.Equal(0, after.overview.NumCompletedRaces);
		Assert.Equal(playerGuid, after.player.DriverGuid);
		Assert.Equal(10, after.table.Count);
		Assert.All(after.table, r => Assert.Equal(0, r.Points));
		// The player is the only driver left from the old table, so every rival is new.
		Assert.Equal(new[] { playerGuid }, after.table.Select(r => r.Driver.DriverGuid).Intersect(oldTable.Select(r => r.Driver.DriverGuid)));
		// The reset also removes the league the player had been promoted into.
		Assert.Null(after.previousLeague);
	}

	[Fact]
	public void RestartingASeasonKeepsTheLeagueAndItsDriversWithPointsCleared()
	{
		var nationalityService = StartCareer();
		RunNextCareerRace(playerTime: 150f);
		// The old league GUID and its drivers are captured before the restart to compare against
		// the new season.
		var before = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentCareerLeagueStatusOverview());
		var driversBefore = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetDriversByLeague(before.LeagueGuid)).Select(d => d.DriverGuid);

		// The restart-season prompt.
		var summary = TestGame.RunOnBackgroundThread(() => GameDb.Instance.EarlyTerminateCurrentCareerSeason(nationalityService));
		var after = TestGame.RunOnBackgroundThread(() => new
		{
			leagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo(),
			overview = GameDb.Instance.GetCurrentCareerLeagueStatusOverview(),
			drivers = GameDb.Instance.GetDriversByLeague(before.LeagueGuid),
			table = GameDb.Instance.GetCurrentCareerLeagueTable(),
		});

		Assert.True(summary.PlayerRestartedLeague);
		Assert.False(summary.PlayerWasPromoted);
		Assert.Empty(summary.PromotionsDemotions);
		Assert.Equal("ama-d", after.leagueInfo.LeagueCode);
		// A restart keeps the league code but creates a new league with its own GUID.
		Assert.NotEqual(before.LeagueGuid, after.overview.LeagueGuid);
		Assert.Equal(0, after.overview.NumCompletedRaces);
		Assert.Equal(after.leagueInfo.NumRaces, after.overview.NumRemainingRaces);
		Assert.All(after.table, r => Assert.Equal(0, r.Points));
		// The new season has the same drivers as before; both lists are sorted so that order does
		// not matter.
		Assert.Equal(driversBefore.OrderBy(g => g), after.table.Select(r => r.Driver.DriverGuid).OrderBy(g => g));
		// The old season keeps only the player (its NPC links are cleaned up).
		Assert.IsType<PcDriver>(Assert.Single(after.drivers));
	}

	[Fact]
	public void AtSeasonEndTheTopTwoGoUpAndTheBottomTwoGoDownButThePlayerIsNeverDemoted()
	{
		var nationalityService = StartCareer();
		WinSeason();
		TestGame.RunOnBackgroundThread(() => GameDb.Instance.ProcessCareerEndOfSeason(nationalityService, false));
		// In the second league the player quits both races, so finishes last.
		RunNextCareerRace(playerTime: null);
		RunNextCareerRace(playerTime: null);
		var finalTable = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentCareerLeagueTable());
		// Index 9 is tenth place, the last of the ten rows.
		Assert.IsType<PcDriver>(finalTable[9].Driver);

		var summary = TestGame.RunOnBackgroundThread(() => GameDb.Instance.ProcessCareerEndOfSeason(nationalityService, false));
		var after = TestGame.RunOnBackgroundThread(() => new { leagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo(), table = GameDb.Instance.GetCurrentCareerLeagueTable() });

		Assert.False(summary.PlayerWasPromoted);
		Assert.Equal(10, summary.PlayerRankOneBased);
		Assert.Equal(2, summary.SeasonNumber);
		Assert.Equal("ama-c", after.leagueInfo.LeagueCode);
		var exits = summary.PromotionsDemotions.ToDictionary(p => p.ExitingDriver.DriverGuid, p => p.ExitDirection);
		// Ten drivers with top two up and bottom two down would make four exits. The player is
		// tenth and is never demoted, so only ninth place goes down, giving three.
		Assert.Equal(3, exits.Count);
		Assert.Equal(GameDb.CareerLeaguePromotionDemotionDirection.Up, exits[finalTable[0].Driver.DriverGuid]);
		Assert.Equal(GameDb.CareerLeaguePromotionDemotionDirection.Up, exits[finalTable[1].Driver.DriverGuid]);
		Assert.Equal(GameDb.CareerLeaguePromotionDemotionDirection.Down, exits[finalTable[8].Driver.DriverGuid]);

		// Each leaver is replaced by a new driver; everyone else carries on.
		var newGuids = after.table.Select(r => r.Driver.DriverGuid).ToList();
		Assert.Equal(10, newGuids.Count);
		// The drivers who stay are exactly the old table minus the three leavers.
		Assert.Equal(finalTable.Select(r => r.Driver.DriverGuid).Except(exits.Keys).OrderBy(g => g), newGuids.Intersect(finalTable.Select(r => r.Driver.DriverGuid)).OrderBy(g => g));
		Assert.All(summary.PromotionsDemotions, p => Assert.Contains(p.EnteringDriverOrNull.DriverGuid, newGuids));
		// Each of the three entering drivers is new, not one of the old table's drivers.
		Assert.Equal(3, summary.PromotionsDemotions.Select(p => p.EnteringDriverOrNull.DriverGuid).Except(finalTable.Select(r => r.Driver.DriverGuid)).Count());
	}

	[Fact]
	public void TableArrowsMarkPromotionAndDemotionPlacesExceptAtTheEndsOfTheLadder()
	{
		var leagues = CareerLeagues.LeaguesSortedBySeniorityAscending;
		var up = GameDb.CareerLeaguePromotionDemotionDirection.Up;
		var down = GameDb.CareerLeaguePromotionDemotionDirection.Down;
		// Ranks 1 to 10 for a league of ten drivers.
		var ranks = Enumerable.Range(1, 10).ToArray();

		// The lowest league only promotes, the middle league at index 5 promotes and demotes, and
		// the top league only demotes.
		Assert.Equal(new GameDb.CareerLeaguePromotionDemotionDirection?[] { up, up, null, null, null, null, null, null, null, null },
			ranks.Select(r => leagues[0].PromotionOutcomeByLeagueRank(r, 10)));
		Assert.Equal(new GameDb.CareerLeaguePromotionDemotionDirection?[] { up, up, null, null, null, null, null, null, down, down },
			ranks.Select(r => leagues[5].PromotionOutcomeByLeagueRank(r, 10)));
		Assert.Equal(new GameDb.CareerLeaguePromotionDemotionDirection?[] { null, null, null, null, null, null, null, null, down, down },
			ranks.Select(r => leagues[leagues.Length - 1].PromotionOutcomeByLeagueRank(r, 10)));
	}

	/// A player, and the career started as the leagues list pane starts it.
	static NationalityService StartCareer()
	{
		TestGame.StartWithoutDatabase();
		// The same NationalityService is passed to every later call that starts, ends or restarts
		// a season.
		var nationalityService = TestGame.MenuSceneObject<NationalityService>();
		TestGame.RunOnBackgroundThread(() =>
		{
			// The player driver is saved before the career starts, so the player is part of the
			// first league's table.
			GameDb.Instance.SavePcDriver(new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), "GB", "Test Driver"));
			GameDb.Instance.EnsureCareerIsStarted(nationalityService);
			// RunOnBackgroundThread takes a function with a result, so blocks that only act return
			// a dummy 0.
			return 0;
		});
		return nationalityService;
	}

	/// The next career race as the game stores it: marked in progress when it starts, the player's result
	/// saved on finishing (or none when the player quits), then finalised when the league table opens.
	static void RunNextCareerRace(float? playerTime)
	{
		TestGame.RunOnBackgroundThread(() =>
		{
			// The next race is whichever one the overview reports, so repeated calls play the
			// season in order.
			var race = GameDb.Instance.GetCurrentCareerLeagueStatusOverview().NextRace;
			GameDb.Instance.MarkRaceAsInProgress(race.RaceId, false);
			if (playerTime.HasValue)
			{
				// The best lap is half the total time: 150 s gives 75 s.
				GameDb.Instance.InsertRaceResult(LeagueType.Career,
					new RaceResult(race.RaceId, race.SequenceNumber, GameDb.Instance.LoadPlayerDriver().DriverGuid, GameDb.Instance.LoadPlayerCurrentCarCode(),
						playerTime.Value / 2, playerTime.Value, false, null, 1, Guid.NewGuid().ToString("D"), null, 1f),
					true, GameDb.ConflictHandling.Update);
			}
			return 0;
		});
		// Finalising runs as a separate step, as it does when the league table opens, and that
		// step scores the race.
		TestGame.RunOnBackgroundThread(() => { GameDb.Instance.FinaliseAllInProgressRaces(); return 0; });
	}

	/// The player wins every race of the current season; returns the final table.
	static IList<SinglePlayerLeagueRow> WinSeason()
	{
		// The count is read once before the loop, so on a fresh season the loop plays every race
		// of that season.
		int races = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentCareerLeagueStatusOverview().NumRemainingRaces);
		for (int i = 0; i < races; i++)
		{
			RunNextCareerRace(playerTime: 150f);
		}
		var table = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentCareerLeagueTable());
		// Every later assert that uses table[0] as the player relies on this check.
		Assert.IsType<PcDriver>(table[0].Driver);
		return table;
	}
}
