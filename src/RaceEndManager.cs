/*
 * Saves race results when a race ends and then leaves the race scene. ExitBackToMenus makes up
 * times for non-player cars that have not saved, starts their saves through
 * SaveRaceCompletionRecordAsync, stores the returned tasks and enables the component. Update then
 * polls each frame until all tasks are done and loads the menu that matches the league type. Start
 * disables the component, so Update does nothing before ExitBackToMenus. SceneSetup must exist
 * before Start runs.
 */
using UnityEngine;
using LinqUtils;
using System.Collections.Generic;

/// <summary>
/// A single instance manager.
/// Expects an instance of SceneSetup to have already been created.
/// 
/// Handles tasks such as: 
///     1. saves race results and replays to the local database, 
///     2. grants coins won in the race, 
///     3. exits to main menus.
/// </summary>
public class RaceEndManager : MonoBehaviour
{
    public RaceStartManager RaceStartManager;
    public RankAndLapReadouts RankAndLapReadouts;
    public ReplayRecorder ReplayRecorder;

    /// <summary>
    /// Set when the player's result handling is done: by the background task after the insert, or
    /// at once when the race stores no row.
    /// </summary>
    internal bool HasFinishedSavingPlayerRaceResult = false;

    private SceneSetup sceneSetup;

    /// <summary>
    /// Null means nothing is pending; Update sets it back to null before loading a menu, so the
    /// scene change is triggered once.
    /// </summary>
    private List<IBackgroundTask> exitToMenusWhenTasksAllComplete;

    private void Start()
    {
        this.sceneSetup = FindObjectOfType<SceneSetup>();

        this.enabled = false;

        this.HasFinishedSavingPlayerRaceResult = false;
    }

    // Update is called once per frame
    private void Update()
    {
        if (this.exitToMenusWhenTasksAllComplete != null)
        {
            // An empty list counts as complete, for example when every non-player car had already
            // saved, so the exit happens on the next frame.
            if ((this.exitToMenusWhenTasksAllComplete.Any() == false) ||
                this.exitToMenusWhenTasksAllComplete.All(x => x.IsDone))
            {
                this.exitToMenusWhenTasksAllComplete = null;

                switch (this.sceneSetup.RaceLeagueType)
                {
                    case LeagueType.Career:
                        LevelLoader.ShowMenuSceneViaLoadingScene(LevelLoader.MenuEntryPoint.CareerStandings);
                        break;
                    case LeagueType.Friends:
                        // Friends and Global pass the league GUID so that league's table opens;
                        // Career opens the standings and any other type the default menu.
                        LevelLoader.ShowSpecificLeagueMenuSceneViaLoadingScene(
                            LevelLoader.MenuEntryPoint.MultiplayerFriendsLeagueTable,
                            this.sceneSetup.RaceLeagueGuid);
                        break;
                    case LeagueType.Global:
                        LevelLoader.ShowSpecificLeagueMenuSceneViaLoadingScene(
                            LevelLoader.MenuEntryPoint.MultiplayerGlobalLeagueTable,
                            this.sceneSetup.RaceLeagueGuid);
                        break;
                    default:
                        LevelLoader.ShowMenuSceneViaLoadingScene(LevelLoader.MenuEntryPoint.Default);
                        break;
                }
            }
        }
    }

    public void GrantCoinsFromRaceResultAsync(RaceResultsDisplay.PlayerRaceResult playerRaceResult)
    {
        BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
        {
            // Net coins are clamped at zero: winnings 50 with a repair cost of 80 grants 0, not
            // -30. Both values are read with .Value, so neither may be null.
            int winningsDeductRepairCost = NumericUtils.Max(
                0,
                playerRaceResult.WinningsCoins.Value - playerRaceResult.DamageRepairCostCoins.Value);

            GameDb.Instance.AdjustCoinsBalance(winningsDeductRepairCost);
        });
    }

    public IBackgroundTask SaveRaceCompletionRecordAsync(
        CarScript carScript,
        float bestLapDuration,
        float totalRaceDuration,
        out string replayGuidOutParamAssignedSynchronouslyOrNull)
    {
        replayGuidOutParamAssignedSynchronouslyOrNull = null;
        // The flag on the car's LapProgressWatcher is set before any background work, so a second
        // call for the same car does nothing and returns null.
        if (carScript.LapProgressWatcher.HasSavedRaceResult == false)
        {
            carScript.LapProgressWatcher.HasSavedRaceResult = true;

            string driverGuid = carScript.DriverGuid;

            int raceId = this.sceneSetup.RaceId;
            // Only real races with a driver GUID insert a row; quick races, tutorials, races with
            // no ID and empty GUIDs skip the database.
            if ((raceId != Race.NoSuchRaceId) &&
                (raceId != Race.QuickRaceId) &&
                (raceId != Race.TutorialRaceId) &&
                string.IsNullOrEmpty(driverGuid) == false)
            {
                int raceSequenceNumber = this.sceneSetup.RaceSequenceNumber;
                bool needsSync = carScript.IsPlayerCar;
                string persistentDataPath = StoragePaths.GetInternalStoragePath_CallOnUIThread();

                CarReplayRecording carRecordingToSave = null;
                string replayGuidWhereApplicable = null;
                if (needsSync)
                {
                    carRecordingToSave = this.ReplayRecorder.TryFindRecordingForCar(carScript);
                    if (carRecordingToSave != null)
                    {
                        // The recording is frozen and given a fresh GUID synchronously, so the
                        // caller gets the GUID through the out parameter before the save finishes.
                        carRecordingToSave.MakeReadOnly();
                        replayGuidWhereApplicable = GuidUtils.NewStrongGuid().ToString("D");

                        // So that we can record all other stats (race time) via a background race.
                        replayGuidOutParamAssignedSynchronouslyOrNull = replayGuidWhereApplicable;
                    }
                }

                return BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
                {
                    bool failedToSaveReplay = false;
                    // A failed replay save still inserts the row, with a null replay GUID and the
                    // failure flag set.
                    if ((carRecordingToSave != null) && (ReplayStore.SaveReplay(carRecordingToSave, persistentDataPath, replayGuidWhereApplicable) == false))
                    {
                        replayGuidWhereApplicable = null;
                        failedToSaveReplay = true;
                    }

                    int? prizeGivenIfAndWhenApplicableCalcTimeLater = null;
                    float timeScale = 1.0f;
                    GameDb.Instance.InsertRaceResult(
                        this.sceneSetup.RaceLeagueType,
                        new RaceResult(
                            raceId,
                            raceSequenceNumber,
                            driverGuid,
                            carScript.CarCode,
                            bestLapDuration,
                            totalRaceDuration,
                            failedToSaveReplay,
                            null,
                            carScript.StartGridPos,
                            replayGuidWhereApplicable,
                            prizeGivenIfAndWhenApplicableCalcTimeLater,
                            timeScale),
                        needsSync,
                        GameDb.ConflictHandling.Update);

                    if (carScript.IsPlayerCar)
                    {
                        this.HasFinishedSavingPlayerRaceResult = true;
                        GameDb.Instance.IncrementPlayerAllTimeRacesFinishedCount();
                    }
                });
            }
            else if (carScript.IsPlayerCar)
            {
                // For races that store no row, the player flag is set at once and only the
                // finished-races counter is updated in the background; that task is not returned,
                // so the method yields null.
                this.HasFinishedSavingPlayerRaceResult = true;
                BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
                {
                    GameDb.Instance.IncrementPlayerAllTimeRacesFinishedCount();
                });
            }
        }

        return null;
    }

    /// <summary>
    /// Exits to the main menu, showing the career standings (if in career race), and asynchronously saving races.
    /// 
    /// Currently, all other cars emit a fake finish time based on some crude extrapolations of their own
    /// progress so far.
    /// </summary>
    public void ExitBackToMenus()
    {
        string ignored;
        OptimisationManager optimisationManager = FindObjectOfType<OptimisationManager>();
        if (optimisationManager != null)
        {
            optimisationManager.SaveCurrentState();
        }

        // The player car is excluded. A best lap of 0 or less becomes a random 80 to 140 seconds,
        // and sorting by the made-up total sets the order of the save calls.
        var carsWhichHaveNotSavedTheirProgress = this.RankAndLapReadouts.AllCarsSortedByRank
            .Where(c => c.IsPlayerCar == false && c.HasSavedRaceResult == false)
            .Select(c => new
            {
                LapProgressWatcher = c,
                // Fake it: extrapolate from the proportion of the race completed so far.
                totalRaceTime = MakeUpPlausibleTotalRaceTime(c),
                bestLapTime = (c.bestLapDuration > 0) ? c.bestLapDuration : 100.0f * UnityEngine.Random.Range(0.800f, 1.400f),
            })
            .OrderBy(item => item.totalRaceTime)
            .ToList();

        // ToList runs the saves now; null results, from cars that skip the insert, are dropped so
        // Update waits only on real tasks. The replay GUID is discarded.
        this.exitToMenusWhenTasksAllComplete = carsWhichHaveNotSavedTheirProgress
            .Select(x => this.SaveRaceCompletionRecordAsync(
                x.LapProgressWatcher.carScript,
                x.bestLapTime,
                x.totalRaceTime,
                out ignored))
            .Where(x => x != null)
            .ToList();

        this.enabled = true;
    }

    private float MakeUpPlausibleTotalRaceTime(LapProgressWatcher unfinishedCar)
    {
        float timeExcludingReplays = ReplayRecorder.TimeExcludingReplays;

        float timeSoFar = timeExcludingReplays - this.RaceStartManager.RaceStartTimestamp;
        float proportionSoFar = unfinishedCar.ProportionOfWholeRaceCompleted;

        // Linear extrapolation: 60 s elapsed at 0.25 of the race gives 60 / 0.25 - 60 = 180 s
        // remaining. At 5% progress or less it falls back to 100 s per lap, e.g. 300 s for 3 laps.
        float estimatedRemainingRaceTime = (proportionSoFar > 0.050f) ? ((timeSoFar / proportionSoFar) - timeSoFar) : (this.sceneSetup.NumLapsInRace * 100.0f);

        // Apply some random factor, so that it's not just time differences - since that would look artificial.
        // And could actually put us below the fastest overall track record (impossibly fast).
        estimatedRemainingRaceTime *= UnityEngine.Random.Range(0.8f, 1.2f);

        // The random factor scales only the remaining part, so 180 s becomes 144 to 216 s and the
        // total 204 to 276 s.
        return timeSoFar + estimatedRemainingRaceTime;
    }
}
