/*
 * Modal overlay that pages through league leaderboards and lets the player share the current one.
 * Show stores the leagues in reverse order, selects the initial one and calls Populate to build
 * the lines, the separator, the share caption and the scroll position. Left and right clicks run a
 * slide-out, repopulate, slide-in coroutine, and clicks made during an animation are queued in
 * outstandingMovements. Sharing asks GlobalMultiplayer for share data on a background task, then
 * posts it to Facebook, Twitter or the native share sheet. The shareIsInProgress and
 * animationIsInProgress flags block each other and block closing the overlay.
 */
using System.Collections;
using System.Collections.Generic;
using LinqUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GlobalMultiplayerLeaderboardsOverlay : MenuPaneBase {
    private const string ShareDriverRankLabelFormat = "You're the <color=#ffffff>{0}</color> best driver in <color=#ffffff>{1}</color>";
    private const string ShareDriverRankLabelWorldwideFormat = "You're the <color=#ffffff>{0}</color> best driver <color=#ffffff>worldwide</color>";

    public TextMeshProUGUI TitleLabel;
    public GlobalMultiplayerHome_LeaderboardLine LeaderboardLineTemplate;
    public GameObject LineSeparator;
    public Button MoveLeftButton;
    public Button MoveRightButton;
    public ScrollRect LinesScrollRect;
    public VerticalLayoutGroup AnimatableLinesContainer;
    public RectTransform[] ItemsToSlideOnNavigation;
    public GameObject ShareDriverRankContainer;
    public TextMeshProUGUI ShareDriverRankLabel;
    public Button ShareFacebookButton;
    public Button ShareTwitterButton;
    public Button ShareNativeButton;
    public NetworkProblemBar NetworkProblemBar;

    private int currentLeagueIndex;
    private IList<GlobalMultiplayer.GlobalMultiplayerLeaderboard> leaderboardsData;
    private bool animationIsInProgress;
    private bool shareIsInProgress;
    /// <summary>
    /// Net count of league moves requested while an animation runs: +1 per right click and -1 per
    /// left click, so clicks in opposite directions cancel out.
    /// </summary>
    private int outstandingMovements = 0;
    private string playerDriverGuid;
    
    public void OnMoveLeaguesClicked(int direction) {
        // While a share is pending, move clicks are dropped rather than queued.
        if (shareIsInProgress) return;

        if (!animationIsInProgress) {
            animationIsInProgress = true;
            // The index is clamped before the animation starts, so a click at either end still
            // plays the slide but shows the same league again.
            currentLeagueIndex = Mathf.Clamp(currentLeagueIndex + direction, 0, leaderboardsData.Count - 1);
            UpdateNavigationButtonsEnablement();
            StartCoroutine(AnimateThenPopulate(direction));
        } else {
            // Record a request to move leagues while we are still working in the background
            outstandingMovements += direction;
        }
    }

    public void Show(string playerDriverGuid, GlobalMultiplayer.GlobalMultiplayerLeaderboard[] leaderboardsData,
        GlobalMultiplayer.GlobalMultiplayerLeaderboard initialLeaderboard, bool isAutoShow) {
        // Store date of _display_ rather than date of receipt because the user can delay us displaying the leaderboards
        UnityPrefs.LastShowedGlobalMultiplayerLeaderboardsDateTicks = NumericUtils.GetClientDateNowJavaScriptTicks();

        MenuManager.ShowModalOverlay(this);
        this.playerDriverGuid = playerDriverGuid;
        // The array is reversed, so index 0 is its last element; currentLeagueIndex refers to this
        // reversed list.
        this.leaderboardsData = leaderboardsData.Reverse().ToList();
        currentLeagueIndex = this.leaderboardsData.IndexOf(initialLeaderboard);
        outstandingMovements = 0;

        Populate();
        UpdateNavigationButtonsEnablement();
        SetAllShareButtonsEnablement(true);

        if (!isAutoShow) AnalyticsService.RecordEnteredGlobalMultiplayerLeaderboard(playerDriverGuid);
    }

    private void Populate() {
        // The separator is taken out of the lines' parent while the lines are mapped onto the
        // template's siblings, then put back afterwards.
        LineSeparator.transform.SetParent(null, false);

        var league = leaderboardsData[currentLeagueIndex];
        TitleLabel.text = league.name;
        var playerRowIndex = 0;
        int? playerRank = null;
        int? prevLineRank = null;
        GlobalMultiplayerHome_LeaderboardLine showSeparatorAbove = null;
        CollectionUtils.MapCollectionToTemplateSiblings(league.lines, LeaderboardLineTemplate, (index, data, ui) => {
            ui.Populate(data, true);
            if (data.isPlayer) {
                playerRowIndex = index;
                playerRank = data.rank;
            }
            // A gap is a rank more than one above the previous line's rank. With ranks 10 then 25,
            // the separator goes above the rank-25 line. Lines without a rank never make a gap,
            // and if there are several gaps only the last one gets the separator.
            if (prevLineRank.HasValue && data.rank.HasValue && data.rank.Value > prevLineRank.Value + 1) {
                showSeparatorAbove = ui;
            }
            prevLineRank = data.rank;
        });

        ShareDriverRankContainer.gameObject.SetActive(playerRank != null);
        if (playerRank != null) {
            // Rank 1 is shown as "#1"; any other rank is the number plus its ordinal suffix. World
            // leagues use the "worldwide" caption, and every other type puts the league name in
            // the caption.
            ShareDriverRankLabel.text = string.Format(league.type == "world" ? ShareDriverRankLabelWorldwideFormat : ShareDriverRankLabelFormat,
                playerRank.Value == 1 ? "#1" : playerRank.Value.ToString() + NumericUtils.GetOrdinalSuffixForArrayIndex(playerRank.Value), league.name);
        }

        LineSeparator.transform.SetParent(LeaderboardLineTemplate.transform.parent, false);
        if (showSeparatorAbove != null) {
            LineSeparator.SetActive(true);
            // Giving the separator the flagged line's sibling index pushes that line down one
            // place, so the separator sits directly above it.
            LineSeparator.transform.SetSiblingIndex(showSeparatorAbove.transform.GetSiblingIndex());
        } else {
            LineSeparator.SetActive(false);
        }

        AnimatableLinesContainer.gameObject.SetActive(true);
        // Layout is forced before the scroll position is set so that the rebuilt lines already
        // have their sizes.
        Canvas.ForceUpdateCanvases();

        // Show relative position for player who isn't close to rank 1
        var showPlayerInCenter = playerRowIndex > league.lines.Length * 0.75f;
        // With 20 lines, a player at index 16 (above 15) scrolls the view to the bottom (0). A
        // player at index 15 or lower leaves it at the top (1).
        LinesScrollRect.verticalNormalizedPosition = showPlayerInCenter ? 0 : 1;
    }

    private void UpdateNavigationButtonsEnablement() {
        MoveLeftButton.interactable = currentLeagueIndex > 0;
        MoveRightButton.interactable = currentLeagueIndex < leaderboardsData.Count - 1;
    }
        
    private IEnumerator AnimateThenPopulate(int direction) {
        // Start animation stage 1
        ShareDriverRankLabel.CrossFadeAlpha(0, 0.15f, true);
        Coroutine slideCoroutine = null;
        // Every item slides 200 units left when moving right, or right when moving left, all with
        // the same duration. Only the last coroutine is awaited, which is enough because they all
        // end together.
        foreach (var itemToSlide in ItemsToSlideOnNavigation) {
            slideCoroutine = StartCoroutine(AnimationUtils.SlideToOffsetAndHide(itemToSlide, Vector2.left * 200 * direction, 0.15f, new AnimationUtils.Tweening(AnimationUtils.easeInCubic)));
        }
        if (slideCoroutine != null) yield return slideCoroutine;

        // Populate while invisible
        Populate();

        // Start animation stage 2 (maintain direction in which item is sliding)
        ShareDriverRankLabel.CrossFadeAlpha(1, 0.25f, true);
        foreach (var itemToSlide in ItemsToSlideOnNavigation) {
            // Items come back in from the opposite side, so the motion keeps going the same way.
            slideCoroutine = StartCoroutine(AnimationUtils.SlideFromOffsetAndShow(itemToSlide, -Vector2.left * 200 * direction, 0.25f, new AnimationUtils.Tweening(AnimationUtils.easeOutCubic)));
        }
        if (slideCoroutine != null) yield return slideCoroutine;

        // The flag is cleared before queued moves are handled so that the call to
        // OnMoveLeaguesClicked below starts a new animation instead of queuing again.
        animationIsInProgress = false;

        // If there are other movement requests outstanding, handle those
        if (outstandingMovements != 0) {
            // Queued moves are handled one step at a time. With +2 queued, one move right runs now
            // and +1 is left for the next run of this coroutine.
            var nextMovementDirection = outstandingMovements > 0 ? 1 : -1;
            outstandingMovements -= nextMovementDirection;
            OnMoveLeaguesClicked(nextMovementDirection);
        }
    }

    public override bool CanExitNow() {
        return !animationIsInProgress && !shareIsInProgress;
    }

    public void OnShareFacebookClicked() {
        OnShareLeaderboardClicked(ShareFacebookButton, Invite.InviteDestination.FacebookFeed);
    }

    public void OnShareTwitterClicked() {
        OnShareLeaderboardClicked(ShareTwitterButton, Invite.InviteDestination.Twitter);
    }

    public void OnShareNativeClicked() {
        OnShareLeaderboardClicked(ShareNativeButton, Invite.InviteDestination.NativeShare);
    }

    private void CreateLeaderboardShareThenCallBackOnUIThread(GlobalMultiplayer.GlobalMultiplayerLeaderboard leaderboard, GlobalMultiplayer.ShareLeaderboardImageFormat imageFormat, System.Action<GlobalMultiplayer.ShareLeaderboardResponse> callback) {
        // ShareLeaderboard runs as a background task and only the league type and image format are
        // sent. On success the destination-specific callback runs. On error the problem bar is
        // shown and the share flag and buttons are reset, so the player can try again.
        BackgroundWorker.Instance.ExecuteBackgroundTask(() => GlobalMultiplayer.ShareLeaderboard(leaderboard.type, imageFormat), 
            (data) => {
                callback(data);
            },
            (error) => {
                Debug.LogError(error);
                NetworkProblemBar.Show(NetworkProblemBar.Reason.CannotConnect);
                EndShareProcess();
            });
    }

    private void OnShareLeaderboardClicked(Button buttonClicked, Invite.InviteDestination destination) {
        // A share cannot start during a league animation or another share. Only the clicked button
        // is disabled, but the flag check blocks the other two.
        if (shareIsInProgress || animationIsInProgress) return;
        shareIsInProgress = true;
        buttonClicked.interactable = false;
        var leaderboardToShare = leaderboardsData[currentLeagueIndex];
        switch (destination)
        {
            case Invite.InviteDestination.FacebookFeed:
                // Facebook takes an image URL, while Twitter and the native share sheet take
                // base64 image data that is turned into a texture.
                CreateLeaderboardShareThenCallBackOnUIThread(leaderboardToShare, GlobalMultiplayer.ShareLeaderboardImageFormat.url, (shareData) => {
                    FacebookPoster.PostToFeed(shareData.linkUrl, shareData.linkName, shareData.linkCaption, shareData.linkDescription, shareData.imageUrl, (result) => {
                        EndShareProcess();
                        if (!string.IsNullOrEmpty(result.error)) {
                            Debug.LogError(result.error);
                            NetworkProblemBar.Show(NetworkProblemBar.Reason.FacebookError);
                        }

                        // Analytics are recorded only when the post was sent or failed with an
                        // error, so a post dismissed with no error is not recorded.
                        if (result.didSend || !string.IsNullOrEmpty(result.error)) AnalyticsService.RecordSharedGlobalMultiplayerLeaderboard(playerDriverGuid, leaderboardToShare, "facebook", result.didSend);
                        if (Application.isEditor) Debug.Log(shareData.imageUrl);
                    });
                });
                break;

            case Invite.InviteDestination.Twitter:
                CreateLeaderboardShareThenCallBackOnUIThread(leaderboardToShare, GlobalMultiplayer.ShareLeaderboardImageFormat.base64, shareData => {
                    UM_ShareUtility.TwitterShare(shareData.tweetText, ImageUtils.ToTexture2DOrNull(shareData.imageBase64));
                    EndShareProcess();
                    AnalyticsService.RecordSharedGlobalMultiplayerLeaderboard(playerDriverGuid, leaderboardToShare, "twitter", true);
                });
                break;

            case Invite.InviteDestination.NativeShare:
                CreateLeaderboardShareThenCallBackOnUIThread(leaderboardToShare, GlobalMultiplayer.ShareLeaderboardImageFormat.base64, shareData => {
                    UM_ShareUtility.ShareMedia(shareData.linkCaption, shareData.tweetText, ImageUtils.ToTexture2DOrNull(shareData.imageBase64));
                    EndShareProcess();
                    AnalyticsService.RecordSharedGlobalMultiplayerLeaderboard(playerDriverGuid, leaderboardToShare, "native", true);
                });
                break;

            default:
                Debug.LogError("Unexpected destination for leaderboard sharing: " + destination);
                EndShareProcess();
                break;
        }
    }

    private void EndShareProcess() {
        shareIsInProgress = false;
        SetAllShareButtonsEnablement(true);
    }

    /// <summary>
    /// EndShareProcess calls this to turn the button disabled at the start of a share back on,
    /// along with the other two.
    /// </summary>
    private void SetAllShareButtonsEnablement(bool isInteractable)
    {
        ShareFacebookButton.interactable = isInteractable;
        ShareTwitterButton.interactable = isInteractable;
        ShareNativeButton.interactable = isInteractable;
    }
}
