/*
 * Shows a race-starting pane and passes a prepared RaceStartInfo to LevelLoader once at least 0.7
 * seconds of unscaled time have passed. One StartRace overload takes a ready RaceStartInfo. The
 * other builds it on a background task, which marks the race in progress, builds the driver grid
 * for the league type and computes a difficulty adjustment. Update polls each frame and launches
 * only once nextRaceStartInfo is set, so the race starts when the slower of the minimum delay and
 * the background work finishes.
 */
using System;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;

public class Pane_RaceStarting : MenuPaneBase
{
    private const float MinTimeBeforeExitingToRace = 0.7f;
    public AppLicenseDialog AppLicenseDialog;

    /// <summary>
    /// Updated only when the license check passes.
    /// </summary>
    private float startRaceCalledAtUnscaledTime;
    /// <summary>
    /// Null means no race is pending. Update consumes this value and clears it.
    /// </summary>
    private LevelLoader.RaceStartInfo nextRaceStartInfo;

    public void StartRace(LevelLoader.RaceStartInfo raceStartInfo)
    {
        nextRaceStartInfo = raceStartInfo;
        ShowSelfAndPrepareToLoadRaceScene();
    }

    public void StartRace(RaceWithLeagueType raceInfo, CareerLeagueInfo raceCareerLeagueInfoOrNull, GlobalMultiplayerLeagueSummary raceGlobalMultiplayerSummaryOrNull)
    {
        if (raceInfo.Track == null)
        {
            throw new InvalidOperationException("Trying to start race when TrackInfo is null. This probably means the TrackCode was not found.");
        }

        // Cleared so Update cannot launch a race from an earlier call while the background task
        // builds the new info.
        nextRaceStartInfo = null;
        ShowSelfAndPrepareToLoadRaceScene();
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                var drivers = GetDriversForRace(raceInfo);
                var isFriendsLeagueRace = raceInfo.LeagueType == LeagueType.Friends;
                // The race is marked in progress on the background task, before the start info
                // exists.
                GameDb.Instance.MarkRaceAsInProgress(raceInfo.RaceId, isFriendsLeagueRace);
                return new
                {
                    drivers,
                    increasedDifficultyAdjustment = GetIncreasedDifficultyAdjustmentForRace(raceInfo),
                    playerAllTimeRacesFinishedCount = GameDb.Instance.GetPlayerAllTimeRacesFinishedCount()
                };
            },
            data =>
            {
                if (raceInfo.LeagueType == LeagueType.Global)
                {
                    UnityPrefs.HasStartedAnyGlobalMultiplayerRace = true;
                }

                UnityPrefs.NumRacesStartedSinceLastBoughtCar++;

                nextRaceStartInfo = new LevelLoader.RaceStartInfo
                {
                    RaceId = raceInfo.RaceId,
                    RaceSequenceNumber = raceInfo.SequenceNumber,
                    RaceLeagueGuid = raceInfo.LeagueGuid,
                    RaceLeagueType = raceInfo.LeagueType,
                    NumLapsInRace = raceInfo.NumLapsInRace,
                    Track = raceInfo.Track,
                    Drivers = data.drivers,
                    IncreasedDifficultyAdjustment = data.increasedDifficultyAdjustment,
                    RaceCareerLeagueInfoOrNull = raceCareerLeagueInfoOrNull,
                    RaceGlobalMultiplayerLeagueSummaryOrNull = raceGlobalMultiplayerSummaryOrNull,
                    PlayerAllTimeFinishedRacesCount = data.playerAllTimeRacesFinishedCount
                };
            });
    }

    void Update()
    {
        var timeElapsedSinceStartRaceCalled = Time.unscaledTime - startRaceCalledAtUnscaledTime;

        // Example: if the background work finishes 0.3 s after StartRace, the launch waits until
        // 0.7 s. If it finishes at 1.2 s, the launch happens on the next frame.
        if (timeElapsedSinceStartRaceCalled >= MinTimeBeforeExitingToRace && nextRaceStartInfo != null)
        {
            var raceStartInfoToUse = nextRaceStartInfo;
            // Cleared before launching so each start info is used exactly once.
            nextRaceStartInfo = null;
            LevelLoader.StartRaceViaLoadingScreen(raceStartInfoToUse);
        }
    }

    private void ShowSelfAndPrepareToLoadRaceScene()
    {
        // These counters change before the license check, so they also change when the app then
        // quits.
        UnityPrefs.RaceCountUntilNextVideoAd--;
        SessionInfo.NumRacesStarted = SessionInfo.NumRacesStarted + 1;
        if (GameServiceUtil.IsAppLicenseValid())
        {
            startRaceCalledAtUnscaledTime = Time.unscaledTime;
            MenuManager.ShowPane(this);
        }
        else
        {
            AppLicenseDialog.ShowThenQuitApp();
        }
    }

    private static float GetIncreasedDifficultyAdjustmentForRace(RaceWithLeagueType raceInfo)
    {
        switch (raceInfo.LeagueType)
        {
            case LeagueType.Career:
                var leagueInfo = GameDb.Instance.GetCareerLeagueInfo(raceInfo.LeagueGuid);
                var deltaVersusTarget = leagueInfo.ComputePlayerCarUnlocksDeltaVersusTargetForThisLeague();

                // Map it from delta to boost/penalty
                var raw = -0.5f * deltaVersusTarget;

                // Example: a delta of 1 gives -0.5. A delta of -3 gives 1.5, which is clamped to
                // 1.
                return Mathf.Clamp(raw, -1f, 1f);

            case LeagueType.Friends:
            case LeagueType.Global:
            default:
                return 0;
        }
    }

    private static LevelLoader.DriverWithStartGridPos[] GetDriversForRace(RaceWithLeagueType raceInfo)
    {
        switch (raceInfo.LeagueType)
        {
            case LeagueType.Career:
                var drivers = GameDb.Instance.GetDriversByLeague(raceInfo.LeagueGuid);
                // Shuffling randomises the grid, because start positions follow array index.
                // Non-player drivers keep their own car code, and every other driver gets the
                // player's current car.
                CollectionUtils.ShuffleArray(drivers);
                var playerCurrentCarCode = GameDb.Instance.LoadPlayerCurrentCarCode();
                return drivers
                        .Select((driver, index) => new LevelLoader.DriverWithStartGridPos(
                            startGridPos: index,
                            driver: driver,
                            carCode: (driver is NpcDriver) ? ((NpcDriver)driver).CarCode : playerCurrentCarCode, preRecordedFinishTime: null))
                        .ToArray();

            case LeagueType.Friends:
                // Friends leagues cap the visible replay cars. Global leagues pass int.MaxValue,
                // and the check below ignores the cap for Global anyway.
                return GetDriversForMultiplayerRace(raceInfo, maxReplayCarsToInclude: Pane_MultiplayerFriendsLeagueTable.MaxGhostCarsInFriendsLeagueRace);

            case LeagueType.Global:
                return GetDriversForMultiplayerRace(raceInfo, maxReplayCarsToInclude: int.MaxValue);

            default:
                throw new InvalidOperationException("Don't know how to get drivers for race in league type " + raceInfo.LeagueType);
        }
    }

    private static LevelLoader.DriverWithStartGridPos[] GetDriversForMultiplayerRace(RaceWithLeagueType raceInfo, int maxReplayCarsToInclude)
    {
        var playerDriver = GameDb.Instance.LoadPlayerDriver(false);

        // Players from previous race
        var allSortedResultsForPreviousRace = GameDb.Instance.GetRaceResultsFullInfo(raceInfo.LeagueGuid, raceInfo.SequenceNumber)
                .Where(rr => rr.RaceResult != null && !rr.RaceResult.DidForfeit && !string.IsNullOrEmpty(rr.RaceResult.ReplayGuid) && rr.RaceResult.DriverGuid != playerDriver.DriverGuid)
                .OrderBy(rr => rr.RaceResult.TotalRaceTime)
                .ToList();

        // Holds the cars that still need a free grid slot. Only the player is added, and the loop
        // at the end takes entries from the front.
        var allCarsForRace = new[]
        {
            new { driver = playerDriver, carCode = GameDb.Instance.LoadPlayerCurrentCarCode() }
        }.ToList();

        // Now add top scoring drivers
        var driversAndPositions = new List<LevelLoader.DriverWithStartGridPos>();
        var alreadyUsedGridStarPositions = new List<int>();
        var numRaceResultsWithReplaysUsedSoFar = 0;
        foreach (var raceResult in allSortedResultsForPreviousRace)
        {
            // Results are sorted fastest first, so the cap keeps the fastest. Example: with a cap
            // of 3 and five results, the fastest three get visible cars, and the other two become
            // invisible competitors with a null grid position.
            bool includeVisibleGhostCarForThisEntry = numRaceResultsWithReplaysUsedSoFar < maxReplayCarsToInclude || raceInfo.LeagueType == LeagueType.Global;

            includeVisibleGhostCarForThisEntry &= !string.IsNullOrEmpty(raceResult.RaceResult.ReplayGuid);

            int? startGridPosToUse = null;
            if (includeVisibleGhostCarForThisEntry)
            {
                ++numRaceResultsWithReplaysUsedSoFar;

                // Try to use same start grid pos as last time if possible
                startGridPosToUse = raceResult.RaceResult.StartGridPos;
                // A null stored grid position stays null and reserves no slot.
                if (startGridPosToUse != null)
                {
                    // Start grid pos collision is possible, in which case pick the first free one
                    if (alreadyUsedGridStarPositions.Contains(startGridPosToUse.Value))
                    {
                        // Example: with positions {1, 2} already taken, a collision picks 3.
                        startGridPosToUse = PickFirstAvailableGridStartPos(alreadyUsedGridStarPositions);
                    }
                    alreadyUsedGridStarPositions.Add(startGridPosToUse.Value);
                }
            }

            ReplayDriver replayDriver;
            if (!includeVisibleGhostCarForThisEntry)
            {
                // Entries without a visible car still take part as competitors, with no grid
                // position.
                replayDriver = ReplayDriver.NewAsInvisibleCompetitor(raceResult.Driver);
            }
            else
            {
                // Global leagues get solid cars using the result's time scale. Friends leagues get
                // ghost cars.
                if (raceInfo.LeagueType == LeagueType.Global)
                {
                    // Use solid cars in global leagues
                    replayDriver = ReplayDriver.NewAsSolidCar(raceResult.Driver, raceResult.RaceResult.ReplayGuid, raceResult.RaceResult.TimeScale);
                }
                else
                {
                    replayDriver = ReplayDriver.NewAsGhostCar(raceResult.Driver, raceResult.RaceResult.ReplayGuid);
                }
            }

            // A recorded total race time of 0 or less is passed as a null finish time.
            driversAndPositions.Add(new LevelLoader.DriverWithStartGridPos(
                startGridPosToUse,
                replayDriver,
                raceResult.RaceResult.RaceCarCode,
                raceResult.RaceResult.TotalRaceTime > 0 ? raceResult.RaceResult.TotalRaceTime : (float?)null));
        }

        // Put the remaining cars (the player's own) into the first free grid positions
        int nextGridPos = 0;
        // The player goes to the lowest free slot, starting at 0. Example: with {0, 1, 3} taken,
        // the player gets 2.
        while (allCarsForRace.Count > 0)
        {
            if (!alreadyUsedGridStarPositions.Contains(nextGridPos))
            {
                var driver = allCarsForRace[0];
                allCarsForRace.RemoveAt(0);

                driversAndPositions.Add(new LevelLoader.DriverWithStartGridPos(nextGridPos, driver.driver, driver.carCode, preRecordedFinishTime: null));
            }
            ++nextGridPos;
        }

        return driversAndPositions.ToArray();
    }

    private static int PickFirstAvailableGridStartPos(List<int> takenPositions)
    {
        // The search starts at 1, so this helper never hands out slot 0.
        int pos = 1;
        // The taken list is finite, so some position is always free and the loop ends.
        while (true) // jic, there'll always be a gap
        {
            if (!takenPositions.Contains(pos))
            {
                return pos;
            }
            ++pos;
        }
    }
}
