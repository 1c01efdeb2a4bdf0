/*
 * Creates global multiplayer leagues from server data and serves related replay, leaderboard and
 * sharing requests. CreateNewGlobalMultiplayerLeague posts the player's level, preferred tracks
 * and unlocked cars, turns the returned track list into numbered races, then ranks the returned
 * drivers and picks one replay per track for as many drivers as the league allows before inserting
 * the league into GameDb. GetReplayDownloadUrlsForGlobalMultiplayerRace reads a stored race's
 * results and asks Sync only for opponent replays missing on disk. FetchLeaderboards and
 * ShareLeaderboard post to the server and return its response as they get it.
 */
using System;
using System.Collections.Generic;
using LinqUtils;

public static class GlobalMultiplayer
{
    /// <summary>
    /// League built on the client: every driver added to DriversExcludingPlayer gets exactly one
    /// recording in every entry of Races, and race SequenceNumber values start at 1.
    /// </summary>
    public class MultiplayerLeagueData
    {
        public string LeagueGuid;
        public int Level;
        public int NumLapsPerRace;
        /// <summary>
        /// Filled from the server's expectedTotalTracksUnlockedWhenPromoted.
        /// </summary>
        public int NumUnlockedTracksByPromotion;
        public int NumRacesWithCurrentCarBeforeOffer;
        public float MinRewardCoins;
        public float MaxRewardCoins;

        public ICollection<PcDriver> DriversExcludingPlayer;
        public ICollection<MultiplayerRace> Races;
    }

    public class MultiplayerRace
    {
        public int SequenceNumber;
        public string TrackCode;

        public ICollection<MultiplayerResultRecording> ResultRecordings;
    }

    /// <summary>
    /// One opponent's chosen replay for one race; CarCode is resolved from an index into the
    /// server's carCodes list.
    /// </summary>
    public class MultiplayerResultRecording
    {
        public string DriverGuid;
        public int StartGridPos;
        public CarCode CarCode;
        public string ReplayGuid;
        public float TimeScale;
    }

    public const int NumPromotionSlots = 2;

    /// <summary>
    /// Returns download URLs for opponent replays of the race that are not stored locally; a null
    /// race, or nothing missing, yields an empty list without calling Sync.
    /// </summary>
    public static IList<Sync.ReplayDownloadUrl> GetReplayDownloadUrlsForGlobalMultiplayerRace(
        string persistentDataPath,
        string playerDriverGuid,
        RaceWithLeagueType race)
    {
        if (race != null)
        {
            // Keeps only other drivers' results that exist, were not forfeited and carry a replay
            // guid.
            IEnumerable<string> possibleReplayGuidsToDownload = GameDb.Instance.GetRaceResultsFullInfo(race.LeagueGuid, race.SequenceNumber)
                .Where(r => r.Driver.DriverGuid != playerDriverGuid && r.RaceResult != null && !r.RaceResult.DidForfeit && !string.IsNullOrEmpty(r.RaceResult.ReplayGuid))
                .Select(r => r.RaceResult.ReplayGuid);

            // ToArray runs the deferred query once, so each guid is checked against local storage
            // a single time.
            string[] replayGuidsToDownload = possibleReplayGuidsToDownload.Where(replayGuid => !ReplayStore.HasReplayLocally(persistentDataPath, replayGuid)).ToArray();

            if (replayGuidsToDownload.Length > 0)
            {
                return Sync.GetReplayDownloadUrls(replayGuidsToDownload);
            }
        }

        return new List<Sync.ReplayDownloadUrl>();
    }

    private class CreateNewGlobalMultiplayerLeagueRequest
    {
        public int level;
        public string[] preferredTrackCodes;
        public string[] unlockedCarSkus;
    }
    private class CreateNewGlobalMultiplayerLeagueResponse
    {
        public string leagueGuid;
        public int level;
        public string[] trackCodes;
        public int numLapsPerRace;
        public int maxDriversInLeague;
        public string[] carCodes;
        /// <summary>
        /// Keyed by driver guid, then by track code, giving that driver's recorded results on that
        /// track.
        /// </summary>
        public Dictionary<string, Dictionary<string, RaceResultForDriverAndTrack[]>> races;
        /// <summary>
        /// Keyed by driver guid; the same keys are used to look up races for each driver.
        /// </summary>
        public Dictionary<string, GlobalMultiplayerDriverInfo> drivers;
        public int expectedTotalTracksUnlockedWhenPromoted;
        public int numRacesWithCurrentCarBeforeOffer;
        public CreateNewGlobalMultiplayerLeagueRewardRangeResponse rewardRange;
        public string analyticsData;
    }
    private class CreateNewGlobalMultiplayerLeagueRewardRangeResponse
    {
        public float min;
        public float max;
    }
    private class RaceResultForDriverAndTrack
    {
        public int gridPos;
        public string replay;
        /// <summary>
        /// Index into the response's carCodes array, not a car code itself.
        /// </summary>
        public int carCode;
        public float timeScale;
    }

    private class GlobalMultiplayerDriverInfo
    {
        public string displayName;
        public string countryCode;
        public long modifyDateTicks;
        public float approxDist;
        public GlobalMultiplayerDriverLocation loc;
    }
    private class GlobalMultiplayerDriverLocation
    {
        public string city;
        public string region;
        public string country;
        public string continent;
    }

    public static void CreateNewGlobalMultiplayerLeague(int levelNumber)
    {
        // Tracks come back in the player's preference order and are sent in that order as track
        // code strings.
        IList<TrackInfo> preferredTracks = GameDb.Instance.GetTrackSelectionPreferenceOrder(LeagueType.Global);

        CreateNewGlobalMultiplayerLeagueResponse leagueInfo = ApiRequest.MakeApiRequest<CreateNewGlobalMultiplayerLeagueRequest, CreateNewGlobalMultiplayerLeagueResponse>(
            ApiRequestMethod.POST,
            "/globalMultiplayer/createLeague",
            new CreateNewGlobalMultiplayerLeagueRequest()
            {
                level = levelNumber,
                preferredTrackCodes = preferredTracks.Select(t => t.TrackCode.ToString()).ToArray(),
                unlockedCarSkus = GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Car).Select(x => x.ItemSku).ToArray()
            });

        // The server's analyticsData string is handed on without being read.
        AnalyticsService.RecordStartedGlobalMultiplayerLeague(leagueInfo.analyticsData);

        // Races follow trackCodes order: codes [A, B, C] become races 1, 2, 3, each starting with
        // no recordings.
        MultiplayerLeagueData leagueData = new MultiplayerLeagueData()
        {
            LeagueGuid = leagueInfo.leagueGuid,
            Level = leagueInfo.level,
            NumLapsPerRace = leagueInfo.numLapsPerRace,
            NumUnlockedTracksByPromotion = leagueInfo.expectedTotalTracksUnlockedWhenPromoted,
            NumRacesWithCurrentCarBeforeOffer = leagueInfo.numRacesWithCurrentCarBeforeOffer,
            MinRewardCoins = leagueInfo.rewardRange.min,
            MaxRewardCoins = leagueInfo.rewardRange.max,
            DriversExcludingPlayer = new List<PcDriver>(),
            Races = leagueInfo.trackCodes
                .Select((trackCode, indexZeroBased) => new MultiplayerRace()
                    {
                        SequenceNumber = indexZeroBased + 1,
                        TrackCode = trackCode,
                        ResultRecordings = new List<MultiplayerResultRecording>()
                    })
                .ToList(),
        };

        // The server may return more drivers than fit in a league, so we select an appropriately sized set of drivers from the returned set here in the client.
        Dictionary<string, bool> recentlySeenReplayGuids = GameDb.Instance.GetRecentlySeenGlobalMultiplayerReplayGuids().ToDictionary(x => x, x => true);
        // Keeps one slot per carCodes entry so result indexes still line up; unsupported cars
        // become null and their replays are never chosen.
        CarCode?[] supportedCarCodesOrNull = leagueInfo.carCodes.Select(carCodeString => CarCode.IsSupportedOnThisClientVersion(carCodeString) ? CarCode.Deserialize(carCodeString) : (CarCode?)null).ToArray();
        // NumRacesWithNewReplayGuids counts the tracks where the driver has at least one replay
        // that is not recently seen and uses a supported car.
        var driversToImport = leagueInfo.drivers.Keys
            .Select(driverGuid => new { 
                DriverGuid = driverGuid, 
                ApproxDist = leagueInfo.drivers[driverGuid].approxDist, 
                NumRacesWithNewReplayGuids = leagueInfo.races[driverGuid].Values.Count(
                    raceResultsForTrack => raceResultsForTrack.Any(result => !recentlySeenReplayGuids.ContainsKey(result.replay) && supportedCarCodesOrNull[result.carCode] != null)),
                Races = leagueInfo.races[driverGuid],
            })
            .ToArray();
        // Drivers with more tracks of new replays come first, and ties go to the smaller
        // approxDist: (3 tracks, 50) ranks before (2 tracks, 5), which ranks before (2 tracks,
        // 10). Array.Sort is not stable, so fully equal drivers keep no set order.
        Array.Sort(driversToImport, (left, right) => {
            if (left.NumRacesWithNewReplayGuids > right.NumRacesWithNewReplayGuids) return -1;
            if (right.NumRacesWithNewReplayGuids > left.NumRacesWithNewReplayGuids) return 1;
            return left.ApproxDist < right.ApproxDist ? -1 : (right.ApproxDist < left.ApproxDist ? 1 : 0);
        });

        foreach (var driver in driversToImport)
        {
            // The player takes one seat: with maxDriversInLeague 8 the loop stops once 7 opponents
            // are added, and with 1 or less none are added.
            if (leagueData.DriversExcludingPlayer.Count() + 1 >= leagueInfo.maxDriversInLeague) break;

            // Recordings are staged here and committed only if every race gets one, so a driver is
            // added for all races or for none.
            var recordingsForDriver = new Dictionary<string, MultiplayerResultRecording>();
            bool didSelectAllRecordingsForDriver = true;

            foreach (MultiplayerRace race in leagueData.Races)
            {
                // A track the driver has no results for gives an empty array, which rejects the
                // driver below.
                RaceResultForDriverAndTrack[] replaysForTrack = driver.Races.ContainsKey(race.TrackCode) ? driver.Races[race.TrackCode] : new RaceResultForDriverAndTrack[0];
                // A replay is pickable if its car is supported and no driver already accepted for
                // this race uses the same replay guid.
                var replaysForTrackPickableAndAvailable = replaysForTrack
                    .Where(r => { return supportedCarCodesOrNull[r.carCode] != null && !race.ResultRecordings.Any(existingChoice => existingChoice.ReplayGuid == r.replay); })
                    .ToList();
                var replaysForTrackPickableAndAvailablePreferringNewToMe = replaysForTrackPickableAndAvailable.Where(r => !recentlySeenReplayGuids.ContainsKey(r.replay)).ToList();
                var replaysForTrackPickableAndAvailablePreferringRecentlySeenToMe = replaysForTrackPickableAndAvailable.Where(r => recentlySeenReplayGuids.ContainsKey(r.replay)).ToList();
                // Replays not recently seen are preferred; recently seen ones are used only when
                // no unseen one remains.
                var replaysForTrackPickableAndAvailableMaybePreferringNewToMe = (replaysForTrackPickableAndAvailablePreferringNewToMe.Any() ? replaysForTrackPickableAndAvailablePreferringNewToMe : replaysForTrackPickableAndAvailablePreferringRecentlySeenToMe);

                if (replaysForTrackPickableAndAvailableMaybePreferringNewToMe.Any())
                {
                    // One candidate is picked at random from the preferred set.
                    RaceResultForDriverAndTrack chosenReplaySource = replaysForTrackPickableAndAvailableMaybePreferringNewToMe.SelectRandomItem();
                    recordingsForDriver[race.TrackCode] = new MultiplayerResultRecording()
                    {
                        DriverGuid = driver.DriverGuid,
                        StartGridPos = chosenReplaySource.gridPos,
                        CarCode = supportedCarCodesOrNull[chosenReplaySource.carCode].Value,
                        ReplayGuid = chosenReplaySource.replay,
                        TimeScale = chosenReplaySource.timeScale,
                    };
                }
                else
                {
                    // One track without a usable replay ends the scan for this driver, and none of
                    // the staged recordings are kept.
                    didSelectAllRecordingsForDriver = false;
                    break;
                }
            }

            if (didSelectAllRecordingsForDriver && leagueInfo.drivers.ContainsKey(driver.DriverGuid))
            {
                var driverInfo = leagueInfo.drivers[driver.DriverGuid];
                // Location fields are copied from driverInfo.loc and the level is left null.
                leagueData.DriversExcludingPlayer.Add(new PcDriver(
                    driverGuid: driver.DriverGuid,
                    nationality: driverInfo.countryCode,
                    displayName: driverInfo.displayName,
                    globalMultiplayerLevel: null,
                    locCity: driverInfo.loc.city,
                    locRegion: driverInfo.loc.region,
                    locCountry: driverInfo.loc.country,
                    locContinent: driverInfo.loc.continent));

                foreach (var race in leagueData.Races)
                {
                    // Every race has a staged entry, because didSelectAllRecordingsForDriver
                    // stayed true.
                    race.ResultRecordings.Add(recordingsForDriver[race.TrackCode]);
                }
            }
        }

        // The finished league is stored locally; nothing is returned to the caller.
        GameDb.Instance.InsertGlobalMultiplayerLeague(leagueData);
    }

    private class GlobalMultiplayerRankingsResponse
    {
        public GlobalMultiplayerLeaderboard[] leaderboards;
    }

    public class GlobalMultiplayerLeaderboard
    {
        public string type;
        public string name;
        public GlobalMultiplayerLeaderboardLine[] lines;
    }

    public class GlobalMultiplayerLeaderboardLine
    {
        public int? rank;
        public string name;
        public string flag;
        public int pts;
        public string loc;
        public bool isPlayer;
        public bool addedBecauseImmediatelyAbovePlayer;
    }

    /// <summary>
    /// Posts without a request body and returns the server's leaderboards array unchanged.
    /// </summary>
    public static GlobalMultiplayerLeaderboard[] FetchLeaderboards()
    {
        GlobalMultiplayerRankingsResponse response = ApiRequest.MakeApiRequest<GlobalMultiplayerRankingsResponse>(
            ApiRequestMethod.POST,
            "/globalMultiplayer/getRankings");
        return response.leaderboards;
    }

    private class ShareLeaderboardRequest
    {
        public string imageFormat;
        public string leaderboardType;
    }

    public class ShareLeaderboardResponse
    {
        public string linkUrl;
        public string linkName;
        public string linkCaption;
        public string linkDescription;
        public string tweetText;
        public string imageUrl;
        public string imageBase64;
    }

    /// <summary>
    /// Member names are sent as text through ToString, so renaming a member changes the value sent
    /// to the server.
    /// </summary>
    public enum ShareLeaderboardImageFormat
    {
        base64,
        url
    }

    /// <summary>
    /// Uses a 10-second timeout and returns the server's share data unchanged.
    /// </summary>
    public static ShareLeaderboardResponse ShareLeaderboard(string leaderboardType, ShareLeaderboardImageFormat imageFormat)
    {
        return ApiRequest.MakeApiRequest<ShareLeaderboardRequest, ShareLeaderboardResponse>(
            ApiRequestMethod.POST,
            "/globalMultiplayer/shareLeaderboard",
            new ShareLeaderboardRequest()
            {
                leaderboardType = leaderboardType,
                imageFormat = imageFormat.ToString()
            },
            timeoutSeconds: 10);
    }
}
