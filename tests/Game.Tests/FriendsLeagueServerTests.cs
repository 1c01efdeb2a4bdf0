using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class FriendsLeagueServerTests
{
	[Fact]
	public void AFriendsLeagueIsCreatedChattedInRacedAndItsStandingsComeBackFromTheServer()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			Assert.Equal(Sync.UpdatePlayerDriverInfoResult.OK, RegisterPlayer("Test Racer", "GB"));
			string leagueGuid = CreateLeague("Test League");
			var races = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRacesByLeague(leagueGuid));
			Assert.Equal(new[] { 1, 2 }, races.Select(r => r.SequenceNumber).OrderBy(n => n).ToArray());

			// The chat tab posts a message, then fetches what is new.
			int fetched = TestGame.RunOnBackgroundThread(() =>
			{
				Chat.PostMessage(leagueGuid, "Good luck everyone");
				return Chat.FetchNewerMessages(leagueGuid);
			});
			Assert.Equal(1, fetched);
			var messages = TestGame.RunOnBackgroundThread(() =>
			{
				bool hasMore;
				return GameDb.Instance.ChatGetMostRecentMessages(leagueGuid, 10, out hasMore);
			});
			var message = Assert.Single(messages);
			Assert.Equal("Good luck everyone", message.messageText);
			Assert.Equal(1, message.sequenceNumber);
			Assert.Equal(0, TestGame.RunOnBackgroundThread(() => Chat.FetchNewerMessages(leagueGuid)));

			byte[] replayBytes = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
			string replayGuid = FinishRace(internalStorage, leagueGuid, 1, 130.25f, replayBytes);
			string playerGuid = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetOrCreatePlayerDriverGuid());

			// The league table pane syncs: results out, then standings in.
			var afterSync = TestGame.RunOnBackgroundThread(() =>
			{
				Assert.Single(GameDb.Instance.GetRaceResultsNeedingSync(LeagueType.Friends));
				Sync.OutboundSyncRaceResults(internalStorage, LeagueType.Friends);
				var stillNeedingSync = GameDb.Instance.GetRaceResultsNeedingSync(LeagueType.Friends).Count;
				Sync.InboundFriendsLeagueStandings(LeagueType.Friends, leagueGuid);
				return new
				{
					stillNeedingSync,
					results = GameDb.Instance.GetRaceResultsFullInfo(leagueGuid, 1),
					lastActivity = GameDb.Instance.GetFriendsLeagueLastActivityInfo(leagueGuid),
					summary = GameDb.Instance.LoadFriendsLeagueSummary(leagueGuid),
					downloadUrls = Sync.GetReplayDownloadUrls(new[] { replayGuid }),
				};
			});
			Assert.Equal(0, afterSync.stillNeedingSync);
			var playerResult = afterSync.results.Single(r => r.Driver.DriverGuid == playerGuid).RaceResult;
			Assert.NotNull(playerResult);
			Assert.Equal(130.25f, playerResult.TotalRaceTime);
			Assert.Equal(41.5f, playerResult.BestLapTime);
			Assert.Equal(replayGuid, playerResult.ReplayGuid);
			// The only finisher of the race wins it.
			Assert.Equal(10, playerResult.PointsAwarded);
			Assert.True(afterSync.lastActivity.number > 0);
			// The standings also tell how far the league's chat has got.
			Assert.Equal(1, afterSync.summary.ServerMaxChatMessageSeqNum);
			Assert.Equal(1, afterSync.summary.PlayerNumRacesCompleted);

			// The uploaded replay is offered for download.
			Assert.Equal(replayGuid, Assert.Single(afterSync.downloadUrls).replayGuid);
		});
	}

	[Fact]
	public void AFriendJoinsThroughAnInviteCodeAndTheFasterDriverWinsTheRace()
	{
		TestGame.WithServer((server, internalStorage) =>
		{
			string gameDb = Path.Combine(internalStorage, "game.db");
			// The creator's device: a league, and an invite code to share.
			Assert.Equal(Sync.UpdatePlayerDriverInfoResult.OK, RegisterPlayer("Ann", "GB"));
			string leagueGuid = CreateLeague("Ann's League");
			var invite = TestGame.CreateSmsInviteCode(leagueGuid);
			// A code that deep links carry: 4 to 16 letters, digits, hyphens or underscores.
			Assert.Matches(@"\A[a-zA-Z0-9\-_]{4,16}\Z", invite);
			File.Move(gameDb, gameDb + ".ann");

			// The friend's device: a name already taken is refused, then the code arrives by link
			// and the invite poll resolves it.
			Assert.Equal(Sync.UpdatePlayerDriverInfoResult.NameAlreadyTaken, RegisterPlayer("ann", "FR"));
			Assert.Equal(Sync.UpdatePlayerDriverInfoResult.OK, RegisterPlayer("Ben", "FR"));
			var received = TestGame.RunOnBackgroundThread(() =>
			{
				GameDb.Instance.InviteStoreReceivedShortCode(invite);
				int receivedCount;
				Sync.InboundInvites(GameDb.Instance.InviteGetMaxReceivedSequenceNumber(), GameDb.Instance.InviteGetUnfetchedShortCodes(20).ToArray(), out receivedCount);
				return new { receivedCount, invites = GameDb.Instance.InviteGetMostRecentReceived(50) };
			});
			Assert.Equal(1, received.receivedCount);
			var receivedInvite = Assert.Single(received.invites);
			Assert.Equal("Ann's League", receivedInvite.InfoFromJson.leagueInfo.leagueName);
			Assert.Equal("Ann", receivedInvite.InfoFromJson.inviterOrNull.displayName);

			// Accepting joins the league; the friend then races first, and faster.
			TestGame.RunOnBackgroundThread(() => { Invite.AcceptInvite(receivedInvite.InviteGuid); return 0; });
			Assert.Equal(2, TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetRacesByLeague(leagueGuid)).Count);
			Assert.Empty(TestGame.RunOnBackgroundThread(() => GameDb.Instance.InviteGetMostRecentReceived(50)));
			FinishRace(internalStorage, leagueGuid, 1, 120f, new byte[] { 1, 2, 3 });
			TestGame.RunOnBackgroundThread(() =>
			{
				Sync.OutboundSyncRaceResults(internalStorage, LeagueType.Friends);
				Sync.InboundMultipleFriendsLeagueStandings(LeagueType.Friends, new[] { leagueGuid });
				return 0;
			});
			File.Move(gameDb, gameDb + ".ben");
			File.Move(gameDb + ".ann", gameDb);

			// Back on the creator's device: race, sync, and read both drivers' results.
			FinishRace(internalStorage, leagueGuid, 1, 130.25f, new byte[] { 4, 5, 6 });
			var table = TestGame.RunOnBackgroundThread(() =>
			{
				Sync.OutboundSyncRaceResults(internalStorage, LeagueType.Friends);
				Sync.InboundFriendsLeagueStandings(LeagueType.Friends, leagueGuid);
				return GameDb.Instance.GetRaceResultsFullInfo(leagueGuid, 1);
			});
			var ben = table.Single(r => r.Driver.FullNameFormatted == "Ben");
			var ann = table.Single(r => r.Driver.FullNameFormatted == "Ann");
			Assert.Equal("FR", ben.Driver.Nationality);
			Assert.Equal(120f, ben.RaceResult.TotalRaceTime);
			Assert.Equal(10, ben.RaceResult.PointsAwarded);
			Assert.Equal(8, ann.RaceResult.PointsAwarded);
		});
	}


	/// As the name entry pane does: the server must accept the name before the driver is saved.
	static Sync.UpdatePlayerDriverInfoResult RegisterPlayer(string name, string countryCode)
	{
		return TestGame.RunOnBackgroundThread(() =>
		{
			var driver = new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), countryCode, name);
			var result = Sync.UpdatePlayerDriverInfo(driver.DisplayName, driver.Nationality);
			if (result == Sync.UpdatePlayerDriverInfoResult.OK)
			{
				GameDb.Instance.SavePcDriver(driver);
				GameDb.Instance.SetIsPlayerDriverMultiplayerEnabled(true);
			}
			return result;
		});
	}

	/// As the league creator does: a league of the first two tracks, three laps each.
	static string CreateLeague(string name)
	{
		var trackCodes = Tracks.AllTracks.Take(2).Select(t => t.TrackCode).ToArray();
		return TestGame.RunOnBackgroundThread(() => FriendsMultiplayer.CreateNewLeague(name, 3, trackCodes));
	}

	/// A race of the league started and finished as the race scenes do: marked in progress, the
	/// player's replay saved, the result stored for syncing, then finalised. Returns the replay GUID.
	static string FinishRace(string internalStorage, string leagueGuid, int raceSequenceNumber, float totalTime, byte[] replayBytes)
	{
		string replayGuid = Guid.NewGuid().ToString("D");
		TestGame.RunOnBackgroundThread(() =>
		{
			var race = GameDb.Instance.GetRaceByLeagueAndSequenceNumber(leagueGuid, raceSequenceNumber);
			GameDb.Instance.MarkRaceAsInProgress(race.RaceId, true);
			var replayPath = ReplayStore.GetReplayFilePath(internalStorage, replayGuid);
			Directory.CreateDirectory(Path.GetDirectoryName(replayPath));
			File.WriteAllBytes(replayPath, replayBytes);
			GameDb.Instance.InsertRaceResult(LeagueType.Friends,
				new RaceResult(race.RaceId, raceSequenceNumber, GameDb.Instance.GetOrCreatePlayerDriverGuid(), GameDb.Instance.LoadPlayerCurrentCarCode(), 41.5f, totalTime, false, null, 3, replayGuid, null, 1.0f),
				true, GameDb.ConflictHandling.Update);
			GameDb.Instance.FinaliseAllInProgressRaces();
			return 0;
		});
		return replayGuid;
	}
}
