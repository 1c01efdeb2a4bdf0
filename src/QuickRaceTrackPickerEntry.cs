/*
 * One track tile in the picker. Populate records the track and callbacks and works out the locked
 * state, and RefreshDisplay draws the name, logo, mirror stamp and unlock price from that state.
 * Clicking a locked tile opens the unlock overlay, and its completion action unlocks the tile and
 * notifies the picker. Clicking an unlocked tile reports the choice straight away.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class QuickRaceTrackPickerEntry : MonoBehaviour {
	public TrackLogos TrackLogos;
	public TextMeshProUGUI NameLabel;
	public Image TrackImage;
	public Button PickerButton;
	public Image MirrorStamp;
	public GameObject UnlockInfoContainer;
	public TextMeshProUGUI UnlockPriceCoins;
	public UnlockTrackOverlay UnlockTrackOverlay;

	public TrackInfo TrackInfo { get; private set; }

	private Action<QuickRaceTrackPickerEntry> callbackOnClick;
	private Action<QuickRaceTrackPickerEntry> callbackOnUnlockTrack;
	/// <summary>
	/// Captured on the first refresh only, so repeated refreshes of a locked tile do not desaturate
	/// an already desaturated colour.
	/// </summary>
	private Color? mirrorStampOrigBackgroundColor;
	private bool isLocked;

	public void OnPickerButtonClicked() {
		if (this.isLocked) {
			// The completion action clears the lock, tells the picker, then redraws the tile
			// without its price panel.
			UnlockTrackOverlay.Show(this.TrackInfo, () => {
				this.isLocked = false;
				this.callbackOnUnlockTrack(this);
				this.RefreshDisplay();
			});
		} else {
			this.callbackOnClick(this);
		}
	}

	public void Populate(Dictionary<string, TrackInfo> unlockedTracksBySku, TrackInfo trackInfo, Action<QuickRaceTrackPickerEntry> clickCallback, Action<QuickRaceTrackPickerEntry> unlockTrackCallback) {
		this.TrackInfo = trackInfo;
		this.callbackOnClick = clickCallback;
		this.callbackOnUnlockTrack = unlockTrackCallback;
		// A tile is locked only when its track has a SKU that is missing from the unlocked
		// dictionary; tracks with no SKU are never locked.
		this.isLocked = trackInfo.UnlockableItemSkuOrNull != null && !unlockedTracksBySku.ContainsKey(trackInfo.UnlockableItemSkuOrNull);
		this.RefreshDisplay();
	}

	private void RefreshDisplay() {
		if (!this.mirrorStampOrigBackgroundColor.HasValue) this.mirrorStampOrigBackgroundColor = this.MirrorStamp.color;

		TrackSceneInfo trackSceneInfo = this.TrackInfo.SceneInfo;
		this.NameLabel.text = trackSceneInfo.DisplayNameLine1;

		this.TrackImage.sprite = TrackLogos.GetLogo(this.TrackInfo, this.isLocked);

		this.MirrorStamp.gameObject.SetActive(this.TrackInfo.IsMirrorMode);
		if (this.isLocked) {
			this.MirrorStamp.color = ColorUtils.DesaturateSimple(this.mirrorStampOrigBackgroundColor.Value);
			this.UnlockInfoContainer.SetActive(true);
			this.UnlockPriceCoins.text = TrackInfo.UnlockPriceCoins.ToString();
		} else {
			this.MirrorStamp.color = this.mirrorStampOrigBackgroundColor.Value;
			this.UnlockInfoContainer.SetActive(false);
		}
	}
}
