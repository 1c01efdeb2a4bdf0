/*
 * Pop-up menu of extra actions, where each handler forwards to another overlay, the tutorial scene
 * loader, the game-service achievement calls or the store ratings page. On show, the error
 * simulator container is hidden and the pane fades in over 0.15 seconds while its flyout expands.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameModeMoreStuffOverlay : MenuPaneBase
{
    public CreditsOverlay CreditsOverlay;
    public GameObject ErrorSimulatorContainer;
    public GetMoreTracksOverlay GetMoreTracksOverlay;

    public override void OnShow()
    {
        ErrorSimulatorContainer.SetActive(false);

        CanvasGroup.alpha = 0;

        StartCoroutine(AnimationUtils.CrossfadeAlpha(CanvasGroup, 1, .15f));
        StartCoroutine(AnimationUtils.ExpandFlyout(GetComponent<RectTransform>()));
    }

    public void PlayTutorial()
    {
        LevelLoader.LoadViaLoadingScreen("TutorialScene");
    }

    public void ShowCredits()
    {
        // Closes this overlay before opening the credits overlay in its place.
        MenuManager.CloseModalOverlay();
        MenuManager.ShowModalOverlay(this.CreditsOverlay);
    }

    public void UnlockTestAchievement()
    {
        // Unlocks one fixed achievement type, whatever the player has done.
        GameServiceUtil.UnlockAchievement(AchievementType.DamageZero);
    }

    public void ShowAchievementsUI()
    {
        GameServiceUtil.ShowAchievementsUI();
    }

    public void ReviewThisGame()
    {
        RequestFeedbackPanel.RedirectToAppStoreRatingsPage();
    }

    public void GetMoreTracks()
    {
        MenuManager.CloseModalOverlay();
        GetMoreTracksOverlay.Show("GameModeMoreStuffOverlay", false, null);
    }
}
