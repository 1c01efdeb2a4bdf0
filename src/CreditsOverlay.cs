/*
 * Fades the credits pane in from transparent over 0.15 seconds while its flyout expands, and on
 * request swaps itself for the reset-all-game-data confirmation prompt.
 */
using UnityEngine;
using TMPro;

public class CreditsOverlay : MenuPaneBase
{
    public ResetAllGameDataConfirmationPrompt ResetAllGameDataConfirmationPrompt;
    public TextMeshProUGUI CreditsText;

    public override void OnShow()
    {
        CanvasGroup.alpha = 0;

        StartCoroutine(AnimationUtils.CrossfadeAlpha(CanvasGroup, 1, .15f));
        StartCoroutine(AnimationUtils.ExpandFlyout(GetComponent<RectTransform>()));
    }

    public void ResetAllGameData()
    {
        MenuManager.CloseModalOverlay();
        MenuManager.ShowModalOverlay(this.ResetAllGameDataConfirmationPrompt);
    }
}
