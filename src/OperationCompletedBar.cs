/*
 * Status bar that confirms sent invitations: Show picks the singular or plural message and shows
 * it through StatusBarBase, and other values show their enum text.
 */
using UnityEngine;

public class OperationCompletedBar : StatusBarBase {
	public enum Reason
	{
		InvitationSentSingular,
		InvitationSentPlural
	}

	public void Show(Reason reason) {
		ShowWithMessage(GetMessageForReason(reason));
	}

	private string GetMessageForReason(Reason reason) {
		if (reason == Reason.InvitationSentSingular) {
			return "Invitation sent!";
		}

		if (reason == Reason.InvitationSentPlural) {
			return "Invitations sent!";
		}

		return "Unknown reason: " + reason.ToString();
	}
}
