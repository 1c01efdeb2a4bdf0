/*
 * Runs the modal store screen that sells track packs. Show checks the network, opens the overlay
 * in its connecting state and connects to the store. PopulateAfterIAPServiceConnection then
 * fetches offers on a background thread and builds one TrackPackItem per offer. Item buttons call
 * back into OnPurchaseRequested, and the store's static validation events decide the outcome. The
 * isPurchaseInProgress flag is shared by purchases, restores and the close button, so only one
 * store flow runs at a time. Every close path ends in CloseSelfImmediately, which tells the caller
 * once whether tracks were unlocked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GetMoreTracksOverlay : MenuPaneBase {
    
    public GameObject ConnectingUI;
    public TextMeshProUGUI ConnectingLabel;
    public GameObject ConnectedUI;
    public GameObject AllTracksAlreadyUnlockedUI;
    public GameObject PurchaseSucceededUI;
    public Animator PurchaseSucceededAnimation;

    public NetworkProblemBar NetworkProblemBar;
    public NetworkUnavailableOverlay NetworkUnavailableOverlay;
    public ReadyToUnlockTrackOverlay ReadyToUnlockTrackOverlay;

    public TrackPackItem TrackPackTemplate;
    
    public GameObject RestorePurchasesUIContainer;
    public Button RestorePurchasesButton;

    /// <summary>
    /// Set when a purchase or restore starts and cleared only by
    /// RestoreUIStateAfterPurchaseFlowCompleted. While it is set, the close button and further
    /// purchase or restore clicks are ignored.
    /// </summary>
    private bool isPurchaseInProgress;
    /// <summary>
    /// Returned by CanExitNow. It stays false from Show until CloseSelfImmediately, so the overlay
    /// reports that it cannot exit until one of its own close paths runs.
    /// </summary>
    private bool allowExitNow;
    /// <summary>
    /// True only when the user opened the screen themselves. The restore button is then revealed
    /// once offers are populated.
    /// </summary>
    private bool shouldOfferRestorePurchasesWhenPopulated;
    private string openerIdForAnalytics;
    /// <summary>
    /// Realtime at Show, used to hold the close button during the first 3 seconds of connecting.
    /// </summary>
    private float openedAtRealtime;
    /// <summary>
    /// Cleared before it is invoked in CloseSelfImmediately, so the caller is answered at most once
    /// per Show.
    /// </summary>
    private Action<bool> callbackOnClosed;

    // Background colour of each track pack, respectively, given the index position of each.
    private static readonly string[] TrackPackBackgroundColors = new[] { "1C3968FF", "9A9F9EFF", "AEAB3CFF" };

    /// <summary>
    /// Checks, in order: the overlay is not already shown, the store is reachable (skipped in the
    /// editor), no track was unlocked in the last 15 minutes, enough races were started this
    /// session, no auto-show happened in the last 30 minutes, and the ready-to-unlock overlay has
    /// not appeared in this menu. Any failed check returns false.
    /// </summary>
    public bool CanAutoShowNow() {
        if (gameObject.activeInHierarchy)  // already shown
            return false;   // not showing multiple versions of itself, so return false immediately
        if (!IAPServiceConnector.IsProbablyConnectedNow() && !Application.isEditor)
            return false;

        long nowClientTicks = NumericUtils.GetClientDateNowJavaScriptTicks();

        // Example: an unlock 10 minutes ago lies 600000 ticks before now. That is later than now
        // minus 900000, so auto-show is refused.
        if (UnityPrefs.LastUnlockedAnyTrackDateTicks > nowClientTicks - 900000)  // 15 minutes
            return false;

        // A first session needs 3 started races before auto-showing, and later sessions need only
        // 1.
        int minRacesRequiredPerSessionToShow = FirstSessionTracker.IsFirstSession_CallOnUIThread() ? 3 : 1;
        if (SessionInfo.NumRacesStarted < minRacesRequiredPerSessionToShow)
            return false;

        // Show writes this stamp only when isAutoShow is true, so automatic appearances stay at
        // least 30 minutes apart while manual opens don't count.
        if (UnityPrefs.LastAutoShowedGetMoreTracksDateTicks > nowClientTicks - 1800000)  // 30 minutes
            return false;

        if (ReadyToUnlockTrackOverlay.HasBeenShownDuringCurrentMenuInstance)  // not showing this and that
            return false;

        return true;
    }

    private void Start() {
        // Subscribed once for the object's lifetime, not per Show. OnDestroy removes both so the
        // static events stop calling a destroyed overlay.
        IAPService.OnNewPurchaseTransactionValidationCompleted += OnNewPurchaseTransactionValidationCompleted;
        IAPService.OnRestorePurchaseTransactionsAllValidationsCompleted += OnRestorePurchaseTransactionsAllValidationsCompleted;
    }

    private void OnDestroy() {
        IAPService.OnNewPurchaseTransactionValidationCompleted -= OnNewPurchaseTransactionValidationCompleted;
        IAPService.OnRestorePurchaseTransactionsAllValidationsCompleted -= OnRestorePurchaseTransactionsAllValidationsCompleted;
    }

    /// <summary>
    /// Shows the overlay and starts connecting to the store.
    /// If no network is available, the callback receives false and the screen stays closed.
    /// </summary>
    public void Show(string openerIdForAnalytics, bool isAutoShow, Action<bool> callbackOnClosed) {
        // On failure the caller gets false at once, and the overlay is neither opened nor reset.
        if (!NetworkUnavailableOverlay.EnsureConnectedOrShowDialog()) {
            callbackOnClosed(false);
            return;
        }

        this.callbackOnClosed = callbackOnClosed;

        // reset UI states first
        ConnectedUI.SetActive(false);
        AllTracksAlreadyUnlockedUI.SetActive(false);
        PurchaseSucceededUI.SetActive(false);
        // Only the connecting view is visible until the store answers. Update blinks its label
        // while it is active, and the close button uses it to apply the 3-second hold.
        ConnectingUI.SetActive(true);

        RestorePurchasesUIContainer.SetActive(false);

        MenuManager.ShowModalOverlay(this);
        // Success closes don't clear isPurchaseInProgress, and every close sets allowExitNow, so
        // both are reset for each showing.
        isPurchaseInProgress = false;
        allowExitNow = false;
        openedAtRealtime = Time.realtimeSinceStartup;

        this.shouldOfferRestorePurchasesWhenPopulated = !isAutoShow;

        this.openerIdForAnalytics = openerIdForAnalytics;

        if (isAutoShow)
            UnityPrefs.LastAutoShowedGetMoreTracksDateTicks = NumericUtils.GetClientDateNowJavaScriptTicks();

        // do work: start to connect to store
        IEventTracker capturedExitEvent = ExitEvent;
        // A failed connection shows the network bar and closes as a no-purchase. A success moves
        // on to fetching offers. If the exit event has already occurred when the answer arrives,
        // it is ignored, so a screen the user has left is neither populated nor closed again.
        IAPServiceConnector.Connect(
            isConnected => {
                if (capturedExitEvent.HasOccurred)
                    return;
                if (!isConnected) {
                    NetworkProblemBar.Show(NetworkProblemBar.Reason.CannotConnect);
                    CloseSelfAfterNoPurchase();
                } else {
                    PopulateAfterIAPServiceConnection();
                }
            });
    }
    
    /// <summary>
    /// Reports the offer outcome from a background task. Nulls for product and transaction record
    /// that offers were shown but nothing was bought.
    /// </summary>
    private static void SendOutcomeToBackend(string openerId, string productIdPurchased, string transactionIdIfPurchased) {
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => {
                IAPTracks.SendGetMoreTracksOfferOutcome(openerId, productIdPurchased, transactionIdIfPurchased);
            });
    }

    public void OnCloseButtonClicked() {
        if (isPurchaseInProgress)
            return;
        // After 3 seconds of connecting the user may leave. ConnectedUI is still inactive at that
        // point, so no outcome is reported.
        if (ConnectingUI.activeSelf) {
            var connectingTime = Time.realtimeSinceStartup - openedAtRealtime;
            if (connectingTime < 3) {
                // While connecting, the menu cannot be closed during the first 3 seconds
                return;
            }
        }
        CloseSelfAfterNoPurchase();
    }
    
    private void CloseSelfAfterPurchaseOrRestore(string trackPackProductIdOrNull, string transactionIdIfNewPurchaseNotRestore) {
        // A restore that returned no track-pack product passes null, which leaves anyTrackUnlocked
        // false, but the success animation still plays.
        var anyTrackUnlocked = !string.IsNullOrEmpty(trackPackProductIdOrNull) && IAPService.IsTrackPackProduct(trackPackProductIdOrNull);
        // Only new purchases carry a transaction ID. Restores pass null, so they are never
        // reported as an offer outcome.
        if (anyTrackUnlocked && !string.IsNullOrEmpty(transactionIdIfNewPurchaseNotRestore))
            SendOutcomeToBackend(openerIdForAnalytics, trackPackProductIdOrNull, transactionIdIfNewPurchaseNotRestore);

        StartCoroutine(PlaySuccessAnimationThenClose(anyTrackUnlocked));
    }

    private void CloseSelfAfterNoPurchase() {
        // The no-purchase outcome is sent only if offers were actually on screen, not while
        // connecting and not when everything was already unlocked.
        if (ConnectedUI.activeSelf)
            SendOutcomeToBackend(openerIdForAnalytics, null, null);
        CloseSelfImmediately(false);
    }

    private void CloseSelfImmediately(bool hasUnlockedNewTracks) {
        // CanExitNow returns this flag, so it must be true before MenuManager is asked to close
        // the overlay.
        allowExitNow = true;
        MenuManager.CloseModalOverlay();
        var cb = callbackOnClosed;
        callbackOnClosed = null;
        if (cb != null)
            cb(hasUnlockedNewTracks);
    }

    private IEnumerator PlaySuccessAnimationThenClose(bool hasUnlockedNewTracks) {
        ConnectedUI.SetActive(false);
        RestorePurchasesUIContainer.SetActive(false);

        // display success image
        PurchaseSucceededUI.SetActive(true);
        PurchaseSucceededAnimation.Play("PurchaseSuccessAnimation");
        // The do-while yields at least one frame before checking, giving Play time to enter the
        // state. The loop ends once layer 0 leaves the named state.
        do {
            yield return null;
        } while (PurchaseSucceededAnimation.GetCurrentAnimatorStateInfo(0).IsName("PurchaseSuccessAnimation"));

        // close modal
        CloseSelfImmediately(hasUnlockedNewTracks);
    }

    private void PopulateAfterIAPServiceConnection() {
        // tell background thread to find out what tracks the user does not have yet
        string deviceId = DeviceUniqueId.Get_CallOnUIThread();
        string deviceModel = SystemInfo.deviceModel;
        string deviceOS = SystemInfo.operatingSystem;
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => {
                var allTrackPacks = IAPTracks.GetAvailableTrackPacks(deviceId, deviceModel, deviceOS);
                return new { offers = allTrackPacks };
            },
            data => {
                // Offers are matched to store products by product ID. An offer whose product the
                // store didn't return is dropped.
                var trackPackIAPProductsById = IAPService.GetAvailableTrackPackProducts_CallOnUIThread().ToDictionary(x => x.ProductId, x => x);
                var trackPacksNotOwned = data.offers
                    .Where(o => trackPackIAPProductsById.ContainsKey(o.iapProductName))
                    .Select(o => new { Offer = o, IAPProduct = trackPackIAPProductsById[o.iapProductName] })
                    .ToList();
                                
                ConnectingUI.SetActive(false);
                // With no matching offers the already-unlocked view is shown instead.
                if (trackPacksNotOwned.Count == 0) {
                    AllTracksAlreadyUnlockedUI.SetActive(true);
                } else {
                    ConnectedUI.SetActive(true);
                    var first = trackPacksNotOwned[0];
                    // The first pack's price per track is the baseline every item measures its
                    // saving against. For example, 4.00 for 4 tracks gives 1.00, so a 10-track
                    // pack priced at 7.00 shows a 30% saving.
                    var undiscountedTrackPriceInLocalUnits = first.IAPProduct.LocalPrice / first.Offer.trackSkus.Length;
                    CollectionUtils.MapCollectionToTemplateSiblings(
                        trackPacksNotOwned, TrackPackTemplate,
                        (index, packData, ui) => {
                            // Colours cycle by position: with three entries, the fourth pack
                            // (index 3) takes entry 0 again. TrackPackItem parses the entry as an
                            // HTML colour string.
                            var backgroundCol = TrackPackBackgroundColors[index % TrackPackBackgroundColors.Length];
                            ui.Populate(packData.Offer, packData.IAPProduct, undiscountedTrackPriceInLocalUnits, backgroundCol, this);
                            ui.BeginAutoScroll();
                        });
                }
                
                // The restore button is revealed even when nothing is on offer, but only on
                // screens the user opened themselves.
                if (this.shouldOfferRestorePurchasesWhenPopulated) {
                    RestorePurchasesButton.interactable = true;
                    RestorePurchasesUIContainer.SetActive(true);
                }
            },
            ex => {
                // Any failure while fetching offers is logged and ends the screen as a no-purchase
                // close.
                Debug.LogException(ex);
                NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
                CloseSelfAfterNoPurchase();
            }, ExitEvent);
    }

    private void Update() {
        if (ConnectingUI.activeSelf) {
            // At 1.0 s, 3 rounds to 3 and 3 % 3 is 0, so the label hides. At 1.4 s, 4.2 rounds to
            // 4, giving 1, so the label shows.
            var shouldShow = Mathf.RoundToInt(Time.unscaledTime * 3) % 3 != 0;  // visible two thirds of each second
            if (ConnectingLabel.enabled != shouldShow)
                ConnectingLabel.enabled = shouldShow;
        }
    }
    
    public override bool CanExitNow() {
        return allowExitNow;
    }
    
    /// <summary>
    /// Only the clicked item's button is disabled. RestoreUIStateAfterPurchaseFlowCompleted
    /// re-enables the buttons after a failure or cancel.
    /// </summary>
    public void OnPurchaseRequested(TrackPackItem uiItem) {
        if (!isPurchaseInProgress) {
            isPurchaseInProgress = true;
            uiItem.SetButtonInteractable(false);
            // The driver GUID and coin balance are read from GameDb on the background worker. The
            // purchase itself starts back on the UI thread, and the start is then recorded for
            // analytics.
            BackgroundWorker.Instance.ExecuteBackgroundTask(
                () => new { playerDriverGuid = GameDb.Instance.GetOrCreatePlayerDriverGuid(), coinsBalance = GameDb.Instance.GetCoinsBalance() },
                data => {
                    IAPServiceTransactionStarter.PurchaseTrackPack_CallOnUIThread(uiItem.IAPProduct, uiItem.Data);
                    AnalyticsService.RecordInAppPurchaseStart(data.playerDriverGuid, uiItem.IAPProduct.ProductId, uiItem.IAPProduct.LocalPrice, uiItem.IAPProduct.CurrencyCode,
                        openerIdForAnalytics, data.coinsBalance, UnityPrefs.GetCurrentCarCodeForMenu().Model.PrefabName.ToString());
                });
        }
    }

    private void OnNewPurchaseTransactionValidationCompleted(IAPService.PurchaseValidationResultEventData flowResult) {
        // Results arriving while the overlay is hidden are ignored.
        if (isActiveAndEnabled) {
            switch (flowResult.Status) {
                case IAPService.PurchaseValidationResultEventStatus.Success:
                    CloseSelfAfterPurchaseOrRestore(flowResult.ProductId, flowResult.TransactionId);
                    break;
                // A pending validation closes the screen without reporting success, and the main
                // menu's pending indicator is refreshed with 20.
                case IAPService.PurchaseValidationResultEventStatus.ValidationStillPending:
                    CloseSelfAfterNoPurchase();
                    var mainMenuManager = FindObjectOfType<MainMenuManager>();
                    mainMenuManager.IAPValidationPendingUI.Refresh(20);
                    break;
                case IAPService.PurchaseValidationResultEventStatus.FailedWithError:
                case IAPService.PurchaseValidationResultEventStatus.FailedCancelledByUser:
                    // Both failure kinds re-enable the buttons. Only an error shows the network
                    // bar; a user cancel stays silent.
                    if (flowResult.Status == IAPService.PurchaseValidationResultEventStatus.FailedWithError)
                        NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
                    RestoreUIStateAfterPurchaseFlowCompleted();
                    break;
                default:
                    throw new ArgumentException("Unknown PurchaseValidationResultEventStatus value: " + flowResult.Status);
            }
        }
    }
    
    private void RestoreUIStateAfterPurchaseFlowCompleted() {
        isPurchaseInProgress = false;
        // Only item buttons that are active and enabled are turned back on.
        foreach (var item in GetComponentsInChildren<TrackPackItem>().Where(item => item.isActiveAndEnabled))
            item.SetButtonInteractable(true);
        RestorePurchasesButton.interactable = true;
    }

    private void OnRestorePurchaseTransactionsAllValidationsCompleted(IAPService.PurchaseRestoreResultEventData result) {
        switch (result.Status) {
            case IAPService.PurchaseRestoreResultEventStatus.Success:
                // Success closes with the first restored ID that is a track pack. If there is
                // none, null is passed and the close reports no unlocked tracks.
                var firstValidTrackPack = result.ProductIDs.Where(IAPService.IsTrackPackProduct).FirstOrDefault();
                CloseSelfAfterPurchaseOrRestore(firstValidTrackPack, null);
                break;
            case IAPService.PurchaseRestoreResultEventStatus.NothingToRestore:
                // After the native dialog the screen stays open and its buttons are re-enabled.
                NativeDialog.ShowMessage("Restore purchases", "You have no more purchases to restore", "OK");
                RestoreUIStateAfterPurchaseFlowCompleted();
                break;
            case IAPService.PurchaseRestoreResultEventStatus.ValidationStillPending:
                CloseSelfAfterNoPurchase();
                var mainMenuManager = FindObjectOfType<MainMenuManager>();
                mainMenuManager.IAPValidationPendingUI.Refresh(20);
                break;
            case IAPService.PurchaseRestoreResultEventStatus.FailedWithError:
                NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
                RestoreUIStateAfterPurchaseFlowCompleted();
                break;
            default:
                throw new ArgumentException("Unknown result type: " + result.ToString());
        }
    }

    public void OnRestorePurchasesClicked() {
        if (!isPurchaseInProgress) {
            // Uses the same flag as purchases, so a restore blocks purchase clicks and closing
            // until its result event arrives.
            isPurchaseInProgress = true;
            RestorePurchasesButton.interactable = false;
            IAPServiceTransactionStarter.RestorePurchases_CallOnUIThread();
        }
    }
}
