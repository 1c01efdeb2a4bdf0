/*
 * Modal overlay of career options. Show keeps the league name and shows or hides the
 * restart-season button before opening the overlay. Each click handler closes this overlay first
 * and then opens the next pane or prompt.
 */
using UnityEngine;
using UnityEngine.UI;

public class CareerOptionsOverlay : MenuPaneBase
{
	public Pane_NameEntry NameEntryPane;
	public Button RestartSeasonButton;
	public RestartSeasonConfirmationPrompt RestartSeasonConfirmationPrompt;
	public EndCareerConfirmationPrompt EndCareerConfirmationPrompt;

	private string leagueName;

	public void Show(bool allowRestartSeason, string leagueName)
	{
		this.leagueName = leagueName;
		this.RestartSeasonButton.gameObject.SetActive(allowRestartSeason);

		MenuManager.ShowModalOverlay(this);
	}

	public override void OnShow()
	{
		CanvasGroup.alpha = 0;
		StartCoroutine(AnimationUtils.CrossfadeAlpha(this.CanvasGroup, 1.0f, 0.15f));
		StartCoroutine(AnimationUtils.ExpandFlyout(this.GetComponent<RectTransform>()));
	}

	public void OnEditDriverClicked()
	{
		MenuManager.CloseModalOverlay();
		// The league table is both the pane to show and the pane to return to.
		NameEntryPane.ShowThenReturnToPane(MenuManager.Panes.Pane_SinglePlayerLeagueTable, MenuManager.Panes.Pane_SinglePlayerLeagueTable);
	}

	public void OnResetCareerClicked()
	{
		MenuManager.CloseModalOverlay();
		MenuManager.ShowModalOverlay(this.EndCareerConfirmationPrompt);
	}

	public void OnRestartSeasonClicked()
	{
		MenuManager.CloseModalOverlay();
		// The league name stored by Show goes into the prompt's title.
		this.RestartSeasonConfirmationPrompt.Show(this.leagueName);
	}
}
