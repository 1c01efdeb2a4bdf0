/*
 * Prompt to end the career. Confirming queues a background reset of all career data and a new
 * first season, then switches panes; cancelling only closes the prompt.
 */
using UnityEngine;
using UnityEngine.UI;


public class EndCareerConfirmationPrompt : MenuPaneBase
{
	public NationalityService NationalityService;

	public override void OnShow()
	{
		base.OnShow();
		StartCoroutine(AnimationUtils.CrossfadeAlpha(this.CanvasGroup, 1.0f, 0.15f));
		StartCoroutine(AnimationUtils.ExpandFlyout(this.GetComponent<RectTransform>()));
	}

	public void OnEndCareerClicked()
	{
		// Execute the database update in a background thread to ensure UI remains responsive
		BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
		{
			GameDb.Instance.ResetAllCareerDataAndStartFirstSeason(this.NationalityService);
		});

		// The overlay closes and the pane changes without waiting for the background reset to
		// finish.
		MenuManager.CloseModalOverlay();
		MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
	}

	public void OnCancelClicked()
	{
		MenuManager.CloseModalOverlay();
	}
}
