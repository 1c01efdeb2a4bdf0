/*
 * Overlay that takes a short code as a received invite. OK stores the code on a background task;
 * completion fires the event, asks for an early poll and closes.
 */
using UnityEngine;
using UnityEngine.UI;

public class FakeReceiveInviteOverlay : MenuPaneBase
{
	public InputField ShortCode;
	public UnityEngine.Events.UnityEvent OnReceivedInvite;

	public void Show()
	{
		this.ShortCode.text = string.Empty;
		MenuManager.ShowModalOverlay(this);
	}

	public void Hide()
	{
		MenuManager.CloseModalOverlay();
	}

	public void OnOK()
	{
		// The text is read before the task is queued.
		var sc = ShortCode.text;
		BackgroundWorker.Instance.ExecuteBackgroundTask(
			() => {
				GameDb.Instance.InviteStoreReceivedShortCode(sc);
			},
			() => {
				OnReceivedInvite.Invoke();
				PollForInvites.PollSoon();
				Hide();
			}
		);
	}
}
