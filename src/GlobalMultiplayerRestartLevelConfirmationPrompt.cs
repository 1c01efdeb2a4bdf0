/*
 * Confirmation prompt for restarting the current global multiplayer level. The title is treated as
 * a format string and filled with the level number. Confirming disables the button and runs the
 * restart on a background task. Success closes the prompt and shows the level-starting pane;
 * failure logs the error and re-enables the button. The prompt cannot be closed while the restart
 * is pending.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GlobalMultiplayerRestartLevelConfirmationPrompt : MenuPaneBase {
    public Button ConfirmButton;
    public TextMeshProUGUI Title;

    private string origTitleText;

    public void Show(int levelNumber) {
        // The title text from the first call is kept as the template. Without it, a later call
        // would format a title that already has a number in it, and that call's level number would
        // not appear.
        if (origTitleText == null) origTitleText = Title.text;
        Title.text = string.Format(origTitleText, levelNumber.ToString());

        ConfirmButton.interactable = true;
        MenuManager.ShowModalOverlay(this);
    }

    public override void OnShow() {
        base.OnShow();
        StartCoroutine(AnimationUtils.CrossfadeAlpha(CanvasGroup, 1, 0.15f));
        StartCoroutine(AnimationUtils.ExpandFlyout(GetComponent<RectTransform>()));
    }

    public void OnConfirmClicked() {
        ConfirmButton.interactable = false;
        // The button is enabled again once the restart finishes or fails.
        BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.RestartCurrentGlobalMultiplayerLevel(), () => {
            ConfirmButton.interactable = true;
            MenuManager.CloseModalOverlay();
            MenuManager.ShowPane(MenuManager.Panes.Pane_GlobalMultiplayerLevelStarting);
        }, e => {
            Debug.LogException(e);
            ConfirmButton.interactable = true;
        });
    }

    /// <summary>
    /// The confirm button is non-interactable only while a restart is pending, so exiting is
    /// blocked for exactly that time.
    /// </summary>
    public override bool CanExitNow() {
        return ConfirmButton.interactable;
    }
}
