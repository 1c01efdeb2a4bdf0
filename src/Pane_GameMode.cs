/*
 * Drives the game-mode menu: it refreshes an invite bubble, a start-here hint and the quick race
 * button from the local database, and routes each mode button to its next pane. Database reads run
 * on BackgroundWorker, and their results are applied in a callback. Every mode navigation first
 * makes sure a player driver exists, sending the player through name entry when none is found. A
 * single flag, cleared only in BeforeShowAsync, locks out further clicks once a redirect has
 * begun.
 */
using LinqUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Pane_GameMode : MenuPaneBase
{
    /// <summary>
    /// Rich-text templates put the inviter name and league name in yellow; the second template
    /// appends the count of further invites when there is more than one.
    /// </summary>
    private const string InviteReceivedBubbleTextFormat = "<#ffff55>{0}</color> invited you to <#ffff55>{1}</color>";
    private const string InviteReceivedBubbleMoreTextFormat = " (+ {0} more)";

    public RectTransform StartOnGlobalMultiplayerBubble;
    public RectTransform InviteReceivedBubble;
    public TextMeshProUGUI InviteReceivedLabel;
    public Button SinglePlayerButton;
    public Button GlobalMultiplayerButton;
    public Button FriendsMultiplayerButton;
    public Button QuickRaceButton;

    public Pane_QuickRace QuickRacePane;
    public GameModeMoreStuffOverlay GameModeMoreStuffOverlay;

    public NetworkProblemBar NetworkProblemBar;

    /// <summary>
    /// Set true as soon as a mode starts an async redirect; each click handler returns early while
    /// it is set, so repeated taps cannot queue several redirects.
    /// </summary>
    private bool isWaitingForAsyncActionBeforeExiting;

    public DebugOverlayLauncher DebugOverlayLauncherInstance;

    public override IBackgroundTask BeforeShowAsync()
    {
        // The flag and the button states are restored here because the handlers leave them locked
        // and disabled when the pane is exited.
        isWaitingForAsyncActionBeforeExiting = false;

        SinglePlayerButton.interactable = true;
        GlobalMultiplayerButton.interactable = true;
        FriendsMultiplayerButton.interactable = true;

        // Both bubbles start hidden and are shown again, if needed, by the refresh callback.
        InviteReceivedBubble.gameObject.SetActive(false);
        StartOnGlobalMultiplayerBubble.gameObject.SetActive(false);

        DebugOverlayLauncherInstance.Reset();
        return RefreshDisplay();
    }

    public void SinglePlayer()
    {
        if (isWaitingForAsyncActionBeforeExiting)
        {
            return;
        }

        SinglePlayerButton.interactable = false;
        EnsureHasCreatedDriverThenRedirectTo(MenuManager.Panes.Pane_SinglePlayerLeaguesList, false);        
    }

    public void GlobalMultiplayer()
    {
        if (isWaitingForAsyncActionBeforeExiting)
        {
            return;
        }

        GlobalMultiplayerButton.interactable = false;

        // Set before the database query, not only inside EnsureHasCreatedDriverThenRedirectTo, so
        // clicks are blocked while the query is still running.
        isWaitingForAsyncActionBeforeExiting = true;

        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => GameDb.Instance.HasGlobalMultiplayerLeagueWithSomeRaceStarted(),
            hasStartedAtLeastOneRaceInLeague =>
            {
                // A league with at least one started race leads to the league home pane; otherwise
                // the player goes to Pane_GlobalMultiplayerLevelStarting.
                var menu = hasStartedAtLeastOneRaceInLeague
                    ? MenuManager.Panes.Pane_GlobalMultiplayerHome
                    : MenuManager.Panes.Pane_GlobalMultiplayerLevelStarting;

                EnsureHasCreatedDriverThenRedirectTo(menu, true);
            }
        );
    }

    public void FriendsMultiplayer()
    {
        if (isWaitingForAsyncActionBeforeExiting)
        {
            return;
        }

        FriendsMultiplayerButton.interactable = false;
        EnsureHasCreatedDriverThenRedirectTo(MenuManager.Panes.Pane_MultiplayerHome, true);        
    }

    public void QuickRace()
    {
        if (isWaitingForAsyncActionBeforeExiting)
        {
            return;
        }

        // Opens the quick race pane directly, without the driver check and without locking the
        // other buttons.
        QuickRacePane.ShowAndResetState();
    }

    public void OpenMoreStuffMenu()
    {
        if (isWaitingForAsyncActionBeforeExiting)
        {
            return;
        }

        MenuManager.ShowModalOverlay(GameModeMoreStuffOverlay);
    }

    private void EnsureHasCreatedDriverThenRedirectTo(MenuPaneBase nextMenu, bool requireMultiplayerEnabled)
    {
        isWaitingForAsyncActionBeforeExiting = true;

        // Loads the driver off the main thread; requireMultiplayerEnabled is passed through to
        // both LoadPlayerDriver and the name entry pane.
        BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled), playerDriver =>
        {
            AnalyticsService.RecordEnteredGameModePane(playerDriver != null ? playerDriver.DriverGuid : null);

            GameServiceUtil.TryConnect(() =>
            {
                // Runs inside TryConnect's callback, whether or not a driver exists.
                UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();

                if (playerDriver == null)
                {
                // With no driver yet, name entry is shown with the target pane, this pane and the
                // logged-in display name if there is one.
                Pane_NameEntry nameEntryPane = (Pane_NameEntry)MenuManager.Panes.Pane_NameEntry;
                    nameEntryPane.ShowThenReturnToPane(nextMenu, this, requireMultiplayerEnabled, GameServiceUtil.TryGetLoggedInPublicDisplayName());
                }
                else
                {
                    MenuManager.ShowPane(nextMenu);
                }
            });
        });
    }

    public void OnReceivedInvites()
    {
        // The returned task is not kept; the bubbles update whenever the background read
        // completes.
        RefreshDisplay();
    }

    private IBackgroundTask RefreshDisplay()
    {
        return BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
        {
            var dbExists = GameDb.Instance.DatabaseExists();
            // Without a database, no race counts as started and there are no invites, so the quick
            // race button and the invite bubble stay hidden.
            var hasStarted = dbExists ? GameDb.Instance.HasStartedAtLeastOneRace() : false;
            // At most 50 invites are read, and only the first entry is named in the bubble.
            var invitesReceived = dbExists ? GameDb.Instance.InviteGetMostRecentReceived(50) : null;

            return new
            {
                invitesReceived = invitesReceived,
                hasStartedAtLeastOneRace = hasStarted
            };
        },
            data =>
            {
                if (data.invitesReceived != null && data.invitesReceived.Count > 0)
                {
                    var first = data.invitesReceived[0];
                    // Falls back to "???" when the invite carries no inviter.
                    var inviterName = first.InfoFromJson.inviterOrNull != null ? first.InfoFromJson.inviterOrNull.displayName : "???";

                    InviteReceivedLabel.text = string.Format(InviteReceivedBubbleTextFormat, inviterName, first.InfoFromJson.leagueInfo.leagueName);

                    // For example, three invites name the first inviter and append " (+ 2 more)",
                    // while a single invite appends nothing.
                    var numMoreInvites = data.invitesReceived.Count - 1;
                    if (numMoreInvites > 0)
                    {
                        InviteReceivedLabel.text = InviteReceivedLabel.text + string.Format(InviteReceivedBubbleMoreTextFormat, numMoreInvites);
                    }

                    InviteReceivedBubble.gameObject.SetActive(true);
                }
                else
                {
                    InviteReceivedBubble.gameObject.SetActive(false);
                }

                QuickRaceButton.gameObject.SetActive(data.hasStartedAtLeastOneRace);

                // Reads the invite bubble state set just above, so this line must stay after it;
                // the hint appears only when there is no invite bubble and no global multiplayer
                // race has been started.
                var shouldShowStartOnGlobalMultiplayerBubble = !InviteReceivedBubble.gameObject.activeSelf && !UnityPrefs.HasStartedAnyGlobalMultiplayerRace;
                StartOnGlobalMultiplayerBubble.gameObject.SetActive(shouldShowStartOnGlobalMultiplayerBubble);
            });
    }
}
