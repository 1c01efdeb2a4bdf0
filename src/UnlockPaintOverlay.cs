/*
 * Modal that unlocks a paint style by spending coins. Show fills in the name and price and loads
 * the coin balance in the background. OnUnlockClicked tries the spend off the main thread, then
 * either marks the paint unlocked and closes, or flashes the unlock button red and wobbles the
 * buy-coins button. Buying coins from here updates the shown balance and calls the caller's
 * purchase callback.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;

public class UnlockPaintOverlay : MenuPaneBase {
	private const string ConfirmUnlockButtonTextFormat = "Unlock: {0}";
	public TextMeshProUGUI ConfirmUnlockButtonText;
	public TextMeshProUGUI PlayerCoinsBalanceText;
	public TextMeshProUGUI PaintPriceCoinsText;
	public Button ConfirmUnlockButton;
	public Button BuyCoinsButton;
	public BuyCoinsOverlay BuyCoinsOverlay;
	public ButtonSounds ButtonSounds;

	private PaintChoice paintChoice;
	private Action onCompletedUnlockCallback;
	private Action onPurchasedCoinsCallback;

	public void Show(PaintChoice paintChoice, Action onCompletedUnlockCallback, Action onPurchasedCoinsCallback) {
		this.paintChoice = paintChoice;
		this.onCompletedUnlockCallback = onCompletedUnlockCallback;
		this.onPurchasedCoinsCallback = onPurchasedCoinsCallback;
		this.ConfirmUnlockButtonText.text = string.Format(ConfirmUnlockButtonTextFormat, paintChoice.PaintStyle.DisplayName);
		this.PaintPriceCoinsText.text = paintChoice.PaintStyle.UnlockPriceCoins.ToString();
		// Placeholder shown until the background balance query returns.
		this.PlayerCoinsBalanceText.text = "...";
		MenuManager.ShowModalOverlay(this);
		BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			return GameDb.Instance.GetCoinsBalance();
		},
		(playerCoinsBalance) => {
			this.PlayerCoinsBalanceText.text = playerCoinsBalance.ToString();
		});
	}

	public void OnUnlockClicked() {
		BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			CarPaintStyle paintStyle = paintChoice.PaintStyle;
			// The returned bool picks the success or cannot-afford branch below.
			return GameDb.Instance.TryMarkItemAsUnlockedViaSpendingCoinsIfCanAfford(paintStyle.UnlockableItemSkuOrNull, paintStyle.UnlockPriceCoins, UnlockReasonForAnalytics.SpentCoins);
		},
		(transactionSucceeded) => {
			if (transactionSucceeded) {
				// Unlock successful!
				paintChoice.IsLocked = false;
				// The caller is notified before the overlay closes.
				if (onCompletedUnlockCallback != null) onCompletedUnlockCallback();
				MenuManager.CloseModalOverlay();
				this.ButtonSounds.PlayUnlockedWithCoinsSound();
				UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();
			} else {
				// Not enough coins!
				this.StartCoroutine(ShowCannotAffordAnimation());
			}

		});
	}

	private IEnumerator ShowCannotAffordAnimation() {
		ColorBlock origColors = this.ConfirmUnlockButton.colors;
		// ColorBlock is a struct, so this is a copy and origColors stays intact for the restore.
		ColorBlock newColors = origColors;
		Color c = Color.red;
		newColors.pressedColor = c;
		newColors.highlightedColor = c;
		newColors.normalColor = c;
		this.ConfirmUnlockButton.colors = newColors;

		// The wobble runs on its own; only the 0.5 s wait is awaited before the colours revert.
		this.StartCoroutine(AnimationUtils.ValidationWobble(this.BuyCoinsButton.GetComponent<RectTransform>()));

		yield return this.StartCoroutine(AnimationUtils.WaitForSecondsIgnoreTimescale(0.5f));

		this.ConfirmUnlockButton.colors = origColors;
	}

	protected override void OnExitWillOccur() {
		// Cleared on exit, so an unlock that completes later does not call back into the caller.
		onCompletedUnlockCallback = null;
		onPurchasedCoinsCallback = null;
	}

	public void OnBuyTokensClicked() {
		this.BuyCoinsOverlay.ShowBuyCoinsMenu("UnlockPaintOverlay", (newBalance) => {
			this.PlayerCoinsBalanceText.text = newBalance.ToString();
			onPurchasedCoinsCallback();
		});
	}
}
