/*
 * Modal list of every track in picker order, with one entry cloned from a template per track. Each
 * entry reports a clicked or newly unlocked track back to the caller through the callbacks stored
 * by Show.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class QuickRaceTrackPicker : MenuPaneBase {
	public QuickRaceTrackPickerEntry PickerEntryTemplate;

	private Action<TrackInfo> callbackOnSelection;
	private Action<TrackInfo> callbackOnTrackUnlocked;

	public void Show(Dictionary<string, TrackInfo> unlockedTracksBySku, Action<TrackInfo> callbackOnSelection, Action<TrackInfo> callbackOnTrackUnlocked) {
		this.callbackOnSelection = callbackOnSelection;
		this.callbackOnTrackUnlocked = callbackOnTrackUnlocked;
		this.PopulateTrackPicker(unlockedTracksBySku);
		MenuManager.ShowModalOverlay(this);
	}

	/// <summary>
	/// Only the selection callback is cleared, so clicks arriving after exit select nothing while
	/// the unlock callback stays in place.
	/// </summary>
	protected override void OnExitWillOccur() {
		callbackOnSelection = null;
	}

	private void PopulateTrackPicker(Dictionary<string, TrackInfo> unlockedTracksBySku) {
		// Every entry receives the caller's unlocked dictionary to work out whether its track is
		// locked.
		CollectionUtils.MapCollectionToTemplateSiblings(Tracks.AllTracksInPickerOrder, this.PickerEntryTemplate, (index, trackInfo, pickerEntry) => {
			pickerEntry.Populate(unlockedTracksBySku, trackInfo, OnTrackClicked, OnTrackUnlocked);
		});
	}

	private void OnTrackClicked(QuickRaceTrackPickerEntry pickerEntry) {
		if (this.callbackOnSelection != null) this.callbackOnSelection(pickerEntry.TrackInfo);
	}

	private void OnTrackUnlocked(QuickRaceTrackPickerEntry pickerEntry) {
		if (this.callbackOnTrackUnlocked != null) this.callbackOnTrackUnlocked(pickerEntry.TrackInfo);
	}
}
