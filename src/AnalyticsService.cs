/*
 * Turns game moments such as tutorial laps, races, unlocks, screen visits, invites, video ads,
 * purchases and league results into string-keyed property dictionaries and hands each one to
 * RecordEvent. RecordEvent stamps the client version and passes the event to
 * AnalyticsSubmitter.Submit, using the enum member's name as the type. Each public recorder wraps
 * its work in try/catch, so an exception from building the data or submitting it is only logged
 * and never reaches the caller. Screen-entry recorders also pass a throttle key. RecordEvent then
 * checks the shared static throttledEventRecords list and drops the event if the same type and key
 * was recorded within the retention window.
 */
using System;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;

public static class AnalyticsService
{
    /// <summary>
    /// RecordEvent sends each member's ToString() as the event type string, so renaming a member
    /// changes what the backend receives.
    /// </summary>
    private enum AnalyticsEvent
    {
        StartedTutorial,
        FinishedTutorial,
        TutorialLapCompleted,
        FirstRunControlModeChoice,
        StartedRace,
        FinishedRace,
        ForfeitedRace,
        UnlockedItem,
        EnteredUI,
        EndOfSinglePlayerSeason,
        RespondedToInvite,
        UsedFriendsLeagueCreator,
        UsedFriendsLeagueInviteDrivers,
        VideoAdAction,
        RequestUserFeedback,
        InAppPurchaseStarted,
        InAppPurchaseFinished,
        StartedGlobalMultiplayerLeague,
        FinishedGlobalMultiplayerLeague,
        SharedGlobalMultiplayerLeaderboard,
        ShownCarSpecialOffer,
        /// <summary>
        /// Sent by RecordUpdatedAquisitionData with no properties of its own, so the event carries
        /// only the "client" value that RecordEvent adds.
        /// </summary>
        NoOpJustSendingSharedInfo,
    }

    /// <summary>
    /// One remembered throttled event. A later event counts as equivalent when both EventType and
    /// ThrottledEventData (ordinal string equality) match, and the record blocks it until
    /// ExpiryTimestamp has passed.
    /// </summary>
    private struct ThrottledEventRecord
    {
        public System.DateTime ExpiryTimestamp;
        public AnalyticsEvent EventType;
        public string ThrottledEventData;
    }

    /// <summary>
    /// Scanned linearly and pruned lazily inside AddThrottledEventIfNoRecentEquivalent, which is
    /// the only code that reads or changes it.
    /// </summary>
    private static List<ThrottledEventRecord> throttledEventRecords = new List<ThrottledEventRecord>();
    /// <summary>
    /// 60 * 60 = 3600 seconds. A "GameMode" entry recorded at 10:00:00 expires at 11:00:00, so a
    /// repeat at 10:59 is dropped and a repeat at 11:00:01 is sent.
    /// </summary>
    private static int ThrottledEventRetentionDurationSeconds = 60 * 60; // In dev builds, the database forgets all events after 24 hours, so 1 hour probably suffices as a sliding window.

    public static void RecordEnteredGameModePane(string driverGuidOrNull)
    {
        try {
            // The throttle key is only "GameMode", not the driver, so any driver entering this
            // pane again within the hour produces no event.
            RecordEvent(AnalyticsEvent.EnteredUI, new Dictionary<string, object> {
                { "ui", "GameMode" },
                { "driver", driverGuidOrNull },

                // Used historically for A/B testing of the multiplayer button in the single/multiplayer game mode tabs.
                { "numInvites", null },
            }, throttleRecordingByProperties: "GameMode");
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordEnteredGlobalMultiplayerLeaderboard(string driverGuid)
    {
        try {
            // Throttled by the fixed key "GMLeaderboard", so only the first visit per retention
            // window is sent, whichever driver it is.
            RecordEvent(AnalyticsEvent.EnteredUI, new Dictionary<string, object> {
                { "ui", "GMLeaderboard" },
                { "driver", driverGuid },
            }, throttleRecordingByProperties: "GMLeaderboard");
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordStartedTutorial(bool isFirstAttempt)
    {
        try {
            RecordEvent(AnalyticsEvent.StartedTutorial, new Dictionary<string, object> {
                { "firstAttempt", isFirstAttempt },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordTutorialLapCompleted(int lapNumberOneBased, float lapTime, LapProgressWatcher lpw, int numSteeringGuidances)
    {
        try {
            // FindObjectOfType returns null when the scene has no OptimisationManager; the later
            // calls on it then throw, and the catch below drops the whole event.
            var optimiser = GameObject.FindObjectOfType<OptimisationManager>();
            RecordEvent(AnalyticsEvent.TutorialLapCompleted, new Dictionary<string, object> {
                { "lapNumber", lapNumberOneBased },
                { "lapTime", lapTime },
                { "guidances", numSteeringGuidances },
                { "respawns", lpw.NumRespawns },
                { "droppedFrames", optimiser.GetTotalFramesDroppedInScene() },
                { "optimiserState", optimiser.FormatCurrentStateAsJson() },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordFinishedTutorial(
        LapProgressWatcher lpw,
        int numSteeringGuidances)
    {
        try {
            // A race that did not complete has a null duration, which becomes 0 here, so its
            // avgLap is reported as 0.
            var totalRaceDuration = lpw.TotalRaceDurationIfCompleted ?? 0;
            var lapTimes = lpw.AllLapTimes;
            // Laps not run are reported as 0; for lap times [40.2, 38.9] the values are lap1 =
            // 40.2, lap2 = 38.9 and lap3 = 0.
            var lapTime1 = (lapTimes.Count > 0) ? lapTimes[0] : 0;
            var lapTime2 = (lapTimes.Count > 1) ? lapTimes[1] : 0;
            var lapTime3 = (lapTimes.Count > 2) ? lapTimes[2] : 0;
            var optimiser = GameObject.FindObjectOfType<OptimisationManager>();
            // avgLap is the total divided by the lap count, floored at 1, so a 120-second total
            // over 3 laps gives 40.
            RecordEvent(AnalyticsEvent.FinishedTutorial, new Dictionary<string, object> {
                { "bestLap", lpw.bestLapDuration },
                { "avgLap", totalRaceDuration / Mathf.Max(1, lapTimes.Count) }, // 0 should never happen but let's be safe
                { "lap1", lapTime1 },
                { "lap2", lapTime2 },
                { "lap3", lapTime3 },
                { "guidances", numSteeringGuidances },
                { "respawns", lpw.NumRespawns },
                { "droppedFrames", optimiser.GetTotalFramesDroppedInScene() },
                { "optimiserState", optimiser.FormatCurrentStateAsJson() },
                { "controlMode", ControlMode.CurrentChoice.ToString() },
            });
        }
        catch(Exception ex) {
            // Any failure here, such as a null LapProgressWatcher or a missing optimiser, is
            // logged and the tutorial event is not sent.
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordFirstRunControlModeChoice(ControlModeChoice choice)
    {
        try {
            RecordEvent(AnalyticsEvent.FirstRunControlModeChoice, new Dictionary<string, object> {
                { "controlMode", choice.ToString() },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordStartedRace(LevelLoader.RaceStartInfo info)
    {
        try {
            // The player is taken to be the first PcDriver entry; if there is none, First throws
            // InvalidOperationException and the catch drops the event.
            var playerSpec = info.Drivers.Where<LevelLoader.DriverWithStartGridPos>(x => x.Driver is PcDriver).First();
            // Repeats the same PcDriver filter to pick up that entry's car code for the "car" and
            // "paint" properties.
            var singlePlayerDriverCarCode = info.Drivers.Where<LevelLoader.DriverWithStartGridPos>(x => x.Driver is PcDriver).Select(x => x.CarCode).First();
            // A nullable result; an unrecognised paint style is sent as "Unknown" below.
            var paintStyle = singlePlayerDriverCarCode.PaintStyle.ToNameIfKnown();

            // npcDifficulty goes through decimal and is rounded to 4 places, so 0.123456 is sent
            // as 0.1235 rather than as a long float.
            RecordEvent(AnalyticsEvent.StartedRace, new Dictionary<string, object> {
                { "leagueGuid", info.RaceLeagueGuid.ToNullIfEmpty() },
                { "race", info.AnalyticsRaceGuid },
                { "driver", playerSpec.Driver.DriverGuid },
                { "leagueType", info.RaceLeagueType.ToString() },
                { "track", info.Track.TrackCode.ToString() },
                { "laps", info.NumLapsInRace },
                { "npcDifficulty", Math.Round((decimal)info.IncreasedDifficultyAdjustment, 4) },
                { "quickRaceDifficulty", info.QuickRaceDifficultyForAnalytics },
                { "car", singlePlayerDriverCarCode.Model.PrefabName.ToString() },
                { "paint", paintStyle.HasValue ? paintStyle.Value.ToString() : "Unknown" },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordFinishedRace(
        LevelLoader.RaceStartInfo info,
        float bestLapDuration, int numRespawns,
        RaceResultsDisplay.PlayerRaceResult raceResult,
        string replayGuidOrNull)
    {
        try {
            var optimiser = GameObject.FindObjectOfType<OptimisationManager>();
            var playerSpec = info.Drivers.Where<LevelLoader.DriverWithStartGridPos>(x => x.Driver is PcDriver).First();
            var singlePlayerDriverCarCode = info.Drivers.Where<LevelLoader.DriverWithStartGridPos>(x => x.Driver is PcDriver).Select(x => x.CarCode).First();
            // rank is converted to one-based, so RankZeroBased 0 is sent as 1. A 150-second time
            // over 3 laps gives an avgLap of 50. Winnings of 500 with a repair cost of 120 give
            // netCoins 380. A null track is sent as null.
            RecordEvent(AnalyticsEvent.FinishedRace, new Dictionary<string, object> {
                { "leagueGuid", info.RaceLeagueGuid.ToNullIfEmpty() },
                { "race", info.AnalyticsRaceGuid },
                { "driver", playerSpec.Driver.DriverGuid },
                { "track", info.Track != null ? info.Track.TrackCode.ToString() : null },
                { "car", singlePlayerDriverCarCode.Model.PrefabName.ToString() },
                { "rank", raceResult.RankZeroBased + 1 },
                { "bestLap", bestLapDuration },
                { "avgLap", raceResult.TimeSeconds / info.NumLapsInRace }, // If the player completed less than all of the laps, they must have won, so this will be the duration they achieved
                { "respawns", numRespawns },
                { "netCoins", raceResult.WinningsCoins.Value - raceResult.DamageRepairCostCoins.Value },
                { "droppedFrames", optimiser.GetTotalFramesDroppedInScene() },
                { "optimiserState", optimiser.FormatCurrentStateAsJson() },
                { "replayGuid", replayGuidOrNull },
                { "controlMode", ControlMode.CurrentChoice.ToString() },
            });
        }
        catch(Exception ex)
        {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordForfeitedRace(string leagueGuid, string driverGuid, CarCode carCode, LeagueType leagueType, TrackInfo track, int numLaps)
    {
        try {
            // An empty league GUID is sent as null, matching how the race events report the
            // absence of a league.
            RecordEvent(AnalyticsEvent.ForfeitedRace, new Dictionary<string, object> {
                { "leagueGuid", leagueGuid.ToNullIfEmpty() },
                { "driver", driverGuid },
                { "car", carCode.Model.PrefabName.ToString() },
                { "leagueType", leagueType.ToString() },
                { "track", track.TrackCode.ToString() },
                { "laps", numLaps },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordItemUnlock(string driverGuid, string itemSku, UnlockReasonForAnalytics reason, int coinsSpent)
    {
        try {
            RecordEvent(AnalyticsEvent.UnlockedItem, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "item", itemSku },
                { "reason", reason.ToString() },
                { "spent", coinsSpent },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordEndOfSinglePlayerSeason(string driverGuid, GameDb.CareerLeagueEndOfSeasonSummary endOfSeasonSummary)
    {
        try {
            RecordEvent(AnalyticsEvent.EndOfSinglePlayerSeason, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "seasonNumber", endOfSeasonSummary.SeasonNumber },
                { "leagueCode", endOfSeasonSummary.LeagueCode },
                { "playerCar", endOfSeasonSummary.PlayerCar.Model.PrefabName.ToString() },
                { "playerRank", endOfSeasonSummary.PlayerRankOneBased },
                { "playerPromoted", endOfSeasonSummary.PlayerWasPromoted },
                { "playerRestartedLeague", endOfSeasonSummary.PlayerRestartedLeague },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordEnteredMultiplayerHomeScreen(string driverGuid, IList<InviteReceived> invitesReceived)
    {
        try {
            // Throttled by "MultiplayerHome" alone, so the numInvites count is recorded only for
            // the first visit in each retention window.
            RecordEvent(AnalyticsEvent.EnteredUI, new Dictionary<string, object> {
                { "ui", "MultiplayerHome" },
                { "driver", driverGuid },
                { "numInvites", invitesReceived.Count },
            }, throttleRecordingByProperties: "MultiplayerHome");
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordInviteResponse(string driverGuid, bool didAccept)
    {
        try {
            RecordEvent(AnalyticsEvent.RespondedToInvite, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "didAccept", didAccept },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordExitedFriendsLeagueCreator(string driverGuid, bool reachedInviteControls, bool createdActiveLeague, IDictionary<Invite.InviteDestination, int> invitesSentOrNull)
    {
        try {
            // createdActiveLeague takes priority. (false, true) gives "abort-on-invites", (false,
            // false) gives "abort-on-league-setup", and any true createdActiveLeague gives
            // "success".
            var result = createdActiveLeague ? "success" : reachedInviteControls ? "abort-on-invites" : "abort-on-league-setup";
            var eventData = new Dictionary<string, object> {
                { "driver", driverGuid },
                { "result", result },
            };
            // Adds the six invsX counts, using 0 for any destination when the dictionary is null
            // or lacks that key.
            AddInvitesToEventData(eventData, invitesSentOrNull);
            RecordEvent(AnalyticsEvent.UsedFriendsLeagueCreator, eventData);
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordExitedFriendsLeagueInviteAdditionalPlayers(string driverGuid, string leagueGuid, IDictionary<Invite.InviteDestination, int> invitesSentOrNull)
    {
        try {
            var eventData = new Dictionary<string, object> {
                { "driver", driverGuid },
                { "leagueGuid", leagueGuid },
            };
            AddInvitesToEventData(eventData, invitesSentOrNull);
            RecordEvent(AnalyticsEvent.UsedFriendsLeagueInviteDrivers, eventData);
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordVideoAdAction(string driverGuid, string context, string action, AdService.AdServiceVideoResult adServiceResultOrNull, VideoAdOffer offerOrNull)
    {
        try {
            // The null checks turn a missing offer or ad result into null property values instead
            // of a NullReferenceException that would drop the event.
            RecordEvent(AnalyticsEvent.VideoAdAction, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "offerGuid", offerOrNull != null ? offerOrNull.OfferGuid : null },
                { "context", context },
                { "action", action },
                { "adWasAvailable", adServiceResultOrNull == null ? default(bool?) : adServiceResultOrNull.AdWasAvailable },
                { "completedVideo", adServiceResultOrNull == null ? default(bool?) : adServiceResultOrNull.UserCompletedVideo },
                { "rewardCoins", offerOrNull != null ? offerOrNull.RewardCoins.Value : default(int?) },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordRequestUserFeedbackAction(string driverGuid, string correlationGuid, string question, bool? userResponseIfApplicable)
    {
        try {
            RecordEvent(AnalyticsEvent.RequestUserFeedback, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "correlationGuid", correlationGuid },
                { "question", question },
                { "response", userResponseIfApplicable },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordEnteredBuyCoinsOverlay(string driverGuidOrNull, string sourceId, bool isConnectedToIAPService)
    {
        try {
            // Throttled only by "BuyCoinsOverlay", so sourceId and isConnectedToIAPService from
            // later openings within the hour are not recorded.
            RecordEvent(AnalyticsEvent.EnteredUI, new Dictionary<string, object> {
                { "ui", "BuyCoinsOverlay" },
                { "driver", driverGuidOrNull },
                { "sourceId", sourceId },
                { "isConnectedToIAPService", isConnectedToIAPService },
            }, throttleRecordingByProperties: "BuyCoinsOverlay");
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordInAppPurchaseStart(string driverGuid, string productId, float localPrice, string currencyCode, string sourceId, int currentCoinBalance, string currentCarModel)
    {
        try {
            // currencyCode is cut to at most 10 characters; a null code is passed through
            // unchanged.
            RecordEvent(AnalyticsEvent.InAppPurchaseStarted, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "productId", productId },
                { "localPrice", localPrice },
                { "currencyCode", currencyCode.LimitStringLength(10) },
                { "sourceId", sourceId },
                { "currentCoinBalance", currentCoinBalance },
                { "currentCarModel", currentCarModel },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordInAppPurchaseEnd(string driverGuid, string productId, string transactionId, string receiptGuid, bool didSucceed, bool isRestore, string failureReasonCode)
    {
        try {
            // transactionId and failureReasonCode are cut to 50 characters, which is why the key
            // is named "transactionIdPrefix".
            RecordEvent(AnalyticsEvent.InAppPurchaseFinished, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "productId", productId },
                { "transactionIdPrefix", transactionId.LimitStringLength(50) },
                { "receiptGuid", receiptGuid },
                { "didSucceed", didSucceed },
                { "isRestore", isRestore },
                { "failureReason", failureReasonCode.LimitStringLength(50) },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordUpdatedAquisitionData()
    {
        try {
            // The empty dictionary still gets "client" in RecordEvent, and the submitter adds its
            // shared device and referrer block to every batch.
            RecordEvent(AnalyticsEvent.NoOpJustSendingSharedInfo, new Dictionary<string, object>());
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordStartedGlobalMultiplayerLeague(string analyticsDataFromBackend)
    {
        try {
            RecordEvent(AnalyticsEvent.StartedGlobalMultiplayerLeague, new Dictionary<string, object> {
                { "dataFromBackend", analyticsDataFromBackend },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordFinishedGlobalMultiplayerLeague(string driverGuid, string leagueGuid, CarModel playerCar, int playerRank, bool playerWasPromoted, bool playerRestartedLevel)
    {
        try {
            RecordEvent(AnalyticsEvent.FinishedGlobalMultiplayerLeague, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "leagueGuid", leagueGuid },
                { "playerCar", playerCar.PrefabName.ToString() },
                { "playerRank", playerRank },
                { "playerPromoted", playerWasPromoted },
                { "playerRestartedLevel", playerRestartedLevel },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordSharedGlobalMultiplayerLeaderboard(string driverGuid, GlobalMultiplayer.GlobalMultiplayerLeaderboard leaderboard, string shareType, bool didSucceed)
    {
        try {
            // FirstOrDefault returns null when the player has no line on this leaderboard, and
            // driverRank is then sent as null.
            var playerLine = leaderboard.lines.FirstOrDefault(l => l.isPlayer);
            RecordEvent(AnalyticsEvent.SharedGlobalMultiplayerLeaderboard, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "leaderboardType", leaderboard.type },
                { "leaderboardName", leaderboard.name.LimitStringLength(30) },
                { "driverRank", playerLine != null ? playerLine.rank : default(int?) },
                { "shareType", shareType },
                { "didSucceed", didSucceed },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    public static void RecordShownCarSpecialOffer(string driverGuid, CarModel offeredCarModel, int dealPrice, int discountPercentage, int playerCoinBalanceOnArrival, int numCoinsBought, bool didAcceptOffer, int currentGlobalMultiplayerLevel, int numRacesSincePreviousCarPurchase, float timeSpentOnOfferOverlay)
    {
        try {
            RecordEvent(AnalyticsEvent.ShownCarSpecialOffer, new Dictionary<string, object> {
                { "driver", driverGuid },
                { "offeredCar", offeredCarModel.PrefabName.ToString() },
                { "dealPrice", dealPrice },
                { "discountPercent", discountPercentage },
                { "origCoinBalance", playerCoinBalanceOnArrival },
                { "numCoinsBought", numCoinsBought },
                { "didBuyCar", didAcceptOffer },
                { "timeSpent", timeSpentOnOfferOverlay },
                { "gmLevel", currentGlobalMultiplayerLevel }, // Formerly, external stats need the "league type" argument, but in the case of GM these are all implicitly "Pro" so we can consistently pass the "gmLevel" to here.
                { "numRacesSincePurchase", numRacesSincePreviousCarPurchase },
            });
        }
        catch(Exception ex) {
            HandleAnalyticsException(ex);
        }
    }

    /// <summary>
    /// Returns the string unchanged when it is null or already short enough; "ABCDEFGHIJKL" with
    /// maxLength 10 becomes "ABCDEFGHIJ".
    /// </summary>
    private static string LimitStringLength(this string str, int maxLength)
    {
        return str != null && str.Length > maxLength ? str.Substring(0, maxLength) : str;
    }

    /// <summary>
    /// Uses Add, which throws on a duplicate key, so callers must not already have put any of these
    /// six invite keys in eventData.
    /// </summary>
    private static void AddInvitesToEventData(IDictionary<string, object> eventData, IDictionary<Invite.InviteDestination, int> invitesSentOrNull)
    {
        eventData.Add("invsEmail", GetNumInvites(invitesSentOrNull, Invite.InviteDestination.Email));
        eventData.Add("invsFB", GetNumInvites(invitesSentOrNull, Invite.InviteDestination.FacebookFeed));
        eventData.Add("invsNative", GetNumInvites(invitesSentOrNull, Invite.InviteDestination.NativeShare));
        eventData.Add("invsPrevComp", GetNumInvites(invitesSentOrNull, Invite.InviteDestination.PreviousCompetitors));
        eventData.Add("invsSMS", GetNumInvites(invitesSentOrNull, Invite.InviteDestination.SMS));
        eventData.Add("invsTwitter", GetNumInvites(invitesSentOrNull, Invite.InviteDestination.Twitter));
    }

    /// <summary>
    /// Returns 0 for a null dictionary or an absent destination instead of letting the indexer
    /// throw KeyNotFoundException.
    /// </summary>
    private static int GetNumInvites(IDictionary<Invite.InviteDestination, int> invitesSentOrNull, Invite.InviteDestination destination)
    {
        if (invitesSentOrNull == null || !invitesSentOrNull.ContainsKey(destination))
        {
            return 0;
        }
        return invitesSentOrNull[destination];
    }

    /// <summary>
    /// Only the exact empty string becomes null; null and whitespace-only strings are returned as
    /// they are.
    /// </summary>
    private static string ToNullIfEmpty(this string str)
    {
        return (str == string.Empty) ? null : str;
    }

    /// <summary>
    /// Unthrottled events pass a null key, which short-circuits the condition below, so they never
    /// touch or prune throttledEventRecords.
    /// </summary>
    private static void RecordEvent(AnalyticsEvent eventType, IDictionary<string, object> eventData, string throttleRecordingByProperties = null)
    {
        // Indexer assignment overwrites any caller-supplied "client" value instead of throwing. It
        // runs before the throttle check, so the key is added to the caller's dictionary even when
        // the event is then dropped.
        eventData["client"] = BuildInfo.Current.Version;

        if (throttleRecordingByProperties == null || AddThrottledEventIfNoRecentEquivalent(eventType, throttleRecordingByProperties)) {
            AnalyticsSubmitter.Submit(eventType.ToString(), eventData);
        }
    }

    /// <summary>
    /// Only logs. The exception is not rethrown, so a failed recording never interrupts the game
    /// code that called the recorder.
    /// </summary>
    private static void HandleAnalyticsException(Exception ex)
    {
        Debug.LogException(ex);
    }

    /// <summary>
    /// Returns true and stores a new record for this pair when no unexpired equivalent exists;
    /// otherwise it returns false and the caller skips submission.
    /// </summary>
    private static bool AddThrottledEventIfNoRecentEquivalent(AnalyticsEvent eventType, string throttledEventData)
    {
        var now = DateTime.Now;
        for(int i = 0; i < throttledEventRecords.Count; i++) {
            var record = throttledEventRecords[i];
            // Expired records are removed in place, and i is stepped back so the element that
            // shifts into slot i is still checked. On an early return, records after the match
            // stay in the list until a later scan reaches them.
            if (record.ExpiryTimestamp < DateTime.Now) {
                throttledEventRecords.RemoveAt(i);
                i--;
                continue;
            }

            // Both type and key must match, so the same key under a different event type does not
            // throttle.
            if (record.EventType == eventType && record.ThrottledEventData == throttledEventData) {
                return false;
            }
        }

        // The expiry is measured from the time captured at entry, so this event blocks equivalents
        // for the full 3600 seconds.
        throttledEventRecords.Add(new ThrottledEventRecord {
            ExpiryTimestamp = now.AddSeconds(ThrottledEventRetentionDurationSeconds),
            EventType = eventType,
            ThrottledEventData = throttledEventData,
        });

        return true;
    }
}
