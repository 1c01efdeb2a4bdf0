/*
 * Runs the global multiplayer home screen. Each show resets the UI and decides whether a
 * leaderboard should pop up by itself. It then fills in the player's details and the league table
 * from the local GameDb through a background task. That first fill also starts a server sync,
 * which uploads race results, picks the next unstarted race and gets replay URLs. The sync then
 * fills the screen again with the next-race or next-level panel, fetches leaderboards and starts
 * replay downloads. Fields such as nextRaceToStartOrNull, fetchedLeaderboards and
 * autoShowLeaderboard carry results from one stage to the next, so every show starts by clearing
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Pane_GlobalMultiplayerHome : MenuPaneBase
{
    public void OnBackClick()
    {
        ReplaysDownloadingOverlay.Reset();
        MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
    }

    /// <summary>
    /// Clears all state left from an earlier visit, then returns the task from the first Populate,
    /// which is the one that syncs with the server.
    /// </summary>
    public override IBackgroundTask BeforeShowAsync()
    {
        nextRaceToStartOrNull = null;
        currentLeagueSummary = null;
        allowRestartingLevel = false;
        fetchedLeaderboards = null;

        ReplaysDownloadingOverlay.Reset();

        NextRaceInfoArea.gameObject.SetActive(false);
        RetrySyncButton.gameObject.SetActive(false);
        // Puts the left column back at its From offset (36). ExpandLeftCol tweens it to 10 after a
        // successful sync, so without this reset a second visit would start already expanded.
        LeftColToExpandAfterSync.offsetMin = new Vector2(LeftColToExpandAfterSync.offsetMin.x, LeftColToExpandAfterSync_OffsetMinYFrom);

        LeaderboardLoadingSpinner.SetActive(true);
        LeaderboardContentsContainer.gameObject.SetActive(false);
        // A vertical normalized position of 1 is the top of a ScrollRect, so the league table
        // starts scrolled to its first row.
        LeagueTableRowsScrollRect.verticalNormalizedPosition = 1;

        // Show the leaderboard automatically every 20 mins or so.
        // It's to encourage people to expend a couple of minutes to avoid missing out on a double-coins result.
        // So, it's a good thing for them, and a good thing for us. They'll get invested in the game a little more.
        autoShowLeaderboard = false;
        long lastShowedGlobalMultiplayerLeaderboardsDateTicks = UnityPrefs.LastShowedGlobalMultiplayerLeaderboardsDateTicks;
        long nowTicks = NumericUtils.GetClientDateNowJavaScriptTicks();
        // A stored value of 0 means no time has been recorded yet. Storing now means the first
        // auto-show waits a full interval instead of firing at once.
        if (lastShowedGlobalMultiplayerLeaderboardsDateTicks == 0)
        {
            UnityPrefs.LastShowedGlobalMultiplayerLeaderboardsDateTicks = nowTicks;
        }
        else
        {
            long elapsedTicks = (nowTicks - lastShowedGlobalMultiplayerLeaderboardsDateTicks);
            // Example: last shown at 1,000,000 and now 2,500,000 gives 1,500,000 elapsed. That is
            // above the 1,200,000 interval, so autoShowLeaderboard is set and
            // BeginFetchAndDisplayRankings acts on it.
            if (elapsedTicks > AutoShowLeaderboardIntervalTicks)
            {
                autoShowLeaderboard = true;
            }
        }

        // Only this call passes performSyncWithServer true. BeginSync's own Populate passes false,
        // so each show triggers one sync, not a loop.
        IBackgroundTask populateTask = Populate(
			performSyncWithServer: true, 
			autoScrollToPlayer: false, 
			showNextRaceOrLevelInfo: false);

        return populateTask;
    }

	public void OnOptionsClicked()
	{
		// Both values come from Populate. allowRestartingLevel is true only once a sync has found
		// a race that is not yet started.
		GlobalMultiplayerOptionsOverlay.Show(currentLevelNumber, allowRestartingLevel);
	}

	/// <summary>
	/// The first delegate reads player, league, table and coins from GameDb. The second delegate
	/// gets that anonymous object and applies it to the UI. The three flags choose the extra steps:
	/// starting a sync, scrolling to the player's row, and showing the next-race or next-level
	/// area.
	/// </summary>
	private IBackgroundTask Populate(
		bool performSyncWithServer, 
        bool autoScrollToPlayer,
		bool showNextRaceOrLevelInfo)
    {
        return BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                // Runs before the reads below, so those reads see races after they are finalised.
                GameDb.Instance.FinaliseAllInProgressRaces();

                var playerDriver = GameDb.Instance.LoadPlayerDriver(false);
                var leagueSummary = GameDb.Instance.GetCurrentGlobalMultiplayerLeague();
                var leagueTable = GameDb.Instance.GetCurrentGlobalMultiplayerLeagueTableRowsOrdered();
                var coinsBalance = GameDb.Instance.GetCoinsBalance();

                return new
                {
                    playerDriver,
                    leagueSummary,
                    leagueTable,
                    coinsBalance,
                };
            },
            data =>
            {
                // OnShowLeaderboardRequested needs this GUID and throws while it is still empty.
                currentPlayerDriverGuid = data.playerDriver.DriverGuid;
                currentLeagueSummary = data.leagueSummary;
                currentLevelNumber = data.leagueSummary.LevelNumber;

                PlayerNameLabel.text = TruncateIfTooLong(data.playerDriver.DisplayName, 40);
                PlayerCoinsLabel.text = data.coinsBalance.ToString();

                {
                    // If the country code is not found, the flag image is turned off rather than
                    // left showing an earlier sprite.
                    Nationality nationality = NationalityService.TryFindByCountryCode(data.playerDriver.Nationality);
                    if (nationality != null)
                    {
						PlayerFlagImage.enabled = true;
						PlayerFlagImage.sprite = nationality.FlagHires;
                    }
                    else
                    {
						PlayerFlagImage.enabled = false;
                    }
                }

                if (performSyncWithServer)
                {
					// Shows only the level number for now. BeginSync replaces it with the raced
					// count or the final-results title once the sync succeeds.
					LeagueTitleLabel.text = String.Format(LeagueTitleNoRacesFormat, data.leagueSummary.LevelNumber);
					BeginSync(data.leagueSummary.LevelNumber);
                }

                RectTransform playerRow = null;
                int playerRankInLeagueOneBased = 0;
                int playerTotalPoints = 0;
                // The callback index is zero-based and the rows come back ordered, so index + 1 is
                // the rank shown. The player's row, rank and points are taken from the row whose
                // driver GUID matches the player's.
                CollectionUtils.MapCollectionToTemplateSiblings(
                    data.leagueTable,
                    LeagueTableRowTemplate, 
                    (index, tableRowData, uiElement) =>
                    {
                        bool isThisRowForTheCurrentPlayer = (tableRowData.Driver.DriverGuid == data.playerDriver.DriverGuid);
                        if (isThisRowForTheCurrentPlayer)
                        {
							playerRow = uiElement.GetComponent<RectTransform>();
                            playerRankInLeagueOneBased = index + 1;
                            playerTotalPoints = tableRowData.TotalPoints;
                        }
						uiElement.Populate(index + 1, tableRowData, isThisRowForTheCurrentPlayer);
                    });

                // If the player has no row in the table, playerRow stays null and no scroll
                // happens.
                if (autoScrollToPlayer && playerRow != null)
                {
                    StartCoroutine(AnimationUtils.AnimateScrollBarToChildRect(
                        LeagueTableRowsScrollRect, 
                        playerRow, 
                        1.0f, 
                        TimeFormatUtils.MillisecondsToSeconds(250)));
                }

                if (showNextRaceOrLevelInfo)
                {
                    NextRaceInfoArea.gameObject.SetActive(true);
                    NextRaceInfoArea.alpha = 0;
                    StartCoroutine(AnimationUtils.CrossfadeAlpha(NextRaceInfoArea, 1, 1));

                    // This field is set by BeginSync's background work. Null means the sync found
                    // no race with NotStarted status, so the level is over and the next-level
                    // panel is shown.
                    if (nextRaceToStartOrNull != null)
                    {
                        allowRestartingLevel = true;
                        NextRacePanel.SetActive(true);
                        NextLevelPanel.SetActive(false);

						NextRaceTrackNameLabel.text = String.Format(
							NextRaceTrackNameFormat, 
                            nextRaceToStartOrNull.Track.SceneInfo.DisplayNameLine1, 
                            nextRaceToStartOrNull.Track.SceneInfo.DisplayNameLine2);
                    }
                    else
                    {
                        allowRestartingLevel = false;
                        NextRacePanel.SetActive(false);
                        NextLevelPanel.SetActive(true);

						// Rank 2 with 30 points counts as success. Rank 1 with 0 points does not,
						// and that player gets "Try again".
						bool playerCameFirstOrSecond = (playerRankInLeagueOneBased <= 2 && playerTotalPoints > 0);
						if (playerCameFirstOrSecond)
						{
							NextLevelTextLabel.text = "You did it!";
							NextLevelButtonLabel.text = "Next level >";
						}
						else
						{
							// Builds text such as "Finished " plus the rank, with the suffix from
							// NumericUtils drawn at a smaller size.
							NextLevelTextLabel.text = String.Format(
                                "Finished {0}<size=13>{1}</size>", 
								playerRankInLeagueOneBased,
								NumericUtils.GetOrdinalSuffixForArrayIndex(playerRankInLeagueOneBased));
							NextLevelButtonLabel.text = "Try again >";
						}
                    }
                }
            },
            discardResultWhen: null);
    }

    /// <summary>
    /// Returns null for null input. Otherwise it keeps at most maxLength characters, so a
    /// 45-character name becomes its first 40.
    /// </summary>
    private static string TruncateIfTooLong(string str, int maxLength)
    {
        if (str == null)
        {
            return null;
        }
        return (str.Length > maxLength ? str.Substring(0, maxLength) : str);
    }

    /// <summary>
    /// If there is no network, only the failure indicator is shown and no background work starts.
    /// </summary>
    private void BeginSync(int levelNumber)
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
			MenuManager.SyncProgressIndicator.ShowFailure(NetworkProblemBar.Reason.CannotSyncDueToNoNetworkConnection);
        }
        else
        {
			MenuManager.SyncProgressIndicator.Show();

            // The storage path is read on the UI thread, as the method name requires, and then
            // captured for use in the background delegate.
            string persistentDataPath = StoragePaths.GetInternalStoragePath_CallOnUIThread();

            BackgroundWorker.Instance.ExecuteBackgroundTask(
                () =>
                {
                    // Results are uploaded first, and only after that are the league's races read.
                    Sync.OutboundSyncRaceResults(persistentDataPath, LeagueType.Global);

                    IList<RaceWithLeagueType> racesInLeague = GameDb.Instance.GetCurrentGlobalMultiplayerLeagueRaces();
                    // Picks the NotStarted race with the lowest SequenceNumber. For example, if
                    // races 1 and 2 are done and races 3 and 4 are not, race 3 is picked.
                    nextRaceToStartOrNull = racesInLeague.OrderBy(x => x.SequenceNumber).FirstOrDefault(x => x.Status == Race.RaceStatus.NotStarted);

                    string playerDriverGuid = GameDb.Instance.GetOrCreatePlayerDriverGuid();
                    var replayDownloadUrls = GlobalMultiplayer.GetReplayDownloadUrlsForGlobalMultiplayerRace(
                        persistentDataPath,
                        playerDriverGuid,
                        nextRaceToStartOrNull);

                    return new
                    {
                        numRacesInLeague = racesInLeague.Count,
                        replayUrlsByReplayGuid = replayDownloadUrls,
                    };
                },
                data =>
                {
                    // The leaderboard fetch is a separate background task, so its result may
                    // arrive before or after the Populate below.
                    BeginFetchAndDisplayRankings();

					MenuManager.SyncProgressIndicator.ShowSuccess();
                    // Passes sync false so BeginSync is not called again. nextRaceToStartOrNull is
                    // now known, so the next-race or next-level area can be filled.
                    Populate(performSyncWithServer: false, autoScrollToPlayer: true, showNextRaceOrLevelInfo: true);

                    // The first callback starts the race once downloads finish, but only if the
                    // overlay is open, meaning the player pressed Start early. The second callback
                    // shows the network bar only in that same case.
                    ReplaysDownloadingOverlay.StartNewDownload(
                        ExitEvent,
                        data.replayUrlsByReplayGuid,
                        () =>
                        {
                            if (ReplaysDownloadingOverlay.isActiveAndEnabled)
                            {
                                ReplaysDownloadingOverlay.OnCloseClicked();
                                ActuallyStartNextRaceNow();
                            }
                        },
                        message =>
                        {
                            if (ReplaysDownloadingOverlay.isActiveAndEnabled)
                            {
                                NetworkProblemBar.Show(NetworkProblemBar.Reason.SyncAttemptedButFailed);
                            }
                        });

                    if (nextRaceToStartOrNull != null)
                    {
                        // The count uses SequenceNumber - 1. If the next race is number 3 of 5,
                        // the title reads "RACED 2 of 5".
                        LeagueTitleLabel.text = String.Format(
                            LeagueTitleWithRacesFormat,
							levelNumber, 
                            nextRaceToStartOrNull.SequenceNumber - 1,
                            data.numRacesInLeague);
                    }
                    else
                    {
						LeagueTitleLabel.text = String.Format(LeagueTitleRacesFinishedFormat, levelNumber);
                    }

                    StartCoroutine(ExpandLeftCol());

                    PushNotificationToken.SyncTokenIfApplicable_CallOnUIThread();
                },
                ex =>
                {
                    // On failure both next panels are hidden and the info area shows just the
                    // retry button. The spinner is also hidden so it does not spin forever.
                    Debug.LogException(ex);

					MenuManager.SyncProgressIndicator.ShowFailure(NetworkProblemBar.Reason.SyncAttemptedButFailed);

                    NextRacePanel.SetActive(false);
                    NextLevelPanel.SetActive(false);
                    RetrySyncButton.gameObject.SetActive(true);

                    NextRaceInfoArea.gameObject.SetActive(true);
                    LeaderboardLoadingSpinner.SetActive(false);
                },
                ExitEvent);
        }
    }

	/// <summary>
	/// If replays are ready, the race starts at once. Otherwise the overlay opens and downloads
	/// restart if none are running. The completion callback set up in BeginSync then starts the
	/// race.
	/// </summary>
	public void OnStartRaceClicked()
	{
        if (ReplaysDownloadingOverlay.DownloadsCompletedSuccessfully)
        {
            ActuallyStartNextRaceNow();
        }
        else
        {
            ReplaysDownloadingOverlay.Show();
            if (!ReplaysDownloadingOverlay.DownloadsAreInProgress)
            {
                ReplaysDownloadingOverlay.OnRetryClicked();
            }
        }
	}

	/// <summary>
	/// Starts syncing unlocked items before switching to the level-starting pane.
	/// </summary>
	public void OnStartNextLevelClicked()
	{
        UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();
        MenuManager.ShowPane(MenuManager.Panes.Pane_GlobalMultiplayerLevelStarting);
	}

    /// <summary>
    /// Re-runs the whole show sequence: reset, local fill, then a new sync. The returned task is
    /// not used.
    /// </summary>
    public void OnRetrySyncButtonClicked()
    {
        BeforeShowAsync();
    }

    /// <summary>
    /// Stores the fetched array for later use by the overlay, fills one template sibling per
    /// leaderboard, and then reveals the container. It scrolls from top (1) to bottom (0) over 1.85
    /// s while fading in over 1 s.
    /// </summary>
    private void BeginFetchAndDisplayRankings()
    {
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                return GlobalMultiplayer.FetchLeaderboards();
            },
            data =>
            {
                fetchedLeaderboards = data;

                CollectionUtils.MapCollectionToTemplateSiblings(
                    data,
                    LeaderboardTemplate,
                    (index, itemData, ui) =>
                    {
                        ui.Populate(
                            itemData, 
                            OnShowLeaderboardRequested,
                            maxLinesExcludingPlayer: 3
                        );
                    });

				LeaderboardLoadingSpinner.SetActive(false);
                LeaderboardContentsContainer.gameObject.SetActive(true);
                LeaderboardContentsContainer.verticalNormalizedPosition = 1;

                StartCoroutine(AnimationUtils.AnimateScrollBarToPosition(
                    LeaderboardContentsContainer, 
                    0, 
                    TimeFormatUtils.MillisecondsToSeconds(1850),
                    tweening: new AnimationUtils.Tweening(AnimationUtils.easeInOutCubic)));

                CanvasGroup canvasGroup = LeaderboardContentsContainer.GetComponent<CanvasGroup>();
                canvasGroup.alpha = 0f;
                StartCoroutine(AnimationUtils.CrossfadeAlpha(canvasGroup, targetAlpha: 1, duration: 1f));

                // The flag is cleared before use, so the leaderboard auto-opens at most once per
                // show.
                if (autoShowLeaderboard)
                {
                    autoShowLeaderboard = false;
                    GlobalMultiplayer.GlobalMultiplayerLeaderboard leaderboardToAutoShow = SelectLeaderboardToAutoShow();
                    if (leaderboardToAutoShow != null)
                    {
                        OnShowLeaderboardRequested(leaderboardToAutoShow, isAutoShow: true);
                    }
                }
            },
            discardResultWhen: ExitEvent);
    }

    /// <summary>
    /// Example: ranks 1, 15 and 4 choose the rank-4 board by rule 1. Ranks 1, 15 and 12 fail rule
    /// 1, so rule 2 picks the board with the lowest rank from 2 up, which is 12.
    /// </summary>
    private GlobalMultiplayer.GlobalMultiplayerLeaderboard SelectLeaderboardToAutoShow()
    {
        // Priority #1: Show if the player placed between 2nd and 10th somewhere
        GlobalMultiplayer.GlobalMultiplayerLeaderboard result = fetchedLeaderboards.FirstOrDefault(
            lb => IsInRangeInclusive(GetPlayerRank(lb), 2, 10));
        if (result != null)
        {
            return result;
        }

        // Priority #2: Show the leaderboard where the player has their best rank, excluding first place.
        int? playerMostInterestingRank =
            fetchedLeaderboards
                .Select(lb => GetPlayerRank(lb))
                .Where(x => x.HasValue && x.Value >= 2)
                .MinOrDefault(x => x);
        // If playerMostInterestingRank has no value, the predicate is false for every board, so
        // null is returned.
        result = fetchedLeaderboards.FirstOrDefault(
            lb => playerMostInterestingRank.HasValue && GetPlayerRank(lb) == playerMostInterestingRank.Value);

        return result;
    }

    /// <summary>
    /// Returns null when the player has no line on that leaderboard.
    /// </summary>
    private int? GetPlayerRank(GlobalMultiplayer.GlobalMultiplayerLeaderboard leaderboard)
    {
        GlobalMultiplayer.GlobalMultiplayerLeaderboardLine playerLine = 
            leaderboard.lines.FirstOrDefault(line => line.isPlayer);
        return (playerLine == null ? (int?)null : playerLine.rank);
    }

    private bool IsInRangeInclusive(int? value, int min, int max)
    {
        return (value.HasValue && value.Value >= min && value.Value <= max);
    }

    /// <summary>
    /// Ignores any board that Array.IndexOf cannot find in the current fetchedLeaderboards array,
    /// and does nothing while that array is null.
    /// </summary>
    private void OnShowLeaderboardRequested(GlobalMultiplayer.GlobalMultiplayerLeaderboard leaderboardToShow, bool isAutoShow)
    {
        if (fetchedLeaderboards != null && Array.IndexOf(fetchedLeaderboards, leaderboardToShow) >= 0)
        {
            if (String.IsNullOrEmpty(currentPlayerDriverGuid))
            {
                throw new InvalidOperationException(
                    "Don't call OnShowLeaderboardRequested before this.currentPlayerDriverGuid is populated.");
            }

            LeaderboardsOverlay.Show(currentPlayerDriverGuid, fetchedLeaderboards, leaderboardToShow, isAutoShow);
        }
    }

    /// <summary>
    /// Waits 1.5 s without regard to timescale, then tweens offsetMin.y over 0.65 s. The gap is 10
    /// - 36 = -26, so at t = 0.5 the offset is 36 - 13 = 23.
    /// </summary>
    private IEnumerator ExpandLeftCol()
    {
        const float LeftColToExpandAfterSync_OffsetMinY_Gap = (LeftColToExpandAfterSync_OffsetMinYTo - LeftColToExpandAfterSync_OffsetMinYFrom);

        yield return StartCoroutine(AnimationUtils.WaitForSecondsIgnoreTimescale(1.5f));

        yield return StartCoroutine(AnimationUtils.Tween01(0.65f, t =>
            {
                float y = LeftColToExpandAfterSync_OffsetMinYFrom + (t * LeftColToExpandAfterSync_OffsetMinY_Gap);
                LeftColToExpandAfterSync.offsetMin = new Vector2(LeftColToExpandAfterSync.offsetMin.x, y);
            },
            tweening: new AnimationUtils.Tweening(AnimationUtils.easeInOutCubic)));
    }

    /// <summary>
    /// Resets the overlay first. If no race is left, it goes back to the game mode pane instead of
    /// starting one.
    /// </summary>
    private void ActuallyStartNextRaceNow()
    {
        ReplaysDownloadingOverlay.Reset();

        if (nextRaceToStartOrNull != null)
        {
            PreRaceCarSelectionPane.SelectCarThenStartRace(
                nextRaceToStartOrNull, 
                null,
                currentLeagueSummary,
                onBackReturnToPane: MenuManager.Panes.Pane_GlobalMultiplayerHome);
        }
        else
        {
			MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
        }
    }

    public ReplaysDownloadingOverlay ReplaysDownloadingOverlay;
    public NetworkProblemBar NetworkProblemBar;

    public Pane_PreRaceCarSelection PreRaceCarSelectionPane;

    public GlobalMultiplayerHome_LeagueTableRow LeagueTableRowTemplate;
    public TextMeshProUGUI LeagueTitleLabel;
    public ScrollRect LeagueTableRowsScrollRect;

    public GlobalMultiplayerLeaderboardsOverlay LeaderboardsOverlay;

    public CanvasGroup NextRaceInfoArea;
    public GameObject NextRacePanel;
    public GameObject NextLevelPanel;
	public TextMeshProUGUI NextRaceTrackNameLabel;
	public TextMeshProUGUI NextLevelTextLabel;
	public TextMeshProUGUI NextLevelButtonLabel;

    public NationalityService NationalityService;
	public Image PlayerFlagImage;
	public TextMeshProUGUI PlayerNameLabel;
	public TextMeshProUGUI PlayerCoinsLabel;

    public GlobalMultiplayerOptionsOverlay GlobalMultiplayerOptionsOverlay;

    public GlobalMultiplayerHome_Leaderboard LeaderboardTemplate;
    public ScrollRect LeaderboardContentsContainer;
    public GameObject LeaderboardLoadingSpinner;
    /// <summary>
    /// Set in BeforeShowAsync and cleared the first time the leaderboards finish loading.
    /// </summary>
    private bool autoShowLeaderboard;

    public Button RetrySyncButton;

    public RectTransform LeftColToExpandAfterSync;

    /// <summary>
    /// Null both before the sync fills it and when no race in the league is still NotStarted.
    /// </summary>
    private RaceWithLeagueType nextRaceToStartOrNull;
    private GlobalMultiplayerLeagueSummary currentLeagueSummary;
    private int currentLevelNumber;
    private string currentPlayerDriverGuid;
    private bool allowRestartingLevel;

    /// <summary>
    /// Null until BeginFetchAndDisplayRankings completes, and cleared again on each show.
    /// </summary>
    private GlobalMultiplayer.GlobalMultiplayerLeaderboard[] fetchedLeaderboards;

    /// <summary>
    /// This is 1,200,000, the interval compared against the difference between the two tick values.
    /// </summary>
    private const float AutoShowLeaderboardIntervalTicks = 20 * 60 * 1000;

    private const string LeagueTitleNoRacesFormat = "<size=16>LEVEL</size> {0}";
    private const string LeagueTitleWithRacesFormat = "<size=16>LEVEL</size> {0}<size=14>,  RACED {1} of {2}</size>";
    private const string LeagueTitleRacesFinishedFormat = "<size=16>LEVEL</size> {0}<size=14>,  FINAL RESULTS</size>";

    private const string NextRaceTrackNameFormat = "{0}\n<size=11.5>{1}</size>";

    /// <summary>
    /// Bottom offset of the left column before the sync, and the start value of the ExpandLeftCol
    /// tween.
    /// </summary>
    private const float LeftColToExpandAfterSync_OffsetMinYFrom = 36.0f;
    /// <summary>
    /// Bottom offset the left column is tweened to after a successful sync.
    /// </summary>
    private const float LeftColToExpandAfterSync_OffsetMinYTo = 10.0f;
}
