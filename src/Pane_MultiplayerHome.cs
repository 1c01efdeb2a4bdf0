/*
 * Drives the multiplayer home pane. Before showing, a background task finalises in-progress races
 * and loads the player, the first page of friends leagues, rank infos, recent invites and unlocked
 * tracks; the completion callback then fills the UI. League rows are clones of an inactive
 * template whose parent is the list container. "Show more" pages onward, using the bottom row's
 * last-opened ticks as a cursor. Every non-empty batch of rows starts a network sync, and after it
 * succeeds the same rows are repopulated in place from the local database.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Pane_MultiplayerHome : MenuPaneBase
{
    /// <summary>
    /// Invite count with a plural suffix: 1 gives "1 &lt;size=14&gt;invite&lt;/size&gt;" and 3
    /// gives "3 &lt;size=14&gt;invites&lt;/size&gt;".
    /// </summary>
    private const string InvitesReceivedTextFormat = "{0} <size=14>invite{1}</size>";
    /// <summary>
    /// Page size for each summary load; the load reports through enableShowMoreButton whether more
    /// leagues remain.
    /// </summary>
    private const int LeaguesPerPage = 10;

    public FriendsLeagueCreator FriendsLeagueCreator;
    public NationalityService NationalityService;
    public Image PlayerFlag;
    public TextMeshProUGUI PlayerNameLabel;
    public FriendsLeagueSummaryItem FriendsLeagueItemTemplate;
    public GameObject ShowMoreButtonContainer;
    public GameObject FriendsLeagueNoneYetLabel;
    public ScrollRect FriendsLeagueScrollRect;
    public NetworkProblemBar NetworkProblemBar;
    public GameObject InvitesReceivedButtonHolder;
    public TextMeshProUGUI InvitesReceivedButtonLabel;
    public FriendsLeagueInviteReceiver FriendsLeagueInviteReceiver;
    
    /// <summary>
    /// Paging cursor: the last-opened ticks of the bottom row of the latest batch that reported
    /// more to load.
    /// </summary>
    private long bottomFriendsLeagueLastOpenedDateTicks;
    /// <summary>
    /// Invites from the last non-empty refresh; null once a refresh finds none.
    /// </summary>
    private IList<InviteReceived> invitesReceived;
    /// <summary>
    /// Null until the BeforeShowAsync completion assigns it; OnTrackUnlocked adds to it and the
    /// league creator receives it.
    /// </summary>
    private Dictionary<string, TrackInfo> unlockedTracksBySku;

    public void OnBackClick()
    {
        this.MenuManager.ShowPane(this.MenuManager.Panes.Pane_GameMode);
    }

    public void OnJoinGlobalLeagueClicked()
    {
        this.NetworkProblemBar.Show(NetworkProblemBar.Reason.FeatureDisabled);
    }

    public void OnEditDriverNameClicked()
    {
        var panel = (Pane_NameEntry)this.MenuManager.Panes.Pane_NameEntry;
        panel.ShowThenReturnToPane(this, this);
    }

    public void OnCreateFriendsLeagueClicked()
    {
        // The creator gets the shared dictionary plus a callback that adds each newly unlocked
        // track to it.
        this.FriendsLeagueCreator.Show(this.unlockedTracksBySku, this.OnTrackUnlocked);
    }

    public void OnReceivedInvites()
    {
        // Load data in background thread.
        BackgroundWorker.Instance.ExecuteBackgroundTask<IList<InviteReceived>>(
            () =>
            {
                return GameDb.Instance.InviteGetMostRecentReceived(50);
            },
            invitesReceived =>
            {
                this.RefreshInvitesDisplay(invitesReceived);
            });
    }

    public void OnTrackUnlocked(TrackInfo trackInfo)
    {
        // Tracks without a SKU are ignored, and a SKU already present is skipped, so Add never
        // meets a duplicate key.
        if (trackInfo.UnlockableItemSkuOrNull != null && !this.unlockedTracksBySku.ContainsKey(trackInfo.UnlockableItemSkuOrNull))
        {
            this.unlockedTracksBySku.Add(trackInfo.UnlockableItemSkuOrNull, trackInfo);
        }
    }

    private void RefreshInvitesDisplay(IList<InviteReceived> invitesReceived)
    {
        // Null and empty lists both hide the button and clear the cached invites.
        if (invitesReceived != null && invitesReceived.Count > 0)
        {
            this.InvitesReceivedButtonLabel.text = string.Format(InvitesReceivedTextFormat, invitesReceived.Count, invitesReceived.Count == 1 ? string.Empty : "s");
            this.InvitesReceivedButtonHolder.gameObject.SetActive(true);
            this.invitesReceived = invitesReceived;
        }
        else
        {
            this.invitesReceived = null;
            this.InvitesReceivedButtonHolder.gameObject.SetActive(false);
        }
    }

    public void OnShowInvitesClicked()
    {
        // If the cache is empty, the button is hidden instead of opening an empty invite list.
        if (this.invitesReceived != null && this.invitesReceived.Count > 0)
        {
            this.FriendsLeagueInviteReceiver.Show(this.invitesReceived);
        }
        else
        {
            this.RefreshInvitesDisplay(null);
        }
    }

    /// <summary>
    /// Reloads the first page as BeforeShowAsync does, but does not finalise races, load tracks or
    /// update the player's flag and name.
    /// </summary>
    public void RefreshFriendsLeagueData()
    {
        // Load data in background thread.
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                bool enableShowMoreButton;
                var friendsLeaguesSummary = GameDb.Instance.LoadAllFriendsLeaguesSummaries(LeaguesPerPage, out enableShowMoreButton);
                
                var friendsLeagueGuids = friendsLeaguesSummary.Select(x => x.LeagueGuid).ToArray();
                var playerDriver = GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
                var playerRankInfos = GameDb.Instance.LoadAllPlayerRankInfos(friendsLeagueGuids, playerDriver.DriverGuid);

                return new
                {
                    friendsLeaguesSummary = friendsLeaguesSummary,
                    playerRankInfos = playerRankInfos,
                    enableShowMoreButton = enableShowMoreButton,
                    invitesReceived = GameDb.Instance.InviteGetMostRecentReceived(50),
                };
            },
            data =>
            {
                this.ClearAndPopulateFriendsLeagueList(data.friendsLeaguesSummary, data.playerRankInfos, data.enableShowMoreButton);
                this.RefreshInvitesDisplay(data.invitesReceived);
            });
    }

    public override IBackgroundTask BeforeShowAsync()
    {
        // Hidden until the load reports whether more leagues exist.
        this.ShowMoreButtonContainer.SetActive(false);

        // Load data in a background thread, then apply to UI when complete.
        return BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                // Runs first, so the summaries and ranks below are read only after in-progress
                // races are finalised.
                GameDb.Instance.FinaliseAllInProgressRaces();
                
                bool enableShowMoreButton;
                var friendsLeaguesSummary = GameDb.Instance.LoadAllFriendsLeaguesSummaries(LeaguesPerPage, out enableShowMoreButton);
                
                var friendsLeagueGuids = friendsLeaguesSummary.Select(x => x.LeagueGuid).ToArray();
                var playerDriver = GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
                var playerRankInfos = GameDb.Instance.LoadAllPlayerRankInfos(friendsLeagueGuids, playerDriver.DriverGuid);

                return new
                {
                    playerDriver = playerDriver,
                    friendsLeaguesSummary = friendsLeaguesSummary,
                    playerRankInfos = playerRankInfos,
                    enableShowMoreButton = enableShowMoreButton,
                    invitesReceived = GameDb.Instance.InviteGetMostRecentReceived(50),
                    unlockedTracksBySku = Tracks.GetKnownUnlockedTracksBySku(),
                };
            },
            data =>
            {
                this.unlockedTracksBySku = data.unlockedTracksBySku;

                // If the country code matches no nationality, the existing flag sprite is left in
                // place.
                var nationality = this.NationalityService.TryFindByCountryCode(data.playerDriver.Nationality);
                if (nationality != null)
                {
                    this.PlayerFlag.sprite = nationality.FlagHires;
                }
            
                this.PlayerNameLabel.text = data.playerDriver.DisplayName;
                this.ClearAndPopulateFriendsLeagueList(data.friendsLeaguesSummary, data.playerRankInfos, data.enableShowMoreButton);
                this.RefreshInvitesDisplay(data.invitesReceived);

                // These run in the completion callback, alongside the UI updates, not in the
                // background work.
                AnalyticsService.RecordEnteredMultiplayerHomeScreen(data.playerDriver.DriverGuid, data.invitesReceived);
                PushNotificationToken.SyncTokenIfApplicable_CallOnUIThread();
            });
    }

    public void OnShowMoreFriendsLeaguesClicked()
    {
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                bool enableShowMoreButton;
                // This overload also takes the stored bottom-row ticks as the paging cursor.
                var friendsLeaguesSummary = GameDb.Instance.LoadAllFriendsLeaguesSummaries(LeaguesPerPage, bottomFriendsLeagueLastOpenedDateTicks, out enableShowMoreButton);

                var friendsLeagueGuids = friendsLeaguesSummary.Select(x => x.LeagueGuid).ToArray();
                var playerDriver = GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
                var playerRankInfos = GameDb.Instance.LoadAllPlayerRankInfos(friendsLeagueGuids, playerDriver.DriverGuid);

                return new
                {
                    friendsLeaguesSummary = friendsLeaguesSummary,
                    playerRankInfos = playerRankInfos,
                    enableShowMoreButton = enableShowMoreButton,
                };
            },
            data =>
            {
                // Appends to the list rather than clearing it, so rows already shown stay.
                this.AppendFriendsLeagueListItems(data.friendsLeaguesSummary, data.playerRankInfos, data.enableShowMoreButton);
            });
    }

    private void ClearAndPopulateFriendsLeagueList(
        IList<FriendsLeaguesSummary> friendsLeaguesSummary,
        IDictionary<string, PlayerRankInfo> playerRankInfos,
        bool enableShowMoreButton)
    {
        // Clear existing leagues, so that refresh gets the latest sorted order.
        var leagueListContainer = this.FriendsLeagueItemTemplate.transform.parent;
        var templateGameObject = this.FriendsLeagueItemTemplate.gameObject;
        // Deactivating the template keeps it out of view and out of FindFriendsLeagueSummaryItem,
        // which only matches active rows.
        templateGameObject.SetActive(false);
        // Destroy is deferred to the end of the frame, so childCount stays the same during this
        // loop and GetChild(i) stays valid.
        for (var i = 0; i < leagueListContainer.childCount; ++i)
        {
            var childGameObject = leagueListContainer.GetChild(i).gameObject;
            if (childGameObject != templateGameObject)
            {
                Destroy(childGameObject);
            }
        }

        this.AppendFriendsLeagueListItems(friendsLeaguesSummary, playerRankInfos, enableShowMoreButton);
        // The "none yet" label depends only on this first page, so it is shown when that page is
        // empty.
        FriendsLeagueNoneYetLabel.SetActive(friendsLeaguesSummary.Count == 0);

        StartCoroutine(AnimationUtils.AnimateScrollBarToPosition(this.FriendsLeagueScrollRect, 1, duration: 0.5f));
    }

    private void AppendFriendsLeagueListItems(
        IList<FriendsLeaguesSummary> friendsLeaguesSummary,
        IDictionary<string, PlayerRankInfo> playerRankInfos,
        bool enableShowMoreButton)
    {
        var leagueListContainer = this.FriendsLeagueItemTemplate.transform.parent;
        var templateGameObject = this.FriendsLeagueItemTemplate.gameObject;

        foreach (var leagueInfo in friendsLeaguesSummary)
        {
            var item = Instantiate(templateGameObject);
            var itemRectTransform = item.GetComponent<RectTransform>();
            
            // Passing false keeps the template's local layout values instead of preserving the
            // clone's world position.
            itemRectTransform.SetParent(leagueListContainer, false);
            item.SetActive(true);

            PlayerRankInfo playerRankInfo = null;
            // A league with no rank entry passes null, which Populate shows as a dash with no
            // competitors.
            playerRankInfos.TryGetValue(leagueInfo.LeagueGuid, out playerRankInfo);

            item.GetComponent<FriendsLeagueSummaryItem>().Populate(leagueInfo, playerRankInfo);
        }

        // Show "Show More" button if not all items have been loaded.
        this.ShowMoreButtonContainer.SetActive(enableShowMoreButton);
        // The cursor moves only when more remain and the batch is not empty; otherwise the
        // previous value is kept.
        if (enableShowMoreButton && friendsLeaguesSummary.Count > 0)
        {
            this.bottomFriendsLeagueLastOpenedDateTicks = friendsLeaguesSummary[friendsLeaguesSummary.Count - 1].LastOpenedClientDateTicks;
        }

        // Each non-empty batch syncs only its own league guids.
        if (friendsLeaguesSummary.Count > 0)
        {
            this.BeginSync(friendsLeaguesSummary.Select(x => x.LeagueGuid).ToArray());
        }
    }

    private void BeginSync(string[] leagueGuids)
    {
        // With no network, the sync is not attempted and a failure is shown at once.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            MenuManager.SyncProgressIndicator.ShowFailure(NetworkProblemBar.Reason.CannotSyncDueToNoNetworkConnection);
        }
        else
        {
            MenuManager.SyncProgressIndicator.Show();

            // Invoke on UI thread to ensure it's not executed after an application shutdown.
            var persistentDataPath = StoragePaths.GetInternalStoragePath_CallOnUIThread();
            
            // Race results are sent first, then standings for these guids are fetched. On success
            // the rows are refreshed from the local database; on an exception it is logged and a
            // sync failure is shown.
            BackgroundWorker.Instance.ExecuteBackgroundTask(
                () =>
                {
                    Sync.OutboundSyncRaceResults(persistentDataPath, LeagueType.Friends);
                    Sync.InboundMultipleFriendsLeagueStandings(LeagueType.Friends, leagueGuids);
                },
                () =>
                {
                    MenuManager.SyncProgressIndicator.ShowSuccess();
                    this.RefreshExistingRowsFromLocalDb(leagueGuids);
                },
                ex =>
                {
                    Debug.LogException(ex);
                    MenuManager.SyncProgressIndicator.ShowFailure(NetworkProblemBar.Reason.SyncAttemptedButFailed);
                },
                this.ExitEvent);
        }
    }

    /// <summary>
    /// Reloads summaries and ranks for exactly these guids and repopulates the matching rows in
    /// place. It does not reorder or add rows, and leagues with no row are skipped.
    /// </summary>
    private void RefreshExistingRowsFromLocalDb(string[] leagueGuids)
    {
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                var playerDriver = GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
                return new
                {
                    friendsLeagueSummary = GameDb.Instance.LoadAllFriendsLeaguesSummaries(leagueGuids),
                    playerRankInfos = GameDb.Instance.LoadAllPlayerRankInfos(leagueGuids, playerDriver.DriverGuid),
                };
            },
            data =>
            {
                foreach (var leagueInfo in data.friendsLeagueSummary)
                {
                    var friendsLeagueSummaryItem = this.FindFriendsLeagueSummaryItem(leagueInfo.LeagueGuid);
                    if (friendsLeagueSummaryItem != null)
                    {
                        PlayerRankInfo playerRankInfo = null;
                        data.playerRankInfos.TryGetValue(leagueInfo.LeagueGuid, out playerRankInfo);
                        
                        friendsLeagueSummaryItem.Populate(leagueInfo, playerRankInfo);
                    }
                }
            });
    }

    /// <summary>
    /// Scans the container's children from last to first, skipping inactive ones, including the
    /// template. It returns the first active row whose guid matches, or null if none does.
    /// </summary>
    private FriendsLeagueSummaryItem FindFriendsLeagueSummaryItem(string leagueGuid)
    {
        var leagueListContainer = this.FriendsLeagueItemTemplate.transform.parent;

        for (var i = leagueListContainer.childCount - 1; i >= 0; --i)
        {
            var childTransform = leagueListContainer.GetChild(i);
            if (childTransform != null)
            {
                var childGameObject = childTransform.gameObject;
                if (childGameObject.activeSelf)
                {
                    var item = childGameObject.GetComponent<FriendsLeagueSummaryItem>();
                    if (item != null && item.LeagueGuid == leagueGuid)
                    {
                        return item;
                    }
                }
            }
        }

        return null;
    }
}
