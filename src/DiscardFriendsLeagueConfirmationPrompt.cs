/*
 * Confirmation prompt that keeps the callback given to Show and runs it only when discard is
 * clicked.
 */
using UnityEngine;
using System;

public class DiscardFriendsLeagueConfirmationPrompt : MenuPaneBase
{
	private Action onDiscardCallback;

	public void Show(Action onDiscard)
	{
		onDiscardCallback = onDiscard;
		MenuManager.ShowModalOverlay(this);
	}

	public void OnDiscardClicked()
	{
		// Copied first, because TerminateSelf clears the field before the callback runs.
		var callback = this.onDiscardCallback;
		this.TerminateSelf();
		callback();
	}

	public void OnGoBackClicked()
	{
		this.TerminateSelf();
	}

	private void TerminateSelf()
	{
		MenuManager.CloseModalOverlay();
		this.onDiscardCallback = null;
	}
}
