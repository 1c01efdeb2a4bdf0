/*
 * Shows one friends league (name, creator, next race, a tab per race, league results and chat) and
 * keeps it in step with the server. PrepareToShow stores the league guid in a static field, and
 * BeforeShowAsync copies it into leagueGuid and runs Populate(true). Populate loads the league
 * summary and status overview off the UI thread, fills the UI, and on that first pass starts
 * BeginSync. BeginSync uploads race results, pulls standings, picks ghost replays to fetch,
 * repopulates without syncing again, starts the replay downloads and fades in the action row.
 * Starting a race waits until those downloads finish, then hands nextRace to the car selection
 * pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Pane_MultiplayerFriendsLeagueTable : MenuPaneBase {

    /// <summary>
    /// Upper bound on ghost replays for the next race; DetermineReplaysToDownload takes at most
    /// this many of the fastest results.
    /// </summary>
    public const int MaxGhostCarsInFriendsLeagueRace = 5;
    
    /// <summary>
    /// Argument {0} is the track's first display line and {1} is the second, drawn smaller on its
    /// own line.
    /// </summary>
    private const string NextRaceTextFormat = "{0}\n<size=12>{1}</size>";
    /// <summary>
    /// Static so the guid outlives the call to PrepareToShow until BeforeShowAsync reads it into
    /// leagueGuid.
    /// </summary>
    private static string nextFriendsLeagueGuidToShow;
    /// <summary>
    /// The league every query, tab and overlay on this pane works with; it is set only in
    /// BeforeShowAsync.
    /// </summary>
    private string leagueGuid;
    /// <summary>
    /// Taken from the league summary and passed on to the league results tab.
    /// </summary>
    private int numRacesInLeague;
    public TextMeshProUGUI LeagueName;
    public CanvasGroup ActionsRow;
    public GameObject NextRacePanel;
    public TextMeshProUGUI NextRace;
    public NationalityService NationalityService;
    private const string CreatedByNameFormat = "Created by {0}";
    private const string CreatedByNullName = "Anon";
    public TextMeshProUGUI CreatedByName;
    private const string RaceTabButtonTextFormat = "Race {0}";
    public Button RetryLeagueButton;
    public TabButton ChatTabButton;
    public GameObject ChatTabUnreadBadge;
    public TextMeshProUGUI ChatTabUnreadBadgeText;
    public TabButton RaceTabButtonTemplate;
    public TabButton ResultsTabButton;
    public Tab_MultiplayerChat ChatTab;
    public Tab_MultiplayerFriendsLeague_RaceResults RaceResultsTab;
    public Tab_MultiplayerFriendsLeague_LeagueResults LeagueResultsTab;
    public Button StartNextRaceButton;
    public Pane_RaceStarting RaceStartingPane;
    /// <summary>
    /// Null when the league has no next race; then the start button does nothing and no replays are
    /// chosen.
    /// </summary>
    private RaceWithLeagueType nextRace;
    public ReplaysDownloadingOverlay ReplaysDownloadingOverlay;
    public NetworkProblemBar NetworkProblemBar;
    public FriendsLeagueInviterOverlay FriendsLeagueInviterOverlay;
    public Pane_PreRaceCarSelection PreRaceCarSelectionPane;
    public FriendsLeagueOptionsOverlay FriendsLeagueOptionsOverlay;
    /// <summary>
    /// Clones of the race tab template made by PopulateTabHeaders; they are destroyed and the list
    /// is cleared on every rebuild, so no stale tabs build up.
    /// </summary>
    private readonly List<TabButton> DynamicallyAddedTabButtons = new List<TabButton>();
    private int _unreadMessageCount;

    /// <summary>
    /// The setter also drives the chat badge: 7 shows "7", 150 shows the badge with no number
    /// (anything from 100 up), and 0 or a negative value hides it.
    /// </summary>
    public int UnreadMessageCount {
        get {
            return _unreadMessageCount;
        }
        set {
            _unreadMessageCount = value;
            if (value > 0) {
                ChatTabUnreadBadge.SetActive(true);
                ChatTabUnreadBadgeText.text = value >= 100 ? string.Empty : value.ToString();
            } else {
                ChatTabUnreadBadge.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Only records the guid; loading waits for BeforeShowAsync.
    /// </summary>
    public void PrepareToShow(string friendsLeagueGuid) {
        Pane_MultiplayerFriendsLeagueTable.nextFriendsLeagueGuidToShow = friendsLeagueGuid;
    }

    /// <summary>
    /// The action row stays hidden and both buttons stay disabled until FadeInActionsRow runs,
    /// which BeginSync calls when its sync task succeeds or fails.
    /// </summary>
    public void Show(string friendsLeagueGuid) {
        PrepareToShow(friendsLeagueGuid);
        MenuManager.ShowPane(this);
        ActionsRow.alpha = 0f;
        StartNextRaceButton.interactable = false;
        RetryLeagueButton.interactable = false;
    }

    /// <summary>
    /// Resets the replay overlay so its download state does not carry over to another league.
    /// </summary>
    public void OnBackClicked() {
        ReplaysDownloadingOverlay.Reset();
        MenuManager.ShowPane(MenuManager.Panes.Pane_MultiplayerHome);
    }

    /// <summary>
    /// No next race means nothing happens. Finished downloads start the race at once. Otherwise the
    /// overlay is shown, and a retry is kicked off if nothing is downloading. The completion
    /// callback registered in BeginSync then starts the race, because the overlay is now active.
    /// </summary>
    public void OnStartRaceClicked() {
        if (nextRace == null) {
            return;
        }
        
        if (ReplaysDownloadingOverlay.DownloadsCompletedSuccessfully) {
            ActuallyStartNextRaceNow();
            return;
        }

        ReplaysDownloadingOverlay.Show();
        if (!ReplaysDownloadingOverlay.DownloadsAreInProgress) {
            ReplaysDownloadingOverlay.OnRetryClicked();
        }
    }

    /// <summary>
    /// The button stays disabled while the restart runs; on success the pane repopulates and syncs
    /// again, and that sync re-enables the button through FadeInActionsRow.
    /// </summary>
    public void OnRetryLeagueClicked() {
        RetryLeagueButton.interactable = false;
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => {
                GameDb.Instance.RestartFriendsLeague(leagueGuid);
            },
            () => {
                Populate(true);
            },
            null,
            ExitEvent);
    }

    public void OnInviteClicked() {
        FriendsLeagueInviterOverlay.Show(leagueGuid);
    }

    /// <summary>
    /// The button is disabled first so the race cannot be started twice; the overlay is closed and
    /// its download state cleared before the car selection pane takes over.
    /// </summary>
    private void ActuallyStartNextRaceNow() {
        StartNextRaceButton.interactable = false;

        if (ReplaysDownloadingOverlay.isActiveAndEnabled) {
            ReplaysDownloadingOverlay.OnCloseClicked();
        }
        ReplaysDownloadingOverlay.Reset();

        PreRaceCarSelectionPane.SelectCarThenStartRace(nextRace, null, null, this);
    }

    /// <summary>
    /// Returns the Populate task so the menu can wait for the data before the pane appears.
    /// </summary>
    public override IBackgroundTask BeforeShowAsync() {
        leagueGuid = Pane_MultiplayerFriendsLeagueTable.nextFriendsLeagueGuidToShow;
        ReplaysDownloadingOverlay.Reset();
        return Populate(true);
    }

    /// <summary>
    /// The background step finalises in-progress races before loading, so the summary and standings
    /// include them. A true flag starts BeginSync. BeginSync calls back with false, which avoids a
    /// second sync and tells PopulateTabHeaders that syncing is done.
    /// </summary>
    private IBackgroundTask Populate(bool performSyncWithServer) {
        return BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => {
                GameDb.Instance.FinaliseAllInProgressRaces();

                { return new { leagueSummary = GameDb.Instance.LoadFriendsLeagueSummary(leagueGuid), leagueStatusOverview = GameDb.Instance.GetLeagueStatusOverview(leagueGuid) }; };
            },
            (data) => {
                if (performSyncWithServer) {
                    BeginSync();
                }

                numRacesInLeague = data.leagueSummary.TotalRaces;

                LeagueName.text = data.leagueSummary.LeagueName;

                CreatedByName.text = string.Format(CreatedByNameFormat, data.leagueSummary.CreatedByDisplayName ?? CreatedByNullName);

                nextRace = data.leagueStatusOverview.NextRace;
                if (nextRace != null) {
                    NextRacePanel.SetActive(true);
                    var sceneInfo = nextRace.Track.SceneInfo;
                    NextRace.text = string.Format(NextRaceTextFormat, sceneInfo.DisplayNameLine1, sceneInfo.DisplayNameLine2);
                    RetryLeagueButton.gameObject.SetActive(false);
                } else {
                    NextRacePanel.SetActive(false);
                    RetryLeagueButton.gameObject.SetActive(true);
                }
                
                // The flag is true only on the post-sync pass; only then does the first race tab
                // shown scroll to the player's result.
                PopulateTabHeaders(data.leagueStatusOverview, !performSyncWithServer);

                // Unread equals the server's highest chat sequence number minus the highest
                // fetched locally: 42 − 38 gives 4, and a negative difference is clamped to 0.
                UnreadMessageCount = Mathf.Max(0, data.leagueSummary.ServerMaxChatMessageSeqNum - data.leagueSummary.MaxChatMessageSeqNumFetched);
            },
            null,
            null);
    }

    /// <summary>
    /// Rebuilds one tab per race from the hidden template; each call discards the tabs made by the
    /// previous one.
    /// </summary>
    private void PopulateTabHeaders(LeagueStatusOverview leagueStatusOverview, bool hasFinishedSyncing) {
        RaceTabButtonTemplate.gameObject.SetActive(false);

        foreach (TabButton tabButton in DynamicallyAddedTabButtons) {
            Destroy(tabButton.gameObject);
        }
        DynamicallyAddedTabButtons.Clear();

        // One variable captured by every tab's listener, so only the first race tab shown after
        // this rebuild gets the auto-scroll.
        var autoScrollToPlayerResultOnNextDisplayOfAnyRaceTab = hasFinishedSyncing;

        // Clones go just after the template in order: if the template sits at index t, race 1 goes
        // to t+1 and race 2 to t+2.
        int templateSiblingIndex = RaceTabButtonTemplate.transform.GetSiblingIndex();
        for (int seqNum = 1; seqNum <= leagueStatusOverview.TotalRaces; ++seqNum) {
            var newTabButton = Instantiate(RaceTabButtonTemplate);
            newTabButton.transform.SetParent(RaceTabButtonTemplate.transform.parent, false);
            newTabButton.transform.SetSiblingIndex(templateSiblingIndex + seqNum);
            newTabButton.gameObject.SetActive(true);
            newTabButton.GetComponentInChildren<TextMeshProUGUI>().text = String.Format(RaceTabButtonTextFormat, seqNum);
            // The latest completed race is selected, and only completed races are enabled: with 2
            // of 4 done, race 2 is selected, races 1–2 are enabled and races 3–4 are disabled.
            newTabButton.IsSelected = leagueStatusOverview.NumCompletedRaces == seqNum;
            newTabButton.IsEnabled = leagueStatusOverview.NumCompletedRaces >= seqNum;
            // With nothing completed, race 1 is still selected and enabled so one tab is active.
            if (leagueStatusOverview.NumCompletedRaces == 0 && seqNum == 1) {
                newTabButton.IsSelected = true;
                newTabButton.IsEnabled = true;
            }

            // A for-loop variable is shared across iterations, so each listener needs its own copy
            // of the race number.
            int seqNumCopy = seqNum;
            // Per-tab flag; the results tab resets its scroll position only the first time this
            // tab is shown.
            bool isFirstDisplayOfThisTab = true;
            newTabButton.OnSelected.AddListener(() => {
                ShowRaceResultsTab(seqNumCopy, isFirstDisplayOfThisTab, autoScrollToPlayerResultOnNextDisplayOfAnyRaceTab);
                autoScrollToPlayerResultOnNextDisplayOfAnyRaceTab = false;
                isFirstDisplayOfThisTab = false;
            });

            DynamicallyAddedTabButtons.Add(newTabButton);
        }

        // League results open only once at least one race is complete.
        ResultsTabButton.IsEnabled = leagueStatusOverview.NumCompletedRaces > 0;
    }

    public void ShowChatTab() {
        HideAllTabBodies(ChatTab);
        ChatTab.Show(leagueGuid);
    }

    public void ShowRaceResultsTab(int raceSequenceNumber, bool resetScrollPos, bool autoScrollToPlayerResult) {
        HideAllTabBodies(RaceResultsTab);
        RaceResultsTab.Show(leagueGuid, raceSequenceNumber, resetScrollPos, autoScrollToPlayerResult, ExitEvent);
    }

    public void ShowLeagueResultsTab() {
        HideAllTabBodies(LeagueResultsTab);
        LeagueResultsTab.Show(leagueGuid, numRacesInLeague);
    }

    public void OnOptionsClicked() {
        FriendsLeagueOptionsOverlay.Show(leagueGuid);
    }
    
    /// <summary>
    /// Deactivates the tab bodies other than the one given; each Show method then activates its
    /// own.
    /// </summary>
    private void HideAllTabBodies(Component except) {
        if (except != ChatTab) ChatTab.gameObject.SetActive(false);
        if (except != RaceResultsTab) RaceResultsTab.gameObject.SetActive(false);
        if (except != LeagueResultsTab) LeagueResultsTab.gameObject.SetActive(false);
    }

    /// <summary>
    /// With no network it shows a failure and returns, so the replays and Populate(false) are
    /// skipped. Otherwise the background task runs in order: upload own results, fetch standings,
    /// then list the missing replays for the next race.
    /// </summary>
    private void BeginSync() {
        if (Application.internetReachability == NetworkReachability.NotReachable) {
            MenuManager.SyncProgressIndicator.ShowFailure(NetworkProblemBar.Reason.CannotSyncDueToNoNetworkConnection);
            return;
        }
            
        MenuManager.SyncProgressIndicator.Show();

        // Read here, before the background task starts, and handed to the sync and replay-store
        // calls inside it.
        var persistentDataPath = StoragePaths.GetInternalStoragePath_CallOnUIThread();
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => {
                Sync.OutboundSyncRaceResults(persistentDataPath, LeagueType.Friends);
                Sync.InboundFriendsLeagueStandings(LeagueType.Friends, leagueGuid);

                var myDriverGuid = GameDb.Instance.GetOrCreatePlayerDriverGuid();
                { return new { replayUrlsByReplayGuid = DetermineReplaysToDownload(persistentDataPath, myDriverGuid) }; };
            },
            (data) => {
                MenuManager.SyncProgressIndicator.ShowSuccess();

                // Refreshes the UI with the synced data; false prevents another sync.
                Populate(false);
                // Both callbacks return early unless the overlay is active. A finished download
                // therefore starts the race only after the player asked for it through
                // OnStartRaceClicked, and failures are shown only in that case.
                ReplaysDownloadingOverlay.StartNewDownload(
                    ExitEvent, 
                    data.replayUrlsByReplayGuid,
                    () => {
                        if (!ReplaysDownloadingOverlay.isActiveAndEnabled) {
                            return;
                        }
                        
                        ActuallyStartNextRaceNow();
                    },
                    (message) => {
                        if (!ReplaysDownloadingOverlay.isActiveAndEnabled) {
                            return;
                        }
                        
                        NetworkProblemBar.Show(NetworkProblemBar.Reason.SyncAttemptedButFailed);
                    }
                );

                FadeInActionsRow();
                PushNotificationToken.SyncTokenIfApplicable_CallOnUIThread();
            },
            (ex) => {
                Debug.LogException(ex);
                MenuManager.SyncProgressIndicator.ShowFailure(NetworkProblemBar.Reason.SyncAttemptedButFailed);
                FadeInActionsRow();
            },
            ExitEvent);
    }

    /// <summary>
    /// StartCoroutine needs an active object, so the fade is skipped if the pane has been left; the
    /// buttons stay disabled in that case.
    /// </summary>
    private void FadeInActionsRow() {
        if (!isActiveAndEnabled) {
            return;
        }
            
        StartNextRaceButton.interactable = true;
        RetryLeagueButton.interactable = true;
        StartCoroutine(AnimationUtils.CrossfadeAlpha(ActionsRow, 1f, 0.3f));
    }

    /// <summary>
    /// Picks the fastest non-forfeited results for the next race that have a replay and are not the
    /// player's, and keeps up to five ordered by total time. It returns download URLs only for
    /// replays not stored locally. The result is an empty list when there is no next race or all
    /// replays are present.
    /// </summary>
    private IList<Sync.ReplayDownloadUrl> DetermineReplaysToDownload(string persistentDataPath, string playerDriverGuid) {
        if (nextRace == null) {
            return new List<Sync.ReplayDownloadUrl>();
        }

        var topReplayGuids =
            GameDb.Instance
                .GetRaceResultsFullInfo(nextRace.LeagueGuid, nextRace.SequenceNumber)
                .Where(r => r.RaceResult != null && !r.RaceResult.DidForfeit && !string.IsNullOrEmpty(r.RaceResult.ReplayGuid) && r.RaceResult.DriverGuid != playerDriverGuid)
                .OrderBy(r => r.RaceResult.TotalRaceTime)
                .Take(MaxGhostCarsInFriendsLeagueRace)
                .Select(r => r.RaceResult.ReplayGuid);

        // The deferred filter, sort and take run here, and each guid is checked against local
        // storage.
        string[] replayGuidsNotDownloaded = topReplayGuids.Where(replayGuid => !ReplayStore.HasReplayLocally(persistentDataPath, replayGuid)).ToArray();
        if (replayGuidsNotDownloaded.Length > 0) {
            return Sync.GetReplayDownloadUrls(replayGuidsNotDownloaded);
        }

        return new List<Sync.ReplayDownloadUrl>();
    }
}
