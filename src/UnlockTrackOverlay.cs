/*
 * Modal overlay that confirms unlocking a track with coins. Show stores the track and a completion
 * callback, fills the labels and loads the coin balance in the background. OnUnlockClicked
 * attempts the spend on the background worker. Success closes the overlay, runs the callback,
 * plays a sound and starts syncing unlocked items; failure flashes the confirm button red and
 * wobbles the buy-coins button. The callback is dropped whenever the overlay exits.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UnlockTrackOverlay : MenuPaneBase
{
	private const string ConfirmUnlockButtonTextFormat = "Unlock: {0}";

	public TextMeshProUGUI ConfirmUnlockButtonText;

	public TextMeshProUGUI PlayerCoinsBalanceText;

	public TextMeshProUGUI TrackPriceCoinsText;

	public Button ConfirmUnlockButton;

	public Button BuyCoinsButton;

	public BuyCoinsOverlay BuyCoinsOverlay;

	public ButtonSounds ButtonSounds;

	private TrackInfo trackToUnlock;

	private Action onCompletedUnlockCallback;

	public void Show(TrackInfo trackToUnlock, Action onCompletedUnlockCallback)
	{
		this.trackToUnlock = trackToUnlock;
		this.onCompletedUnlockCallback = onCompletedUnlockCallback;
		ConfirmUnlockButtonText.text = string.Format(ConfirmUnlockButtonTextFormat, trackToUnlock.SceneInfo.DisplayNameLine1);
		TrackPriceCoinsText.text = trackToUnlock.UnlockPriceCoins.ToString();
		RefreshPlayerCoinsBalanceAsync();
		MenuManager.ShowModalOverlay(this);
	}

	private void RefreshPlayerCoinsBalanceAsync()
	{
		// A placeholder until the background balance lookup returns.
		PlayerCoinsBalanceText.text = "...";
		BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.GetCoinsBalance(), delegate(int playerCoinsBalance)
		{
			PlayerCoinsBalanceText.text = playerCoinsBalance.ToString();
		});
	}

	public void OnUnlockClicked()
	{
		// UnlockPriceCoins.Value requires the track to have a coin price; the affordability check
		// and the spend happen together inside the database call.
		BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.TryMarkItemAsUnlockedViaSpendingCoinsIfCanAfford(trackToUnlock.UnlockableItemSkuOrNull, trackToUnlock.UnlockPriceCoins.Value, UnlockReasonForAnalytics.SpentCoins), delegate(bool transactionSucceeded)
		{
			if (transactionSucceeded)
			{
				// Read before the overlay closes, because OnExitWillOccur clears the field when
				// the overlay exits.
				Action action = onCompletedUnlockCallback;
				MenuManager.CloseModalOverlay();
				if (action != null)
				{
					action();
				}
				ButtonSounds.PlayUnlockedWithCoinsSound();
				UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();
			}
			else
			{
				StartCoroutine(ShowCannotAffordAnimation());
			}
		});
	}

	private IEnumerator ShowCannotAffordAnimation()
	{
		// ColorBlock is a struct, so newColors is an independent copy and origColors can be
		// restored after 0.5 s.
		ColorBlock origColors = ConfirmUnlockButton.colors;
		ColorBlock newColors = origColors;
		Color cannotAffordColor = (newColors.pressedColor = Color.red);
		newColors.highlightedColor = cannotAffordColor;
		newColors.normalColor = cannotAffordColor;
		ConfirmUnlockButton.colors = newColors;
		StartCoroutine(AnimationUtils.ValidationWobble(BuyCoinsButton.GetComponent<RectTransform>()));
		yield return StartCoroutine(AnimationUtils.WaitForSecondsIgnoreTimescale(0.5f));
		ConfirmUnlockButton.colors = origColors;
	}

	protected override void OnExitWillOccur()
	{
		onCompletedUnlockCallback = null;
	}

	public void OnBuyTokensClicked()
	{
		BuyCoinsOverlay.ShowBuyCoinsMenu("UnlockTrackOverlay", delegate(int newBalance)
		{
			// The balance label takes the new balance passed to the callback instead of loading it
			// again.
			PlayerCoinsBalanceText.text = newBalance.ToString();
		});
	}
}
