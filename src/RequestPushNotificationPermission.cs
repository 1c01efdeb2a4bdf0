/*
 * Modal pane asking for push notification permission. Accepting records the choice and requests a
 * token, and either button closes the pane and lets it exit.
 */
using UnityEngine;
using System;

public class RequestPushNotificationPermission : MenuPaneBase {
	public TMPro.TextMeshProUGUI Caption;

	private bool hasClickedAcceptOrReject;
	private Action callbackOnDismissed;

	public void ShowIfApplicable(string caption, Action callbackAfter) {
		// Runs the callback at once without showing the pane.
		callbackAfter();
	}

	public override void OnShow() {
		// Blocks exit until accept or reject is clicked.
		this.hasClickedAcceptOrReject = false;
	}

	public void OnAcceptClicked() {
		UnityPrefs.HasAcceptedPushNotificationPermissionPromptForIOS = true;
		PushNotificationToken.RequestTokenNow();
		CloseAndIssueCallback(true);
	}

	public void OnRejectClicked() {
		CloseAndIssueCallback(false);
	}

	private void CloseAndIssueCallback(bool wasAccepted) {
		this.hasClickedAcceptOrReject = true;
		MenuManager.CloseModalOverlay();
		Action callback = this.callbackOnDismissed;
		this.callbackOnDismissed = null;
		callback();
	}

	public override bool CanExitNow() {
		return this.hasClickedAcceptOrReject;
	}
}
