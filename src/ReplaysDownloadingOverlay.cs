/*
 * Shows progress for a batch of replay downloads and lets the player retry a failed batch.
 * StartNewDownload stores the replay list, discard event and callbacks, then starts a batch. Retry
 * starts a fresh batch from the same stored values after cancelling the earlier one. Update
 * redraws the progress bar and retry button every frame from the current batch's status, and Reset
 * cancels the batch and clears every stored value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ReplaysDownloadingOverlay : MenuPaneBase {
	public DownloadManager DownloadManager;
	public GameObject RetryButtonContainer;
	public RectTransform ProgressFill;

	/// <summary>
	/// Null before the first start and after Reset; both status properties then report false.
	/// </summary>
	private DownloadManager.BatchDownload currentReplaysDownloadBatch;
	private IEventTracker currentDiscardResultsIfEvent;
	private IList<Sync.ReplayDownloadUrl> currentReplaysToDownload;
	private Action currentOnBatchComplete;
	private Action<string> currentOnBatchError;

	public void OnCloseClicked() {
		MenuManager.CloseModalOverlay();
	}

	public bool DownloadsCompletedSuccessfully { get { return this.currentReplaysDownloadBatch != null && this.currentReplaysDownloadBatch.BatchStatus == DownloadManager.DownloadStatus.Succeeded; } }
	public bool DownloadsAreInProgress { get { return this.currentReplaysDownloadBatch != null && this.currentReplaysDownloadBatch.BatchStatus == DownloadManager.DownloadStatus.InProgress; } }

	public void Reset() {
		if (this.currentReplaysDownloadBatch != null) {
			this.DownloadManager.CancelDownloads(this.currentReplaysDownloadBatch);
			this.currentReplaysDownloadBatch = null;
		}

		this.currentDiscardResultsIfEvent = null;
		this.currentReplaysToDownload = null;
		this.currentOnBatchComplete = null;
		this.currentOnBatchError = null;
	}

	public void StartNewDownload(IEventTracker discardResultsIfEvent, IList<Sync.ReplayDownloadUrl> replaysToDownload, Action onBatchComplete, Action<string> onBatchError) {
		this.currentDiscardResultsIfEvent = discardResultsIfEvent;
		this.currentReplaysToDownload = replaysToDownload;
		this.currentOnBatchComplete = onBatchComplete;
		this.currentOnBatchError = onBatchError;
		this.BeginNewDownloadBatchUsingStoredParams();
	}

	public void Show() {
		// The bar starts empty with retry hidden, and Update takes over from the next frame.
		this.ProgressFill.localScale = Vector3.zero;
		this.RetryButtonContainer.SetActive(false);
		MenuManager.ShowModalOverlay(this);
	}

	void Update() {
		this.ProgressFill.localScale = new Vector3(this.GetProgressToDisplay(), 1, 1);

		// Retry is shown only while the current batch has failed.
		var shouldShowRetryButton = (this.currentReplaysDownloadBatch != null && this.currentReplaysDownloadBatch.BatchStatus == DownloadManager.DownloadStatus.Failed);
		// SetActive is called only when the wanted state differs from the current one.
		if (shouldShowRetryButton != this.RetryButtonContainer.activeInHierarchy) this.RetryButtonContainer.SetActive(shouldShowRetryButton);
	}

	public void OnRetryClicked() {
		this.BeginNewDownloadBatchUsingStoredParams();
	}

	private void BeginNewDownloadBatchUsingStoredParams() {
		// Needs stored parameters, so Retry after Reset throws until StartNewDownload runs again.
		if (this.currentReplaysToDownload == null) throw new InvalidOperationException("Don't call BeginNewDownloadBatchUsingStoredParams until after calling StartNewDownload (same again each time you call Reset)");

		// The earlier batch is cancelled first, so only the newest batch is tracked and drawn.
		if (this.currentReplaysDownloadBatch != null) this.DownloadManager.CancelDownloads(this.currentReplaysDownloadBatch);
		this.currentReplaysDownloadBatch = this.DownloadManager.StartReplayDownloads(this.currentDiscardResultsIfEvent, this.currentReplaysToDownload, this.currentOnBatchComplete, this.currentOnBatchError);
	}

	/// <summary>
	/// Bar fill is the batch fraction while in progress and full on success. It is empty on
	/// failure, on any other status, or when there is no batch.
	/// </summary>
	private float GetProgressToDisplay() {
		if (this.currentReplaysDownloadBatch != null) {
			switch (this.currentReplaysDownloadBatch.BatchStatus) {
				case DownloadManager.DownloadStatus.InProgress:
					return this.currentReplaysDownloadBatch.BatchProgress;
				case DownloadManager.DownloadStatus.Succeeded:
					return 1;
			}
		}

		return 0;
	}
}
