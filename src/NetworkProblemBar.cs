/*
 * Status bar for network failures: Show maps a Reason to a fixed message and hands it to
 * StatusBarBase.ShowWithMessage, while ShowWithDebugText shows a caller's string unchanged.
 */
using UnityEngine;

public class NetworkProblemBar : StatusBarBase {
	public enum Reason
	{
		ItDidNotWork,
		SyncAttemptedButFailed,
		CannotSyncDueToNoNetworkConnection,
		CannotConnect,
		FacebookError,
		FeatureDisabled
	}

	public void Show(Reason reason) {
		ShowWithMessage(GetMessageForReason(reason));
	}

	public void ShowWithDebugText(string debugText) {
		ShowWithMessage(debugText);
	}

	private string GetMessageForReason(Reason reason) {
		if (reason == Reason.ItDidNotWork) {
			return "It didn't work  -  check your internet connection";
		}

		if (reason == Reason.SyncAttemptedButFailed) {
			return "Sync failed  -  check your internet connection";
		}

		if (reason == Reason.CannotSyncDueToNoNetworkConnection) {
			return "Can't sync  -  check your internet connection";
		}

		if (reason == Reason.CannotConnect) {
			return "Can't connect  -  check your internet connection";
		}

		if (reason == Reason.FacebookError) {
			return "Problem reaching Facebook - check your internet connection";
		}

		if (reason == Reason.FeatureDisabled) {
			return "This feature is temporarily disabled";
		}

		// Reached only by values outside the named members, e.g. an integer cast to Reason, so the
		// enum text is shown rather than failing.
		return "Unknown reason: " + reason.ToString();
	}
}
