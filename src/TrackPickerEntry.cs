/*
 * One selectable track tile, used both in the league creator's picker and as a read-only tile in
 * the invite view. Populate stores the track, the lock state and the click callback, then redraws.
 * A click on a locked tile opens the unlock overlay first and reports a successful unlock to the
 * callback with true.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;

public class TrackPickerEntry : MonoBehaviour
{
	public TrackLogos TrackLogos;
	public TrackInfo TrackInfo;

	public Image TrackImage;
	public TextMeshProUGUI NameLabel;
	public Button PickerButton;
	public Image MirrorStamp;

	public GameObject UnlockInfoContainer;
	public TextMeshProUGUI UnlockPriceCoins;

	public Color HighlightedColor;
	public Color NotHighlightedColor;

	public UnlockTrackOverlay UnlockTrackOverlay;

	private bool isLocked;

	/// <summary>
	/// Captured on the first populate only, so a later desaturated color is never stored as the
	/// original.
	/// </summary>
	private Color? mirrorStampOrigBackgroundColor;
	private Action<TrackPickerEntry, bool> clickCallback;

	public void PopulateWithoutUnlockInfo(TrackInfo trackInfo, Action<TrackPickerEntry, bool> clickCallback)
	{
		PopulateInternal(null, trackInfo, clickCallback);
	}

	public void PopulateWithUnlockInfo(Dictionary<string, TrackInfo> unlockedTracksBySku, TrackInfo trackInfo, Action<TrackPickerEntry, bool> clickCallback)
	{
		PopulateInternal(unlockedTracksBySku, trackInfo, clickCallback);
	}

	private void PopulateInternal(Dictionary<string, TrackInfo> unlockedTracksBySku, TrackInfo trackInfo, Action<TrackPickerEntry, bool> clickCallback)
	{
		if (!mirrorStampOrigBackgroundColor.HasValue)
		{
			mirrorStampOrigBackgroundColor = MirrorStamp.color;
		}

		// Locked only when an unlocked-track map is given, the track has a SKU, and that SKU is
		// missing from the map; tracks with no SKU are always selectable.
		this.isLocked = (unlockedTracksBySku != null && trackInfo.UnlockableItemSkuOrNull != null && !unlockedTracksBySku.ContainsKey(trackInfo.UnlockableItemSkuOrNull));
		this.clickCallback = clickCallback;

		this.TrackInfo = trackInfo;
		RefreshDisplay();
	}

	/// <summary>
	/// When not selected, hover blends 75% toward the highlight color; pressed is always halfway
	/// between the highlight color and white.
	/// </summary>
	public void ToggleHighlight(bool isHighlighted)
	{
		var colors = PickerButton.colors;
		colors.normalColor = isHighlighted ? HighlightedColor : NotHighlightedColor;
		colors.highlightedColor = isHighlighted ? HighlightedColor : Color.Lerp(NotHighlightedColor, HighlightedColor, 0.75f);
		colors.pressedColor = Color.Lerp(HighlightedColor, Color.white, 0.5f);
		PickerButton.colors = colors;
	}

	public void OnTrackClicked()
	{
		// Without a callback, clicks do nothing.
		if (clickCallback != null)
		{
			if (isLocked)
			{
				UnlockTrackOverlay.Show(this.TrackInfo, () =>
				{
					// After unlocking, the tile redraws unlocked and passes true so the owner can
					// report the unlock.
					isLocked = false;
					RefreshDisplay();
					clickCallback(this, true);
				});
			}
			else
			{
				clickCallback(this, false);
			}
		}
	}

	private void RefreshDisplay()
	{
		NameLabel.text = this.TrackInfo.SceneInfo.DisplayNameLine1;
		// The logo depends on the lock state, so it is refetched on every refresh.
		TrackImage.sprite = this.TrackLogos.GetLogo(this.TrackInfo, isLocked);
		MirrorStamp.gameObject.SetActive(this.TrackInfo.IsMirrorMode);
		if (isLocked)
		{
			MirrorStamp.color = ColorUtils.DesaturateSimple(mirrorStampOrigBackgroundColor.Value);
			UnlockInfoContainer.SetActive(true);
			UnlockPriceCoins.text = this.TrackInfo.UnlockPriceCoins.ToString();
		}
		else
		{
			MirrorStamp.color = mirrorStampOrigBackgroundColor.Value;
			if (UnlockInfoContainer != null)
			{
				UnlockInfoContainer.SetActive(false);
			}
		}
	}
}
