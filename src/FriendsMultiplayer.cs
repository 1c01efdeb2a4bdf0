/*
 * Creates, joins and discards friends leagues through the game's API. Create and join each send a
 * request to the server. The league details the server returns are stored in the local GameDb, and
 * an exception is thrown when that local insert reports an error. Discarding goes the other way:
 * the league is removed locally first and then on the server.
 */
using System;
using LinqUtils;

public static class FriendsMultiplayer
{
    private const string LeaguesUrl = "/multiplayer/leagues";
    private const string LeaguesJoinUrlFormat = "/multiplayer/leagues/join/{0}";
    private const string LeaguesDiscardUrlFormat = "/multiplayer/leagues/discard/{0}";

    /// <exception cref="System.InvalidOperationException">User already has someone else's league joined.</exception>
    public static string CreateNewLeague(string leagueName, int lapsPerRace, TrackCode[] trackCodes)
    {
        // Track codes are sent as their enum names.
        CreateLeagueResponse response = ApiRequest.MakeApiRequest<CreateLeagueRequest, CreateLeagueResponse>(ApiRequestMethod.POST, LeaguesUrl, new CreateLeagueRequest
        {
            leagueName = leagueName,
            lapsPerRace = lapsPerRace,
            trackCodes = trackCodes.Select(x => x.ToString()).ToArray()
        });

        // A non-empty message means the server created the league but the local database did not
        // accept it. The league guid is then not returned.
        string joinError = GameDb.Instance.InsertFriendsLeagueAndGetErrorMessage(response);
        if (!String.IsNullOrEmpty(joinError))
        {
            throw new InvalidOperationException("Somehow could not join league I just created. Message: " + joinError);
        }

        return response.leagueGuid;
    }

    /// <summary>
    /// The local row is deleted before the server call. If that request throws, the league is
    /// already gone on this client.
    /// </summary>
    public static void AttemptDeleteDiscardedLeague(string leagueGuid)
    {
        // remove from client-side version of the DB
        GameDb.Instance.DeleteDiscardedFriendsLeague(leagueGuid);

        // ask the server to discard the league as well
        string url = String.Format(LeaguesDiscardUrlFormat, leagueGuid);
        ApiRequest.MakeApiRequestVoid(ApiRequestMethod.POST, url);
    }

    /// <exception cref="System.InvalidOperationException">Rejected by server, e.g. because already in too many leagues</exception>
    public static void JoinExistingLeague(string leagueGuid)
    {
        string url = String.Format(LeaguesJoinUrlFormat, leagueGuid);
        // The guid goes both in the URL and in the body. The response has the same shape as a
        // create response, so both paths share the same local insert.
        CreateLeagueResponse response = ApiRequest.MakeApiRequest<JoinLeagueRequest, CreateLeagueResponse>(ApiRequestMethod.POST, url, new JoinLeagueRequest
        {
            leagueGuid = leagueGuid
        });

        string joinError = GameDb.Instance.InsertFriendsLeagueAndGetErrorMessage(response);
        if (!String.IsNullOrEmpty(joinError))
        {
            throw new InvalidOperationException("Failed to join existing league. Message: " + joinError);
        }
    }

    private class CreateLeagueRequest
    {
        public string leagueName;
        public int lapsPerRace;
        public string[] trackCodes;
    }

    /// <summary>
    /// Server reply for both create and join. It holds the league's settings, creator and race
    /// list, which is what GameDb stores.
    /// </summary>
    public class CreateLeagueResponse
    {
        public string leagueGuid;
        public string leagueName;
        public int lapsPerRace;
        public long playerJoinedDateTicks;
        public string createdByDriverGuid;
        public ExistingLeagueCreatorInfo createdByDriverInfo;
        public FriendsRaceInfo[] races;
    }

    public class ExistingLeagueCreatorInfo
    {
        public string displayName;
        public string countryCode;
    }

    public class FriendsRaceInfo
    {
        public int raceSequenceNumber;
        public string trackCode;
        public int numLaps;
    }

    public class JoinLeagueRequest
    {
        public string leagueGuid;
    }
}
