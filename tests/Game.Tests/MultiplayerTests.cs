/*
 * Runs friends-league and global-multiplayer flows against a local server host through the calls
 * the game's panes make, checking the local database, stored replay files and the server's request
 * log. Database and network work goes through TestGame.RunOnBackgroundThread, either directly or
 * through Run. Races are finished without a race scene: FinishRace writes the rows and replay file
 * the scene would leave, then finalises them. Two players are simulated in one storage folder. Ann
 * acts first, then SwitchToANewDevice deletes her database and replays, so Ben's registration
 * starts from a fresh install while the server keeps her uploads and leagues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

/// Friends leagues and global multiplayer through the calls their panes make, against the server stand-in.
public class MultiplayerTests
{
	[Fact]
	public void TheHomeListShowsTheLastOpenedLeagueFirstAndPagesTheRest()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			MenuTests.RegisterPlayer("Ann", "GB");
			string a = CreateLeague("A", 1);
			string b = CreateLeague("B", 1);
			// CreateLeague sleeps 20 ms after each creation, so A, B and C get distinct,
			// increasing last-opened times before A is marked as opened now and becomes the most
			// recent.
			string c = CreateLeague("C", 1);
			// As FriendsLeagueSummaryItem does when a league is opened from the list.
			Run(() => GameDb.Instance.MarkFriendsLeagueAsOpenedNow(a));

			// The home pane shows a page, and "show more" the leagues opened before its last one.
			var pages = TestGame.RunOnBackgroundThread(() =>
			{
				bool firstHasMore, secondHasMore;
				// The first page holds two leagues: A, opened last, then C, the newer of the
				// remaining two; firstHasMore is true because B is left over.
				var first = GameDb.Instance.LoadAllFriendsLeaguesSummaries(2, out firstHasMore);
				// The next page asks only for leagues opened before the first page's last entry
				// (C's ticks), which leaves B alone with nothing after it.
				var second = GameDb.Instance.LoadAllFriendsLeaguesSummaries(2, first.Last().LastOpenedClientDateTicks, out secondHasMore);
				return new { first, firstHasMore, second, secondHasMore };
			});
			Assert.Equal(new[] { a, c }, pages.first.Select(s => s.LeagueGuid).ToArray());
			Assert.True(pages.firstHasMore);
			Assert.Equal(new[] { b }, pages.second.Select(s => s.LeagueGuid).ToArray());
			Assert.False(pages.secondHasMore);
		});
	}

	[Fact]
	public void DiscardingANewLeagueDeletesItHereAndEndsItOnTheServer()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			MenuTests.RegisterPlayer("Ann", "GB");
			string leagueGuid = CreateLeague("Ann's League", 2);

			// As the league creator does when it is closed with no invites sent and the player confirms.
			Run(() => FriendsMultiplayer.AttemptDeleteDiscardedLeague(leagueGuid));

			// After the discard the league has no local summary and no races, and the server
			// logged the discard request.
			Assert.Null(TestGame.RunOnBackgroundThread(() => GameDb.Instance.LoadFriendsLeagueSummary(leagueGuid)));
			Assert.Empty(TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRacesByLeague(leagueGuid)));
			Assert.Contains("POST /multiplayer/leagues/discard/" + leagueGuid, server.Requests);
			// The server no longer knows the league, so a chat post to it is refused with 404.
			Assert.Equal(HttpStatusCode.NotFound, ServerRefusal(() => Chat.PostMessage(leagueGuid, "Anyone?")));
		});
	}

	[Fact]
	public void RestartingAFinishedLeagueMakesItsRacesPlayableAgainAndARerunReplacesTheOldResult()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			MenuTests.RegisterPlayer("Ann", "GB");
			string leagueGuid = CreateLeague("Ann's League", 2);
			// The league has two tracks and so two races; finishing both leaves no next race and
			// none remaining.
			FinishFriendsRace(internalStorage, leagueGuid, 1, 130f);
			FinishFriendsRace(internalStorage, leagueGuid, 2, 140f);
			var finished = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetLeagueStatusOverview(leagueGuid));
			Assert.Null(finished.NextRace);
			Assert.Equal(0, finished.NumRemainingRaces);

			// The league table's retry button.
			Run(() => GameDb.Instance.RestartFriendsLeague(leagueGuid));
			// After the restart both races count as remaining again, from race 1.
			var restarted = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetLeagueStatusOverview(leagueGuid));
			Assert.Equal(1, restarted.NextRace.SequenceNumber);
			Assert.Equal(2, restarted.NumRemainingRaces);

			// Race 1 is run again at 120 s. Single requires exactly one result for the player, and
			// its time must be 120, not 130, so the rerun replaced the first result instead of
			// adding a second.
			FinishFriendsRace(internalStorage, leagueGuid, 1, 120f);
			string playerGuid = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetOrCreatePlayerDriverGuid());
			var results = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRaceResultsFullInfo(leagueGuid, 1));
			Assert.Equal(120f, results.Single(r => r.Driver.DriverGuid == playerGuid).RaceResult.TotalRaceTime);
		});
	}

	[Fact]
	public void DecliningAnInviteTellsTheServerAndLeavesTheLeagueUnjoined()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			// This helper deletes Ann's database and replays before returning, so Ben registers on
			// what acts as a fresh install.
			var invite = AnnCreatesALeagueAndAnInviteCode(internalStorage);
			MenuTests.RegisterPlayer("Ben", "FR");
			var received = TestGame.RunOnBackgroundThread(() =>
			{
				// Ben stores the typed short code. The inbound sync then fetches invites past the
				// highest sequence number received so far, together with up to 20 unfetched codes,
				// and the one invite it stores is returned.
				GameDb.Instance.InviteStoreReceivedShortCode(invite.code);
				int count;
				Sync.InboundInvites(GameDb.Instance.InviteGetMaxReceivedSequenceNumber(), GameDb.Instance.InviteGetUnfetchedShortCodes(20).ToArray(), out count);
				return GameDb.Instance.InviteGetMostRecentReceived(50).Single();
			});

			// The invite receiver's confirmed decline.
			Run(() => Invite.RejectInvite(received.InviteGuid));

			Assert.Contains("POST /multiplayer/invites/reject/" + received.InviteGuid, server.Requests);
			// The declined invite is gone locally and none of the league's races were stored,
			// because Ben never joined.
			Assert.Empty(TestGame.RunOnBackgroundThread(() => GameDb.Instance.InviteGetMostRecentReceived(50)));
			Assert.Empty(TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRacesByLeague(invite.leagueGuid)));
			// As a non-member Ben is refused with 403 when posting to the league's chat.
			Assert.Equal(HttpStatusCode.Forbidden, ServerRefusal(() => Chat.PostMessage(invite.leagueGuid, "Hi")));
		});
	}

	[Fact]
	public void RaceResultsWaitForTheNextSyncWhileTheServerCannotBeReached()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			MenuTests.RegisterPlayer("Ann", "GB");
			string leagueGuid = CreateLeague("Ann's League", 1);
			FinishFriendsRace(internalStorage, leagueGuid, 1, 130f);

			// With GAME_SERVER_URL pointing at a stopped server the sync throws, and its
			// WebException is the inner exception of what Run rethrows. The finished result stays
			// queued for the next sync.
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", UnreachableServerUrl());
			Assert.IsType<WebException>(Assert.ThrowsAny<Exception>(() => Run(() => Sync.OutboundSyncRaceResults(internalStorage, LeagueType.Friends))).InnerException);
			Assert.Single(TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRaceResultsNeedingSync(LeagueType.Friends)));

			// Once the URL points back at the live server, the same sync sends the result and the
			// queue empties.
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.BaseUrl);
			Run(() => Sync.OutboundSyncRaceResults(internalStorage, LeagueType.Friends));
			Assert.Empty(TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRaceResultsNeedingSync(LeagueType.Friends)));
		});
	}

	[Fact]
	public void AGlobalLevelStartsWithAnotherDriversUploadedRacesAndDownloadsTheFirstRacesReplay()
	{
		MenuTests.WithMenu((menu, server) =>
		{
			string internalStorage = StoragePaths.GetInternalStoragePath_CallOnUIThread();
			// Ann's results and replays are already on the server and her local data is deleted
			// before Ben registers.
			var annReplaysByTrack = AnnRacesAGlobalLeague(internalStorage);
			string benGuid = MenuTests.RegisterPlayer("Ben", "FR");

			// With no league yet, the level-starting pane makes one at level 1.
			((Pane_GameMode)menu.Panes.Pane_GameMode).GlobalMultiplayer();
			// This overlay reports when every opponent replay for the new level has been
			// downloaded, so stepping until then covers league creation and the downloads.
			var downloads = ((Pane_GlobalMultiplayerLevelStarting)menu.Panes.Pane_GlobalMultiplayerLevelStarting).GlobalMultiplayerLevelStartingOverlay.ReplaysDownloadingOverlay;
			TestGame.StepUntil(() => downloads.DownloadsCompletedSuccessfully, 30f);

			// All three reads run in one background call, so they see the same state of the
			// league.
			var league = TestGame.RunOnBackgroundThread(() => new
			{
				summary = GameDb.Instance.GetCurrentGlobalMultiplayerLeague(),
				drivers = GameDb.Instance.GetDriversByLeague(GameDb.Instance.GetCurrentGlobalMultiplayerLeague().LeagueGuid).OfType<PcDriver>().ToList(),
				races = GameDb.Instance.GetCurrentGlobalMultiplayerLeagueRaces(),
			});
			Assert.Equal(1, league.summary.LevelNumber);
			// Excluding Ben's guid must leave exactly one PC driver, Ann, with the name and
			// nationality she registered.
			var ann = league.drivers.Single(d => d.DriverGuid != benGuid);
			Assert.Equal("Ann", ann.DisplayName);
			Assert.Equal("GB", ann.Nationality);
			// The new league's tracks are the tracks Ann raced, compared as sorted track-code
			// strings.
			Assert.Equal(annReplaysByTrack.Keys.OrderBy(k => k), league.races.Select(r => r.Track.TrackCode.ToString()).OrderBy(k => k));

			// The first race's opponent replay came from the URL the server handed out.
			var firstRace = league.races.OrderBy(r => r.SequenceNumber).First();
			// Ann's result in race 1 holds the guid of her replay. The bytes saved locally under
			// it must equal what she uploaded for that track, and the guid must be recorded as
			// seen.
			string replayGuid = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRaceResultsFullInfo(firstRace.LeagueGuid, 1)).Single(r => r.Driver.DriverGuid == ann.DriverGuid).RaceResult.ReplayGuid;
			Assert.Equal(annReplaysByTrack[firstRace.Track.TrackCode.ToString()], ReplayStore.LoadReplayBytes(internalStorage, replayGuid));
			Assert.Contains(replayGuid, TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRecentlySeenGlobalMultiplayerReplayGuids()));
		});
	}

	[Fact]
	public void BeatingTheOpponentInEveryGlobalRaceScoresTopPointsAndPromotesThePlayer()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			AnnRacesAGlobalLeague(internalStorage);
			string benGuid = MenuTests.RegisterPlayer("Ben", "FR");
			Run(() => GlobalMultiplayer.CreateNewGlobalMultiplayerLeague(1));
			var races = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentGlobalMultiplayerLeagueRaces());
			// Ben's level-1 league takes Ann's uploaded races, two of them.
			Assert.Equal(2, races.Count);

			// Each race: Ben finishes ahead of Ann's replay car, then the home pane syncs.
			foreach (var race in races.OrderBy(r => r.SequenceNumber))
			{
				// Ben at 120 s beats Ann's replay car at 130 s in each race. Results are synced
				// after every race, as the home pane does after one.
				FinishGlobalRace(internalStorage, race, 120f, 130f);
				Run(() => Sync.OutboundSyncRaceResults(internalStorage, LeagueType.Global));
			}

			var after = TestGame.RunOnBackgroundThread(() =>
			{
				string sku;
				UnlockReasonForAnalytics reason;
				// Read in the same background call as the table: whether a track is waiting to be
				// unlocked, its SKU, and the reason given for it.
				bool hasTrackToUnlock = GameDb.Instance.TryGetItemReadyToUnlock(UnlockedItem.SkuPrefix.Track, out sku, out reason);
				return new
				{
					table = GameDb.Instance.GetCurrentGlobalMultiplayerLeagueTableRowsOrdered(),
					summary = GameDb.Instance.GetCurrentGlobalMultiplayerLeague(),
					hasTrackToUnlock, sku, reason,
				};
			});
			Assert.Equal(new[] { benGuid }, after.table.Take(1).Select(r => r.Driver.DriverGuid));
			// Two rows in the table: Ben's 20 points ahead of Ann's 16 after two races.
			Assert.Equal(new[] { 20, 16 }, after.table.Select(r => r.TotalPoints));
			Assert.True(after.summary.WasPromoted);
			// Promotion at level 1 awards the first track that career and global play unlock.
			Assert.True(after.hasTrackToUnlock);
			Assert.Equal(Tracks.TracksUnlockableInCareerOrGlobalMode[0].UnlockableItemSkuOrNull, after.sku);
			Assert.Equal(UnlockReasonForAnalytics.AwardForProgress, after.reason);
		});
	}

	[Fact]
	public void TheRankingsShowTheTopDriversAndAddThePlayerWithNoPointsYet()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			AnnRacesAGlobalLeague(internalStorage);
			MenuTests.RegisterPlayer("Ben", "FR");

			// FetchLeaderboards makes a network call, so it runs on the background thread.
			var boards = TestGame.RunOnBackgroundThread(() => GlobalMultiplayer.FetchLeaderboards());

			var world = boards.Single(b => b.type == "world");
			// Ann ranks first with the 20 points from the level she uploaded. Ben, the player, is
			// still added to the board with no rank because he has no points yet.
			Assert.Equal(new[] { "Ann", "Ben" }, world.lines.Select(l => l.name));
			Assert.Equal(1, world.lines[0].rank);
			Assert.Equal(20, world.lines[0].pts);
			Assert.False(world.lines[0].isPlayer);
			Assert.Null(world.lines[1].rank);
			Assert.True(world.lines[1].isPlayer);
			// Ann races for another country.
			var country = boards.Single(b => b.type == "country");
			// The country board lists only Ben, since Ann registered as GB and Ben as FR.
			Assert.Equal(new[] { "Ben" }, country.lines.Select(l => l.name));
		});
	}

	[Fact]
	public void RestartingAGlobalLevelDropsItsLeagueAndTheNextOneReusesSeenReplaysWhenNoOthersExist()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			AnnRacesAGlobalLeague(internalStorage);
			MenuTests.RegisterPlayer("Ben", "FR");
			Run(() => GlobalMultiplayer.CreateNewGlobalMultiplayerLeague(1));
			var first = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentGlobalMultiplayerLeague());
			var firstRace = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentGlobalMultiplayerLeagueRaces()).OrderBy(r => r.SequenceNumber).First();
			// Ben finishes the first race behind Ann (150 s against 130 s), so the level has a
			// race started before it is restarted.
			FinishGlobalRace(internalStorage, firstRace, 150f, 130f);

			// The restart prompt's confirm.
			Run(() => GameDb.Instance.RestartCurrentGlobalMultiplayerLevel());
			// The restart leaves no current global league and no league with any race started.
			Assert.Null(TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentGlobalMultiplayerLeague()));
			Assert.False(TestGame.RunOnBackgroundThread(() => GameDb.Instance.HasGlobalMultiplayerLeagueWithSomeRaceStarted()));

			// Then the level-starting overlay makes a new league; Ann's replays are the only ones there are.
			Run(() => GlobalMultiplayer.CreateNewGlobalMultiplayerLeague(1));
			var second = TestGame.RunOnBackgroundThread(() => new
			{
				summary = GameDb.Instance.GetCurrentGlobalMultiplayerLeague(),
				drivers = GameDb.Instance.GetDriversByLeague(GameDb.Instance.GetCurrentGlobalMultiplayerLeague().LeagueGuid),
			});
			// The new league has a new guid and starts again at level 1. Ann's replays, which Ben
			// has already seen, are reused because nobody else has uploaded any.
			Assert.NotEqual(first.LeagueGuid, second.summary.LeagueGuid);
			Assert.Equal(1, second.summary.LevelNumber);
			Assert.Contains("Ann", second.drivers.Select(d => d.FullNameFormatted));
		});
	}


	/// <summary>
	/// Wraps an action as a function returning a dummy 0 so it can go through
	/// RunOnBackgroundThread. Exceptions thrown there reach the caller wrapped, which is why the
	/// callers here read InnerException.
	/// </summary>
	static void Run(Action work)
	{
		TestGame.RunOnBackgroundThread(() => { work(); return 0; });
	}

	/// The HTTP status with which the server refuses a call made on a background thread.
	static HttpStatusCode ServerRefusal(Action call)
	{
		// The background call's exception wraps the WebException, whose Response is cast to
		// HttpWebResponse to read the refusal's status code.
		var error = Assert.ThrowsAny<Exception>(() => Run(call));
		var webError = Assert.IsType<WebException>(error.InnerException);
		return ((HttpWebResponse)webError.Response).StatusCode;
	}

	/// The address of a server that has just stopped, so nothing answers there.
	static string UnreachableServerUrl()
	{
		// Starting a host and disposing it at once yields an address where nothing listens any
		// more.
		using (var gone = GameServerHost.Start())
		{
			return gone.BaseUrl;
		}
	}

	static string CreateLeague(string name, int numTracks)
	{
		// Takes the first numTracks tracks in AllTracks order; each track becomes one race of the
		// league, as the race counts checked above show.
		var trackCodes = Tracks.AllTracks.Take(numTracks).Select(t => t.TrackCode).ToArray();
		string leagueGuid = TestGame.RunOnBackgroundThread(() => FriendsMultiplayer.CreateNewLeague(name, 3, trackCodes));
		// Leagues are listed by the millisecond they were last opened.
		Thread.Sleep(20);
		return leagueGuid;
	}

	/// Ann's device makes a league and a code to share, then the friend's device is used.
	static (string leagueGuid, string code) AnnCreatesALeagueAndAnInviteCode(string internalStorage)
	{
		MenuTests.RegisterPlayer("Ann", "GB");
		string leagueGuid = CreateLeague("Ann's League", 2);
		var invite = TestGame.CreateSmsInviteCode(leagueGuid);
		// The device switch happens after the code exists, so the invite lives only on the server.
		SwitchToANewDevice(internalStorage);
		return (leagueGuid, invite);
	}

	/// The first device is done with: its DB and replays go, so the next device starts on a fresh install.
	static void SwitchToANewDevice(string internalStorage)
	{
		// Deleting game.db removes the registration and every local league.
		File.Delete(Path.Combine(internalStorage, "game.db"));
		// The replay folder is found as the directory of a replay path built for the placeholder
		// name "any".
		string replays = Path.GetDirectoryName(ReplayStore.GetReplayFilePath(internalStorage, "any"));
		// The folder exists only if a replay was written.
		if (Directory.Exists(replays))
		{
			Directory.Delete(replays, true);
		}
	}

	/// A friends race as the race scene leaves it (in progress, then the player's result), finalised as the league pane does.
	static void FinishFriendsRace(string internalStorage, string leagueGuid, int sequenceNumber, float totalTime)
	{
		var race = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRaceByLeagueAndSequenceNumber(leagueGuid, sequenceNumber));
		// Friends races here have no opponents. The replay bytes include the time, so each finish
		// stores different bytes.
		FinishRace(internalStorage, race, LeagueType.Friends, totalTime, new Dictionary<string, float>(), Encoding.UTF8.GetBytes("replay " + totalTime));
	}

	/// A global race: the player and every replay opponent finish, then it is finalised.
	static void FinishGlobalRace(string internalStorage, RaceWithLeagueType race, float playerTime, float opponentsTime)
	{
		string playerGuid = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetOrCreatePlayerDriverGuid());
		// Every driver of the league except the player gets the same opponentsTime.
		var opponents = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetDriversByLeague(race.LeagueGuid))
			.Where(d => d.DriverGuid != playerGuid).ToDictionary(d => d.DriverGuid, d => opponentsTime);
		// The replay bytes name the track and the player, so each upload can be told apart when
		// compared after download.
		FinishRace(internalStorage, race, LeagueType.Global, playerTime, opponents, Encoding.UTF8.GetBytes("replay of " + race.Track.TrackCode + " by " + playerGuid));
	}

	/// What Pane_RaceStarting and RaceEndManager store, then FinaliseAllInProgressRaces as the next pane runs it.
	static void FinishRace(string internalStorage, RaceWithLeagueType race, LeagueType leagueType, float playerTime, Dictionary<string, float> opponentTimes, byte[] replayBytes)
	{
		// Every finish gets a new replay guid, so a rerun writes a new file instead of overwriting
		// the old one.
		string replayGuid = Guid.NewGuid().ToString("D");
		Run(() =>
		{
			var db = GameDb.Instance;
			// The race is marked in progress first, as the race scene does;
			// FinaliseAllInProgressRaces at the end acts on races marked this way.
			db.MarkRaceAsInProgress(race.RaceId, leagueType == LeagueType.Friends);
			var replayPath = ReplayStore.GetReplayFilePath(internalStorage, replayGuid);
			// The replay folder may not exist yet on a fresh install.
			Directory.CreateDirectory(Path.GetDirectoryName(replayPath));
			File.WriteAllBytes(replayPath, replayBytes);
			foreach (var opponent in opponentTimes)
			{
				// The opponent's existing result row supplies its car code and start grid
				// position; Single requires exactly one row for that opponent in this race.
				var car = db.GetRaceResultsFullInfo(race.LeagueGuid, race.SequenceNumber).Single(r => r.Driver.DriverGuid == opponent.Key).RaceResult;
				// The opponent's row is rewritten with the new time, using ConflictHandling.Update
				// so it replaces the existing row. The fifth argument is a third of the total, as
				// for the player.
				db.InsertRaceResult(leagueType, new RaceResult(race.RaceId, race.SequenceNumber, opponent.Key, car.RaceCarCode, opponent.Value / 3, opponent.Value, false, null, car.StartGridPos, null, null, 1f), false, GameDb.ConflictHandling.Update);
			}
			// The player's row carries the new replay guid and grid position 0, and is inserted
			// with true where the opponents' rows passed false.
			db.InsertRaceResult(leagueType, new RaceResult(race.RaceId, race.SequenceNumber, db.GetOrCreatePlayerDriverGuid(), db.LoadPlayerCurrentCarCode(), playerTime / 3, playerTime, false, null, 0, replayGuid, null, 1f), true, GameDb.ConflictHandling.Update);
			// Finalising runs last, as the next pane does, after every row and the replay file are
			// in place.
			db.FinaliseAllInProgressRaces();
		});
	}

	/// Ann's device races a level-1 global league (nobody to race yet) and uploads her results and replays, then the next
	/// device is used. Returns her replays by track code.
	static Dictionary<string, byte[]> AnnRacesAGlobalLeague(string internalStorage)
	{
		MenuTests.RegisterPlayer("Ann", "GB");
		// At level 1 with no uploads yet, Ann's league has no other drivers.
		Run(() => GlobalMultiplayer.CreateNewGlobalMultiplayerLeague(1));
		var replays = new Dictionary<string, byte[]>();
		foreach (var race in TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCurrentGlobalMultiplayerLeagueRaces()))
		{
			// With no opponents the time of 0 is never used, and Single below finds only Ann's own
			// result.
			FinishGlobalRace(internalStorage, race, 130f, 0f);
			var replayGuid = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRaceResultsFullInfo(race.LeagueGuid, race.SequenceNumber)).Single().RaceResult.ReplayGuid;
			replays[race.Track.TrackCode.ToString()] = ReplayStore.LoadReplayBytes(internalStorage, replayGuid);
		}
		// Every race is finished before one sync uploads all of Ann's results and replays.
		Run(() => Sync.OutboundSyncRaceResults(internalStorage, LeagueType.Global));
		// The switch comes after the upload, so only the server still holds Ann's races.
		SwitchToANewDevice(internalStorage);
		return replays;
	}
}
