/*
 * Prompt to end the current season early. Show puts the league name in the title, and confirming
 * ends the season on a background task. On success it then shows the season-starting pane and
 * records analytics.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RestartSeasonConfirmationPrompt : MenuPaneBase
{
	public Button ConfirmButton;
	public TextMeshProUGUI Title;
	public NationalityService NationalityService;

	private string origTitleText;

	public void Show(string leagueName)
	{
		// The first title text is kept as the format template, so later calls format the template
		// and not an already-formatted title.
		if (this.origTitleText == null)
			this.origTitleText = this.Title.text;

		this.Title.text = string.Format(this.origTitleText, leagueName.ToUpper());
		this.ConfirmButton.interactable = true;
		MenuManager.ShowModalOverlay(this);
	}

	public override void OnShow()
	{
		base.OnShow();
		StartCoroutine(AnimationUtils.CrossfadeAlpha(this.CanvasGroup, 1.0f, 0.15f));
		StartCoroutine(AnimationUtils.ExpandFlyout(this.GetComponent<RectTransform>()));
	}

	public void OnConfirmClicked()
	{
		// Ensure we can't double-click
		this.ConfirmButton.interactable = false;

		// Do the actual work in a background thread to keep UI responsive
		BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
		{
			try
			{
				var pd = GameDb.Instance.LoadPlayerDriver();
				var endOfSeasonSummary = GameDb.Instance.EarlyTerminateCurrentCareerSeason(this.NationalityService);

				// An anonymous object carries both results to the completion callback, where null
				// means the work threw.
				return new { playerDriver = pd, endOfSeasonSummary = endOfSeasonSummary };
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
				return null;
			}
		},
		(data) =>
		{
			// Back to re-enabled button
			this.ConfirmButton.interactable = true;

			if (data == null)
				return;

			MenuManager.CloseModalOverlay();
			MenuManager.ShowPane(MenuManager.Panes.Pane_SinglePlayerSeasonStarting);

			AnalyticsService.RecordEndOfSinglePlayerSeason(data.playerDriver.DriverGuid, data.endOfSeasonSummary);
		});
	}

	public override bool CanExitNow()
	{
		// Leaving is blocked while a confirm is running, because the button stays disabled until
		// the callback.
		return ConfirmButton.interactable;
	}
}
