using System;
using System.Collections.Generic;
using LinqUtils;

/// <summary>
/// Server sync calls and the shapes they exchange. Every call blocks on the network, so call it on
/// a background thread; a failed request throws (WebException) and leaves the local DB unchanged.
/// </summary>
public static class Sync
{
	private const string UpdatePlayerDriverInfoUrl = "/account/driver";
	private const string UnlockedItemsUrl = "/account/unlockedItems";
	private const string RaceResultsUrl = "/sync/raceResults";
	private const string LeagueStandingsUrlFormat = "/multiplayer/standings/{0}";
	private const string MultipleLeagueStandingsUrl = "/multiplayer/standings";
	private const string InvitesUrl = "/multiplayer/invites/fetch";
	private const string ReplayDownloadUrlsUrl = "/replays/downloadUrls";

	public enum UpdatePlayerDriverInfoResult
	{
		OK,
		NameAlreadyTaken,
	}

	public class LastActivityInfo
	{
		public int number;
		public long ticks;
		public int chatMsgSeqNum;
	}

	public class LeagueStandingsDriverInfo
	{
		public string displayName;
		public string countryCode;
		public long joinedLeagueDateTicks;
	}

	public class LeagueStandingsRaceResult
	{
		public string raceCarCode;
		public float bestLapTimeSeconds;
		public float totalRaceTimeSeconds;
		public bool didForfeit;
		public int? startGridPos;
		public string replayGuid;
		public int? retryCount;
	}

	/// <summary>
	/// results and points are keyed by the race sequence number as a string.
	/// </summary>
	public class LeagueStandingsDriver
	{
		public LeagueStandingsDriverInfo driverInfo;
		public Dictionary<string, LeagueStandingsRaceResult> results;
		public Dictionary<string, int> points;
	}

	public class LeagueStandingsSyncResponse
	{
		public Dictionary<string, LeagueStandingsDriver> drivers;
		public LastActivityInfo lastActivity;
	}

	public class MultipleLeagueStandingsSyncResponse
	{
		public Dictionary<string, LeagueStandingsSyncResponse> driversByLeague;
	}

	public class InviteLeagueInfo
	{
		public string leagueName;
		public string[] trackCodes;
	}

	public class InviteInviterInfo
	{
		public string displayName;
		public string countryCode;
	}

	public class InviteInfo
	{
		public InviteLeagueInfo leagueInfo;
		public InviteInviterInfo inviterOrNull;
	}

	/// <summary>
	/// recipientSequenceNumber is set for an invite addressed to this driver, and null for one
	/// fetched by its short code.
	/// </summary>
	public class InviteFullDetails
	{
		public string inviteGuid;
		public string inviteShortCode;
		public string leagueGuid;
		public int? recipientSequenceNumber;
		public InviteInfo info;
	}

	public class ReplayDownloadUrl
	{
		public string replayGuid;
		public string downloadUrl;
	}

	public class GlobalMultiplayerPointsAward
	{
		public string driverGuid;
		public int points;
	}

	public class UnlockedItemFromServer
	{
		public string itemSku;
		public int sequenceNumber;
	}

	public static UpdatePlayerDriverInfoResult UpdatePlayerDriverInfo(string displayName, string countryCode)
	{
		UpdatePlayerDriverInfoResponse response = ApiRequest.MakeApiRequest<UpdatePlayerDriverInfoRequest, UpdatePlayerDriverInfoResponse>(ApiRequestMethod.POST, UpdatePlayerDriverInfoUrl, new UpdatePlayerDriverInfoRequest
		{
			displayName = displayName,
			countryCode = countryCode,
		});
		return response.nameAlreadyTaken ? UpdatePlayerDriverInfoResult.NameAlreadyTaken : UpdatePlayerDriverInfoResult.OK;
	}

	/// <summary>
	/// Uploads the player's unsynced results of this league type, each with its replay file when
	/// one is stored, then marks them synced. Global results also carry the race's other results,
	/// and the points the server awards for them are stored.
	/// </summary>
	public static void OutboundSyncRaceResults(string persistentDataPath, LeagueType leagueType)
	{
		RaceResultForSyncing[] resultsToSync = GameDb.Instance.GetRaceResultsNeedingSync(leagueType).ToArray();
		if (resultsToSync.Length == 0)
		{
			return;
		}

		OutboundRaceResultsResponse response = ApiRequest.MakeApiRequest<OutboundRaceResultsRequest, OutboundRaceResultsResponse>(ApiRequestMethod.POST, RaceResultsUrl, new OutboundRaceResultsRequest
		{
			leagueType = RaceWithLeagueType.FormatLeagueTypeForDb(leagueType),
			results = resultsToSync.Select(r => ToOutboundRaceResult(persistentDataPath, leagueType, r)).ToArray(),
		});

		if (response.awards != null)
		{
			foreach (var award in response.awards)
			{
				var result = resultsToSync.FirstOrDefault(r => r.LeagueGuid == award.leagueGuid && r.RaceSequenceNumber == award.raceSequenceNumber);
				if (result != null)
				{
					GameDb.Instance.AwardGlobalMultiplayerPointsAndPossiblePromotion(result.RaceId, award.points);
				}
			}
		}

		GameDb.Instance.MarkRaceResultsAsSynced(resultsToSync);
	}

	public static void InboundFriendsLeagueStandings(LeagueType leagueType, string leagueGuid)
	{
		LastActivityInfo lastActivity = GameDb.Instance.GetFriendsLeagueLastActivityInfo(leagueGuid);
		LeagueStandingsSyncResponse response = ApiRequest.MakeApiRequest<LeagueStandingsRequest, LeagueStandingsSyncResponse>(ApiRequestMethod.POST, String.Format(LeagueStandingsUrlFormat, leagueGuid), new LeagueStandingsRequest
		{
			leagueGuid = leagueGuid,
			sinceActivityNumber = lastActivity != null ? lastActivity.number : 0,
		});
		GameDb.Instance.SyncFriendsDriverStandingsIntoLocalDb(leagueType, leagueGuid, response);
	}

	public static void InboundMultipleFriendsLeagueStandings(LeagueType leagueType, string[] leagueGuids)
	{
		Dictionary<string, LastActivityInfo> lastActivities = GameDb.Instance.GetFriendsLeaguesLastActivityInfos(leagueGuids);
		MultipleLeagueStandingsSyncResponse response = ApiRequest.MakeApiRequest<MultipleLeagueStandingsRequest, MultipleLeagueStandingsSyncResponse>(ApiRequestMethod.POST, MultipleLeagueStandingsUrl, new MultipleLeagueStandingsRequest
		{
			leagues = leagueGuids.Select(guid => new LeagueStandingsRequest
			{
				leagueGuid = guid,
				sinceActivityNumber = lastActivities.ContainsKey(guid) ? lastActivities[guid].number : 0,
			}).ToArray(),
		});
		GameDb.Instance.SyncFriendsDriverStandingsIntoLocalDb(leagueType, response);
	}

	/// <summary>
	/// Fetches the invites addressed to this driver since maxReceivedSequence, and those behind the
	/// short codes received by link; returns the seconds to wait before polling again.
	/// </summary>
	public static float InboundInvites(int maxReceivedSequence, string[] unresolvedShortCodes, out int receivedCount)
	{
		InboundInvitesResponse response = ApiRequest.MakeApiRequest<InboundInvitesRequest, InboundInvitesResponse>(ApiRequestMethod.POST, InvitesUrl, new InboundInvitesRequest
		{
			sinceSequenceNumber = maxReceivedSequence,
			shortCodes = unresolvedShortCodes,
		});
		GameDb.Instance.SyncInvitesIntoLocalDb(response.invites);
		receivedCount = response.invites == null ? 0 : response.invites.Length;
		return response.secondsUntilNextPoll;
	}

	public static IList<ReplayDownloadUrl> GetReplayDownloadUrls(string[] replayGuids)
	{
		ReplayDownloadUrlsResponse response = ApiRequest.MakeApiRequest<ReplayDownloadUrlsRequest, ReplayDownloadUrlsResponse>(ApiRequestMethod.POST, ReplayDownloadUrlsUrl, new ReplayDownloadUrlsRequest
		{
			replayGuids = replayGuids,
		});
		return response.urls;
	}

	/// <summary>
	/// Uploads the unlocks not yet synced to this game service user, and stores every unlock the
	/// server holds for the user past the highest sequence number stored locally.
	/// </summary>
	public static void UnlockedItems(string gameServiceUserId)
	{
		UnlockedItemsResponse response = ApiRequest.MakeApiRequest<UnlockedItemsRequest, UnlockedItemsResponse>(ApiRequestMethod.POST, UnlockedItemsUrl, new UnlockedItemsRequest
		{
			gameServiceUserId = gameServiceUserId,
			sinceSequenceNumber = GameDb.Instance.GetMaxUnlockSequenceNumber(gameServiceUserId),
			newItemSkus = GameDb.Instance.GetUnlocksNeedingSync().Select(x => x.ItemSku).ToArray(),
		});
		GameDb.Instance.SyncUnlocksIntoLocalDb(gameServiceUserId, response.items);
	}

	private static OutboundRaceResult ToOutboundRaceResult(string persistentDataPath, LeagueType leagueType, RaceResultForSyncing r)
	{
		byte[] replayBytes = string.IsNullOrEmpty(r.ReplayGuid) ? null : ReplayStore.LoadReplayBytes(persistentDataPath, r.ReplayGuid);
		return new OutboundRaceResult
		{
			leagueGuid = r.LeagueGuid,
			raceSequenceNumber = r.RaceSequenceNumber,
			trackCode = r.TrackCode,
			numLaps = r.NumLaps,
			gmLevel = r.GlobalMultiplayerLevel,
			raceCarCode = r.RaceCarCode.SerializeAsString(),
			bestLapTimeSeconds = r.BestLapTime,
			totalRaceTimeSeconds = r.TotalRaceTime,
			didForfeit = r.DidForfeit,
			startGridPos = r.StartGridPos,
			replayGuid = r.ReplayGuid,
			retryCount = r.RetryCount,
			timeScale = r.TimeScale,
			replayBase64 = replayBytes == null ? null : Convert.ToBase64String(replayBytes),
			opponents = leagueType != LeagueType.Global ? null : GameDb.Instance.GetRaceResultsFullInfo(r.LeagueGuid, r.RaceSequenceNumber)
				.Where(o => o.RaceResult != null && o.Driver.DriverGuid != r.DriverGuid)
				.Select(o => new OpponentRaceResult
				{
					driverGuid = o.Driver.DriverGuid,
					replayGuid = o.RaceResult.ReplayGuid,
					totalRaceTimeSeconds = o.RaceResult.TotalRaceTime,
					didForfeit = o.RaceResult.DidForfeit,
				})
				.ToArray(),
		};
	}

	private class UpdatePlayerDriverInfoRequest
	{
		public string displayName;
		public string countryCode;
	}

	private class UpdatePlayerDriverInfoResponse
	{
		public bool nameAlreadyTaken;
	}

	private class OutboundRaceResultsRequest
	{
		public string leagueType;
		public OutboundRaceResult[] results;
	}

	private class OutboundRaceResult
	{
		public string leagueGuid;
		public int raceSequenceNumber;
		public string trackCode;
		public int numLaps;
		public int? gmLevel;
		public string raceCarCode;
		public float bestLapTimeSeconds;
		public float totalRaceTimeSeconds;
		public bool didForfeit;
		public int? startGridPos;
		public string replayGuid;
		public int? retryCount;
		public float timeScale;
		public string replayBase64;
		public OpponentRaceResult[] opponents;
	}

	private class OpponentRaceResult
	{
		public string driverGuid;
		public string replayGuid;
		public float totalRaceTimeSeconds;
		public bool didForfeit;
	}

	private class OutboundRaceResultsResponse
	{
		public GlobalMultiplayerRaceAwards[] awards;
	}

	private class GlobalMultiplayerRaceAwards
	{
		public string leagueGuid;
		public int raceSequenceNumber;
		public GlobalMultiplayerPointsAward[] points;
	}

	private class LeagueStandingsRequest
	{
		public string leagueGuid;
		public int sinceActivityNumber;
	}

	private class MultipleLeagueStandingsRequest
	{
		public LeagueStandingsRequest[] leagues;
	}

	private class InboundInvitesRequest
	{
		public int sinceSequenceNumber;
		public string[] shortCodes;
	}

	private class InboundInvitesResponse
	{
		public InviteFullDetails[] invites;
		public float secondsUntilNextPoll;
	}

	private class ReplayDownloadUrlsRequest
	{
		public string[] replayGuids;
	}

	private class ReplayDownloadUrlsResponse
	{
		public ReplayDownloadUrl[] urls;
	}

	private class UnlockedItemsRequest
	{
		public string gameServiceUserId;
		public int sinceSequenceNumber;
		public string[] newItemSkus;
	}

	private class UnlockedItemsResponse
	{
		public UnlockedItemFromServer[] items;
	}
}
