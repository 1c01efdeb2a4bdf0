/*
 * Unlocks a track that the game database reports as ready, either at once or after the player
 * watches a video ad. UnlockOutstandingTracksIfApplicable runs first, on a background thread. If
 * there is no track, or no ad is needed, it runs the given continuation itself; otherwise it
 * leaves an ad offer stored, ShouldShow turns true, and the caller then calls Show. Accepting
 * plays the ad and unlocks only on success, while declining pauses unlock checks for ten seconds.
 * Both paths end in CloseAndExit, which hands the unlocked SKU or null to the caller.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class ReadyToUnlockTrackOverlay : MenuPaneBase {
	/// <summary>
	/// The second name line is drawn smaller after a comma, using a TextMeshPro size tag.
	/// </summary>
	private const string TrackNameLabelFormat = "{0}<size=13>, {1}</size>";

	public Image TrackImage;
	public TextMeshProUGUI TrackNameLabel;
	public GameObject MirrorIcon;
	public Button AcceptButton;
	public Button DeclineButton;
	public TrackLogos TrackLogos;

	public bool HasBeenShownDuringCurrentMenuInstance { get; private set; }
	/// <summary>
	/// True only when the last UnlockOutstandingTracksIfApplicable found a track that needs an ad.
	/// </summary>
	public bool ShouldShow { get { return (this.videoAdOfferToUnlockTrack != null); } }

	private string playerDriverGuid;
	private TrackInfo trackToUnlock;
	private VideoAdOffer videoAdOfferToUnlockTrack;
	private UnlockReasonForAnalytics trackToUnlockReason;
	private Action<string> callbackOnExitWithUnlockedTrackSkuOrNull;
	/// <summary>
	/// Returned by CanExitNow; it is false from Show until CloseAndExit.
	/// </summary>
	private bool allowExitNow;

	/// <summary>
	/// Static, so a decline delays the next check for every instance; the starting value 0 allows
	/// checks right away.
	/// </summary>
	private static float AllowUnlockingReadyToUnlockTracksAfterTime = 0;

	public IBackgroundTask UnlockOutstandingTracksIfApplicable(Func<string, IBackgroundTask> continuationIfNotShowingOverlay) {
		// Clears the previous run's result first, so ShouldShow stays false until this run
		// decides.
		this.callbackOnExitWithUnlockedTrackSkuOrNull = null;
		this.trackToUnlock = null;
		this.videoAdOfferToUnlockTrack = null;
		// Read here, before the background task, and captured as a plain bool.
		bool allowUnlocking = Time.realtimeSinceStartup > AllowUnlockingReadyToUnlockTracksAfterTime;
		return BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			this.playerDriverGuid = GameDb.Instance.GetOrCreatePlayerDriverGuid();

			string trackSku = null;
			if (allowUnlocking) {
				// The reason is kept for the later MarkItemAsUnlocked call on either path.
				GameDb.Instance.TryGetItemReadyToUnlock(UnlockedItem.SkuPrefix.Track, out trackSku, out this.trackToUnlockReason);
				if (!string.IsNullOrEmpty(trackSku)) {
					this.trackToUnlock = Tracks.FindBySku(trackSku, false);
					if (this.trackToUnlock == null) Debug.LogError("Was trying to unlock track with SKU " + trackSku + ", but no matching TrackInfo was found");
				}
			}

			if (this.trackToUnlock != null) {
				// A null offer means the track unlocks right away without an ad.
				this.videoAdOfferToUnlockTrack = ShouldRequireAdBeforeUnlockingTrack_CallOnBackgroundThread(this.trackToUnlock);

				// When an offer is stored, nothing else happens here and no continuation runs; the
				// caller checks ShouldShow and calls Show.
				if (this.videoAdOfferToUnlockTrack == null) {
					// Not showing overlay; just unlock it straight away
					string unlockedTrackSku = this.trackToUnlock.UnlockableItemSkuOrNull;
					MarkTrackAsUnlocked_CallOnBackgroundThread(unlockedTrackSku, this.trackToUnlockReason);
					BackgroundWorker.Instance.BackgroundTaskLaunchAndAwaitChildTask(() => continuationIfNotShowingOverlay(unlockedTrackSku));
				}
			} else {
				BackgroundWorker.Instance.BackgroundTaskLaunchAndAwaitChildTask(() => continuationIfNotShowingOverlay(null));
			}
		});
	}

	public override bool CanExitNow() {
		return this.allowExitNow;
	}

	public void Show(Action<string> callbackWithUnlockedTrackSkuOrNull) {
		if (!this.ShouldShow) throw new InvalidOperationException("Don't call 'Show' on this overlay until you have previously called UnlockOutstandingTracksIfApplicable, waited for the result, and checked that ShouldShow is true.");

		// Blocks exit until one of the buttons leads to CloseAndExit.
		this.allowExitNow = false;
		this.callbackOnExitWithUnlockedTrackSkuOrNull = callbackWithUnlockedTrackSkuOrNull;

		this.AcceptButton.interactable = true;
		this.DeclineButton.interactable = true;
		TrackImage.sprite = TrackLogos.GetLogo(this.trackToUnlock, false);
		TrackNameLabel.text = string.Format(TrackNameLabelFormat, this.trackToUnlock.SceneInfo.DisplayNameLine1, this.trackToUnlock.SceneInfo.DisplayNameLine2);
		MirrorIcon.SetActive(trackToUnlock.IsMirrorMode);
		MenuManager.ShowModalOverlay(this);
		this.HasBeenShownDuringCurrentMenuInstance = true;

		AnalyticsService.RecordVideoAdAction(this.playerDriverGuid, "unlocktrack", "offered", null, this.videoAdOfferToUnlockTrack);
	}

	public void OnAcceptOfferClicked() {
		// Both buttons are disabled, so a second tap cannot start another ad or decline while the
		// ad plays.
		this.AcceptButton.interactable = false;
		this.DeclineButton.interactable = false;

		// The SKU is captured now for use in the ad result callbacks.
		string trackSku = this.trackToUnlock.UnlockableItemSkuOrNull;
		
		AnalyticsService.RecordVideoAdAction(this.playerDriverGuid, "unlocktrack", "accepted", null, this.videoAdOfferToUnlockTrack);
		AdOffers.WatchVideoAdNow_CallOnForegroundThread("unlocktrack", this.playerDriverGuid, this.videoAdOfferToUnlockTrack, (result) => {
			BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
				if (result.Success) {
					MarkTrackAsUnlocked_CallOnBackgroundThread(trackSku, this.trackToUnlockReason);
				}
			}, () => {
				// Closes with the SKU only when the ad succeeded, so the caller receives a SKU
				// only for a track that was unlocked.
				CloseAndExit(result.Success ? trackSku : null);
			});
		});
	}

	public void OnDeclineOfferClicked() {
		// Skips the ready-to-unlock check for 10 seconds of real time after a decline.
		AllowUnlockingReadyToUnlockTracksAfterTime = Time.realtimeSinceStartup + 10f;
		CloseAndExit(null);
	}

	private void CloseAndExit(string unlockedTrackSkuOrNull) {
		// Set before closing, so CanExitNow allows this close.
		this.allowExitNow = true;
		MenuManager.CloseModalOverlay();
		Action<string> callback = this.callbackOnExitWithUnlockedTrackSkuOrNull;
		// The field is cleared before the call, so one Show's callback can fire only once.
		this.callbackOnExitWithUnlockedTrackSkuOrNull = null;
		callback(unlockedTrackSkuOrNull);
	}

	private static VideoAdOffer ShouldRequireAdBeforeUnlockingTrack_CallOnBackgroundThread(TrackInfo trackToUnlock) {

		// The first track in the career unlock list always unlocks without an ad.
		if (trackToUnlock == Tracks.TracksUnlockableInCareerOrGlobalMode[0]) {
			// The player's first ever track unlock
			return null;
		}

		// Don't show ads to people who've made an IAP
		var playerHasMadeAnyIAPsPreviously = BackgroundWorker.Instance.ExecuteForegroundTaskAndBlock(() => UnityPrefs.HasMadeSuccessfulIAP);
		if (playerHasMadeAnyIAPsPreviously) return null;

		AdOffers.AvailabilityType availabilityType;
		// A null offer from here also sends the caller down the unlock-without-ad path.
		return AdOffers.TryGetUnlockTrackVideoAdOffer_CallOnBackgroundThread(out availabilityType);
	}

	private static void MarkTrackAsUnlocked_CallOnBackgroundThread(string trackSku, UnlockReasonForAnalytics reason) {
		GameDb.Instance.MarkItemAsUnlocked(trackSku, reason);
		// Syncing of unlocked items is started on the foreground thread after the database write.
		BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(() => {
			UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();
		});
	}
}
