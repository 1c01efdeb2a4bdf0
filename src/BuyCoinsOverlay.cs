/*
 * Runs a modal overlay for buying coins and waits for the outcome. ShowBuyCoinsMenu checks the
 * network, pushes the overlay as a modal and shows the connecting view. It then asks
 * IAPServiceConnector to connect, and on success builds option buttons sorted by coin count. A
 * click sets isPurchaseInProgress, which blocks further clicks and, through CanExitNow, any close.
 * It also gathers analytics data on a background thread and then starts the platform purchase. The
 * static validation event, subscribed in Start, ends the flow: success or pending closes the
 * overlay and reports the balance, while failure re-enables the buttons.
 */
using System;
using LinqUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BuyCoinsOverlay : MenuPaneBase
{
    public GameObject ConnectingUI;
    public TextMeshProUGUI ConnectingLabel;
    public GameObject ConnectedUI;
    public BuyCoinsOptionButton BuyCoinsOptionTemplate;
    public BuyCoinsOptionButton BuyCoinsFeaturedOption;
    public NetworkProblemBar NetworkProblemBar;
    public NetworkUnavailableOverlay NetworkUnavailableOverlay;
    public Button DebugChangeBalanceButton;

    /// <summary>
    /// Set on each ShowBuyCoinsMenu and read once in CloseAndReportNewCoinsBalance; OnExitWillOccur
    /// nulls it so a later exit can't invoke it again.
    /// </summary>
    private Action<int> callbackWhenDoneWithNewCoinsBalance;
    /// <summary>
    /// While true, CanExitNow returns false, so MenuManager.CloseModalOverlay leaves the overlay on
    /// the stack; every path that closes the overlay clears it first.
    /// </summary>
    private bool isPurchaseInProgress;
    private string buyCoinsOverlayOpenerIdForAnalytics;

    void Start()
    {
        // The event is static, so the handler stays attached until OnDestroy removes it.
        IAPService.OnNewPurchaseTransactionValidationCompleted += OnPurchaseValidationCompleted;
    }

    void OnDestroy()
    {
        IAPService.OnNewPurchaseTransactionValidationCompleted -= OnPurchaseValidationCompleted;
    }

    private void OnPurchaseValidationCompleted(IAPService.PurchaseValidationResultEventData flowResult)
    {
        // Validation results arrive whether or not the overlay is showing; they are acted on only
        // while this component is active and enabled.
        if (isActiveAndEnabled)
        {
            switch (flowResult.Status)
            {
                case IAPService.PurchaseValidationResultEventStatus.Success:
                case IAPService.PurchaseValidationResultEventStatus.ValidationStillPending:
                    // There might be no balance yet if pending.
                    if (flowResult.NewPlayerCoinsBalanceOrNullIfDefinitelyUnchanged.HasValue)
                    {
                        CloseAndReportNewCoinsBalance(flowResult.NewPlayerCoinsBalanceOrNullIfDefinitelyUnchanged.Value);
                    }
                    else
                    {
                        CloseSelf();
                    }

                    if (flowResult.Status == IAPService.PurchaseValidationResultEventStatus.ValidationStillPending)
                    {
                        // Pending means the receipt is stored but not confirmed; the main menu's
                        // pending UI is asked to schedule its automatic retry 20 seconds from now.
                        IAPValidationPendingUI ui = FindObjectOfType<MainMenuManager>().IAPValidationPendingUI;
                        ui.Refresh(20);
                    }
                    
                    break;

                case IAPService.PurchaseValidationResultEventStatus.FailedWithError:
                case IAPService.PurchaseValidationResultEventStatus.FailedCancelledByUser:
                    if (flowResult.Status == IAPService.PurchaseValidationResultEventStatus.FailedWithError)
                    {
                        NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
                    }

                    // Clearing the flag lets the player pick another option and lets CanExitNow
                    // allow closing again.
                    isPurchaseInProgress = false;

                    // Revert all ui.Button elements on coins options back from "interactable==false".
                    foreach (BuyCoinsOptionButton nonInteractibleOptionButton
                             in GetComponentsInChildren<BuyCoinsOptionButton>()
                                 .Where(o => o.Button != null && !o.Button.interactable))
                    {
                        nonInteractibleOptionButton.Button.interactable = true;
                    }

                    break;

                default:
                    // Any status not handled above is treated as a programming error rather than
                    // ignored.
                    throw new ArgumentException("Unknown PurchaseValidationResultEventStatus value: " + flowResult.Status);
            }
        }
    }

    void Update()
    {
        if (ConnectingUI.activeSelf)
        {
            // Blinks the label on unscaled time, so menu slow motion doesn't slow it. At t=0.4
            // round(1.2)=1 shows it, at t=0.6 round(1.8)=2 shows it, at t=0.9 round(2.7)=3 gives 0
            // and hides it. The label is off for about a third of each second.
            bool shouldLabelBeVisible = Mathf.RoundToInt(Time.unscaledTime * 3) % 3 != 0;
            // Writes only on a change instead of every frame.
            if (ConnectingLabel.enabled != shouldLabelBeVisible)
            {
                ConnectingLabel.enabled = shouldLabelBeVisible;
            }
        }
    }

    public void ShowBuyCoinsMenu(string openerIdForAnalytics, Action<int> callbackWhenDoneWithNewCoinsBalance)
    {
        this.buyCoinsOverlayOpenerIdForAnalytics = openerIdForAnalytics;

        // If the player backs out of the connection dialog, nothing is shown and no state besides
        // the opener id changes.
        if (!NetworkUnavailableOverlay.EnsureConnectedOrShowDialog())
        {
            // Cancelled -- no entry analytics needed, user's intention will soon be elsewhere.
            return;
        }

        this.isPurchaseInProgress = false;
        this.callbackWhenDoneWithNewCoinsBalance = callbackWhenDoneWithNewCoinsBalance;
        DebugChangeBalanceButton.gameObject.SetActive(false);
        MenuManager.ShowModalOverlay(this);
        ConnectedUI.SetActive(false);
        ConnectingUI.SetActive(true);

        // The connect callback may run after the overlay has exited; checking this tracker's
        // HasOccurred keeps it from touching or closing the UI then.
        IEventTracker capturedExitEvent = ExitEvent;
        IAPServiceConnector.Connect(
            delegate(bool isConnected)
            {
                if (!capturedExitEvent.HasOccurred)
                {
                    if (!isConnected)
                    {
                        NetworkProblemBar.Show(NetworkProblemBar.Reason.CannotConnect);
                        CloseSelf();
                    }
                    else
                    {
                        PopulateAfterIAPServiceConnection();
                        ConnectingUI.SetActive(false);
                        ConnectedUI.SetActive(true);
                    }
                }

                // Entry analytics are recorded whether or not the overlay is still open, including
                // the connection result; the player id is read off the UI thread.
                BackgroundWorker.Instance.ExecuteBackgroundTask(
                    () => GameDb.Instance.GetOrCreatePlayerDriverGuid(),
                    (string playerDriverGuid)
                        => AnalyticsService.RecordEnteredBuyCoinsOverlay(playerDriverGuid, openerIdForAnalytics, isConnected),
                    null);
            }
        );
    }
    
    private void PopulateAfterIAPServiceConnection()
    {
        var coinsProducts = IAPService.GetAvailableCoinsProducts_CallOnUIThread();
        if (coinsProducts.Count == 0)
        {
            Debug.LogError($"PopulateAfterIAPServiceConnection found zero products");
            NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
            CloseSelf();
            return;
        }
            
        // Products are sorted by coin count ascending. The largest becomes the featured option and
        // all others, including the smallest, fill the template rows. Every button is populated
        // against the smallest product. With 100, 500 and 1200 coins, rows show 100 and 500, the
        // featured one shows 1200, and all compare with 100. With a single product, the rows are
        // empty and it is both featured and bottom.
        var orderedProducts = coinsProducts.OrderBy(x => x.NumCoins.Value).ToList();
        var midProducts = orderedProducts.Take(orderedProducts.Count - 1).ToList();
        var bottomProduct = orderedProducts[0];
        var featuredOption = orderedProducts[orderedProducts.Count - 1];

        CollectionUtils.MapCollectionToTemplateSiblings(midProducts,
            BuyCoinsOptionTemplate,
            delegate(int index, IAPService.LocalisedCoinsProduct product, BuyCoinsOptionButton ui)
            {
                ui.Populate(bottomProduct, product);
                // Buttons are made interactable again because a previous purchase attempt leaves
                // the clicked one disabled.
                ui.Button.interactable = true;
            });

        BuyCoinsFeaturedOption.Populate(bottomProduct, featuredOption);
        BuyCoinsFeaturedOption.Button.interactable = true;
    }

    public void OnBuyCoinsOptionClicked(BuyCoinsOptionButton buttonClicked)
    {
        if (!isPurchaseInProgress)
        {
            isPurchaseInProgress = true;
            // Only the clicked button is disabled; the failure branch of
            // OnPurchaseValidationCompleted restores every disabled option button.
            buttonClicked.Button.interactable = false;

            // The analytics records need to know the player's current balance as part of the start state...
            
            BackgroundWorker.Instance.ExecuteBackgroundTask(
                () => new
                {
                    playerDriverGuid = GameDb.Instance.GetOrCreatePlayerDriverGuid(),
                    coinsBalance = GameDb.Instance.GetCoinsBalance()
                },
                
                data => 
                {
                    // ... then, once gathered, we can transition to the platform-specific code that requires the UI thread.
                    AnalyticsService.RecordInAppPurchaseStart(
                        data.playerDriverGuid,
                        buttonClicked.Product.ProductId,
                        buttonClicked.Product.LocalPrice,
                        buttonClicked.Product.CurrencyCode,
                        this.buyCoinsOverlayOpenerIdForAnalytics,
                        data.coinsBalance,
                        UnityPrefs.GetCurrentCarCodeForMenu().Model.PrefabName.ToString());

                    // Nothing more happens here; the outcome comes back through
                    // OnPurchaseValidationCompleted.
                    IAPServiceTransactionStarter.PurchaseCoins_CallOnUIThread(buttonClicked.Product);                    
                });
        }
    }

    public void OnDebugChangeBalance()
    {
        if (isPurchaseInProgress)
        {
            // Ignored if this happens.
        }
    }

    public override bool CanExitNow()
    {
        return !isPurchaseInProgress;
    }

    protected override void OnExitWillOccur()
    {
        // The callbackWhenDoneWithNewCoinsBalance has already been called by now (earlier in the same method),
        // but this outer context might clean up after itself and then delete the delegate object, despite us
        // having popped off the menu - set it to null to avoid double-invoking.
        callbackWhenDoneWithNewCoinsBalance = null;
    }

    private void CloseAndReportNewCoinsBalance(int playerCoinsBalance)
    {
        // The callback is read before CloseSelf because the exit path clears the field in
        // OnExitWillOccur; afterwards the local copy is still invoked with the balance.
        var tempCallback = callbackWhenDoneWithNewCoinsBalance;
        CloseSelf();

        tempCallback?.Invoke(playerCoinsBalance);
    }        
    
    private void CloseSelf()
    {
        // The flag must be cleared before closing, or CanExitNow would refuse and
        // CloseModalOverlay would leave the overlay up.
        isPurchaseInProgress = false;
        MenuManager.CloseModalOverlay();
    }
}
