/*
 * Runs the modal overlay shown before a global multiplayer league's first race.
 * BeginSyncingAndPopulatingUI reads the player, the current league and its races on a background
 * worker. On the UI thread it then either fills the track and player lists and starts downloading
 * replays for the next race, or asks the backend to create a league and syncs again once that
 * finishes. nextRaceToStart and newLeagueSummary are filled by the sync and consumed when a race
 * starts. allowExitNow gates CanExitNow and stays false until the player goes back or a race is
 * launched. A get-more-tracks overlay can interrupt this flow, and unlocking a track from it
 * forces a new league to be built.
 */
using System;
using LinqUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GlobalMultiplayerLevelStartingOverlay : MenuPaneBase
{
    public RectTransform ConnectingMessage;
    public RectTransform ConnectionFailedPrompt;
    public TextMeshProUGUI LevelNameLabel;
    public CanvasGroup DataReadyContent;
    public Pane_PreRaceCarSelection PreRaceCarSelectionPane;
    public GlobalMultiplayerLevelStartingTrack TrackListTemplate;
    public GlobalMultiplayerLevelStartingPlayer PlayerListTemplate;
    public ReplaysDownloadingOverlay ReplaysDownloadingOverlay;
    public NetworkProblemBar NetworkProblemBar;
    public Button GetMoreTracksButton;
    public GetMoreTracksOverlay GetMoreTracksOverlay;

    /// <summary>
    /// Returned by CanExitNow; set to true only by OnBackClick and ActuallyStartNextRaceNow, and
    /// reset to false at the start of each sync.
    /// </summary>
    private bool allowExitNow = false;
    /// <summary>
    /// Set only when a not-yet-started league is displayed, and passed on to car selection when the
    /// race starts.
    /// </summary>
    private GlobalMultiplayerLeagueSummary newLeagueSummary;
    private RaceWithLeagueType nextRaceToStart;

    public void OnBackClick()
    {
        allowExitNow = true;
        ReplaysDownloadingOverlay.Reset();
        MenuManager.CloseModalOverlay();
        MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
    }

    public void OnRetryClick()
    {
        BeginSyncingAndPopulatingUI();
    }

    public IBackgroundTask BeginSyncingAndPopulatingUI(bool forceRecreateNewLeague = false)
    {
        // Clears the results of any earlier sync so that a stale race or league is never started.
        allowExitNow = false;
        this.nextRaceToStart = null;
        this.newLeagueSummary = null;

        // Read here on the UI thread, as the method name requires, and captured by the background
        // closure.
        var persistentDataPath = StoragePaths.GetInternalStoragePath_CallOnUIThread();

        return BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
        {
            var driver = GameDb.Instance.LoadPlayerDriver();

            var leagueSummaryOrNull = GameDb.Instance.GetCurrentGlobalMultiplayerLeague();

            // Computed before a forced recreate discards the summary, so the new league keeps the
            // player's progression. With no league the level is 1; at level 3, a promotion gives 4
            // and no promotion gives 3.
            var leagueLevel = leagueSummaryOrNull == null ? 1 : leagueSummaryOrNull.LevelNumber + (leagueSummaryOrNull.WasPromoted ? 1 : 0);

            // Nulling the summary makes leagueExistsButHasNotYetStarted false, which sends the UI
            // step to backend league creation.
            if (forceRecreateNewLeague) leagueSummaryOrNull = null;

            var races = leagueSummaryOrNull == null ? null : GameDb.Instance.GetCurrentGlobalMultiplayerLeagueRaces();

            // The league counts as not started only while every race is still NotStarted; once any
            // race has begun, a fresh league is requested.
            var leagueExistsButHasNotYetStarted = leagueSummaryOrNull != null && races.All(r => r.Status == Race.RaceStatus.NotStarted);

            // A league with no races has no next race to start.
            nextRaceToStart = races == null || !races.Any() ? null : races.OrderBy(r => r.SequenceNumber).First();

            var tracks = leagueExistsButHasNotYetStarted ? races.Select(r => r.Track).ToList() : null;

            // Built off the UI thread; the track and driver lists are left null unless the league
            // has not started. Checking the recently-unlocked flags also clears them, so the NEW
            // tag appears only on the first sync after an unlock.
            return new
            {
                playerDriver = driver,

                leagueExistsButHasNotYetStarted = leagueExistsButHasNotYetStarted,

                leagueSummaryOrNull = leagueSummaryOrNull,
                leagueLevel = leagueExistsButHasNotYetStarted ? leagueSummaryOrNull.LevelNumber : (int?)null,
                tracks = tracks,
                tracksNewlyUnlocked = leagueExistsButHasNotYetStarted ? tracks.Where(t => GameDb.Instance.WasTrackRecentlyUnlockedForGlobalMultiplayer(t.UnlockableItemSkuOrNull, alsoClearEntry: true)).ToList() : null,
                driversInLeague = leagueExistsButHasNotYetStarted ? GameDb.Instance.GetDriversByLeague(leagueSummaryOrNull.LeagueGuid).OfType<PcDriver>().ToList() : null,
                replayUrlsByReplayGuid = nextRaceToStart == null ? null : GlobalMultiplayer.GetReplayDownloadUrlsForGlobalMultiplayerRace(persistentDataPath, driver.DriverGuid, nextRaceToStart),

                nextLevelNumber = leagueLevel,
                hasAnyTracksLeftToUnlock = Tracks.GetRemainingUnlockableTracks().Any()
            };
        }, data =>
        {
            if (data.leagueExistsButHasNotYetStarted)
            {
                this.newLeagueSummary = data.leagueSummaryOrNull;

                // leagueLevel always has a value in this branch, because it is set whenever
                // leagueExistsButHasNotYetStarted is true.
                LevelNameLabel.text = string.Format("Level {0}", data.leagueLevel.Value);
                CollectionUtils.MapCollectionToTemplateSiblings(data.tracks, TrackListTemplate, (index, track, uiElement) =>
                {
                    uiElement.Populate(index, track, data.tracksNewlyUnlocked.Contains(track));
                });
                CollectionUtils.MapCollectionToTemplateSiblings(data.driversInLeague, PlayerListTemplate, (index, driver, uiElement) =>
                {
                    uiElement.Populate(driver, data.playerDriver);
                });

                ConnectionFailedPrompt.gameObject.SetActive(false);
                ConnectingMessage.gameObject.SetActive(false);
                DataReadyContent.gameObject.SetActive(true);
                GetMoreTracksButton.gameObject.SetActive(data.hasAnyTracksLeftToUnlock);
                // Replays start downloading straight away. The completion and failure callbacks
                // act only while the download overlay is visible, that is, after Start was pressed
                // before the downloads finished.
                if (data.replayUrlsByReplayGuid != null)
                {
                    ReplaysDownloadingOverlay.StartNewDownload(ExitEvent, data.replayUrlsByReplayGuid, () =>
                    {
                        if (ReplaysDownloadingOverlay.isActiveAndEnabled)
                        {
                            ReplaysDownloadingOverlay.OnCloseClicked();
                            ActuallyStartNextRaceNow();
                        }
                    }, (message) =>
                    {
                        if (ReplaysDownloadingOverlay.isActiveAndEnabled)
                        {
                            NetworkProblemBar.Show(NetworkProblemBar.Reason.SyncAttemptedButFailed);
                        }
                    });
                }

                // Coroutines can only run on an active object, so a hidden overlay skips the fade
                // and shows its content at full alpha.
                if (isActiveAndEnabled)
                {
                    DataReadyContent.alpha = 0f;
                    StartCoroutine(AnimationUtils.CrossfadeAlpha(DataReadyContent, 1f, 1f));
                    ShowGetMoreTracksOverlayIfApplicable();
                }
                else
                {
                    DataReadyContent.alpha = 1f;
                }
            }
            else
            {
                // Reached when there is no league, the league has already begun, or recreation was
                // forced.
                BeginFetchNewLeagueDataFromBackend(data.nextLevelNumber);
            }
        }, null, ExitEvent);
    }

    public override void OnShow()
    {
        ShowGetMoreTracksOverlayIfApplicable();
    }

    private void ShowGetMoreTracksOverlayIfApplicable()
    {
        // Auto-shows only when the button is visible, meaning tracks remain to unlock, and the
        // overlay's own CanAutoShowNow check allows it.
        if (GetMoreTracksButton.gameObject.activeInHierarchy &&
            GetMoreTracksOverlay.CanAutoShowNow())
        {
            ShowGetMoreTracksOverlay(isAutoShow: true);
        }
    }

    public void OnStartClicked()
    {
        if (ReplaysDownloadingOverlay.DownloadsCompletedSuccessfully)
        {
            ActuallyStartNextRaceNow();
        }
        else
        {
            ReplaysDownloadingOverlay.Show();
            // Neither finished nor in progress means the previous attempt failed, so a retry is
            // started.
            if (!ReplaysDownloadingOverlay.DownloadsAreInProgress)
            {
                ReplaysDownloadingOverlay.OnRetryClicked();
            }
        }
    }

    public void OnGetMoreTracksClicked()
    {
        ShowGetMoreTracksOverlay(false);
    }

    /// <summary>
    /// Hides the league content while the tracks overlay is open. When the overlay closes the
    /// content comes back, and if new tracks were unlocked the league is rebuilt.
    /// </summary>
    private void ShowGetMoreTracksOverlay(bool isAutoShow)
    {
        DataReadyContent.gameObject.SetActive(false);
        GetMoreTracksOverlay.Show("GMLevelStarting" + (isAutoShow ? "Auto" : string.Empty),
                                  isAutoShow,
                                  unlockedNewTracks =>
                                  {
                                      DataReadyContent.gameObject.SetActive(true);
                                      if (unlockedNewTracks)
                                      {
                                          BeginSyncingAndPopulatingUI(forceRecreateNewLeague: true);
                                      }
                                  });
    }

    private void ActuallyStartNextRaceNow()
    {
        // Set before the modal closes so that CanExitNow allows the close.
        allowExitNow = true;
        ReplaysDownloadingOverlay.Reset();
        MenuManager.CloseModalOverlay();
        if (this.nextRaceToStart != null)
        {
            PreRaceCarSelectionPane.SelectCarThenStartRace(this.nextRaceToStart, null, this.newLeagueSummary, MenuManager.Panes.Pane_GameMode);
        }
        else
        {
            MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
        }
    }

    public override bool CanExitNow()
    {
        return allowExitNow;
    }

    /// <summary>
    /// Hides all three states, then shows exactly one: the failure prompt, or the connecting
    /// message until the backend answers.
    /// </summary>
    void BeginFetchNewLeagueDataFromBackend(int newLeagueLevel)
    {
        ConnectionFailedPrompt.gameObject.SetActive(false);
        DataReadyContent.gameObject.SetActive(false);
        ConnectingMessage.gameObject.SetActive(false);

        // When offline, the backend is not called and the retry prompt appears at once;
        // OnRetryClick runs the whole sync again.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            ConnectionFailedPrompt.gameObject.SetActive(true);
        }
        else
        {
            ConnectingMessage.gameObject.SetActive(true);
            // On success the new sync should find a not-yet-started league; on failure the retry
            // prompt replaces the connecting message and the exception is logged.
            BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
            {
                GlobalMultiplayer.CreateNewGlobalMultiplayerLeague(newLeagueLevel);
            }, () =>
            {
                BeginSyncingAndPopulatingUI();
            }, (exception) =>
            {
                ConnectionFailedPrompt.gameObject.SetActive(true);
                ConnectingMessage.gameObject.SetActive(false);

                Debug.LogException(exception);
            });
        }
    }
}
