/*
 * Options overlay for a global multiplayer level. Show stores the level number, shows the restart
 * button only when allowed and opens the overlay, which then fades in and expands. Each option
 * closes this overlay before opening its own pane: the name entry pane returns to the multiplayer
 * home afterwards, and the restart prompt receives the stored level number.
 */
using UnityEngine;
using UnityEngine.UI;

public class GlobalMultiplayerOptionsOverlay : MenuPaneBase {
    public Pane_NameEntry NameEntryPane;
    public GlobalMultiplayerRestartLevelConfirmationPrompt RestartLevelConfirmationPrompt;
    public Button RestartLevelButton;

    private int levelNumber;

    public void Show(int levelNumber, bool allowRestartingLevel) {
        this.levelNumber = levelNumber;
        RestartLevelButton.gameObject.SetActive(allowRestartingLevel);
        MenuManager.ShowModalOverlay(this);
    }

    public override void OnShow() {
        // Alpha is reset to 0 so the fade starts from invisible every time the overlay opens.
        CanvasGroup.alpha = 0;
        StartCoroutine(AnimationUtils.CrossfadeAlpha(CanvasGroup, 1, 0.15f));
        StartCoroutine(AnimationUtils.ExpandFlyout(GetComponent<RectTransform>()));
    }

    public void OnEditDriverClicked() {
        MenuManager.CloseModalOverlay();
        NameEntryPane.ShowThenReturnToPane(MenuManager.Panes.Pane_GlobalMultiplayerHome, MenuManager.Panes.Pane_GlobalMultiplayerHome);
    }

    public void OnRestartLevelClicked() {
        MenuManager.CloseModalOverlay();
        RestartLevelConfirmationPrompt.Show(levelNumber);
    }
}
