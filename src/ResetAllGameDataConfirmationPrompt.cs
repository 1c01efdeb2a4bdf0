/*
 * Confirmation prompt that wipes all game data. On confirm it resets achievements, returns storage
 * to factory condition on a background thread, then deletes prefs and loads the tutorial scene.
 */
using System;
using UnityEngine;
using System.Xml.Serialization;

public class ResetAllGameDataConfirmationPrompt : MenuPaneBase {
    public NetworkProblemBar NetworkProblemBar;

    private bool isResettingNow;
    
    public override void OnShow() {
        isResettingNow = false;

        // The prompt starts fully transparent and fades in over 0.15 s while the flyout expands.
        CanvasGroup.alpha = 0;
        StartCoroutine(AnimationUtils.CrossfadeAlpha(CanvasGroup, 1f, 0.15f));

        StartCoroutine(AnimationUtils.ExpandFlyout(GetComponent<RectTransform>()));
    }

    public void ConfirmedResetAllGameData() {
        // The flag stops a second confirm from starting another reset, and while it is set
        // CanExitNow keeps the prompt open.
        if (!isResettingNow) {
            isResettingNow = true;
            DoResetThenReloadMenus();
        }
    }

    public override bool CanExitNow() {
        return !isResettingNow;
    }

    private void DoResetThenReloadMenus() {
        GameServiceUtil.ResetAchievements();
        // The storage path is read on the UI thread before the background task uses it.
        var persistentDataPath = StoragePaths.GetInternalStoragePath_CallOnUIThread();
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => {
                GameDb.Instance.ResetAllStorageToFactoryCondition(persistentDataPath);
            },
            delegate {
                try {
                    UnityPrefs.DeleteAll(true);
                    LevelLoader.LoadViaLoadingScreen("TutorialScene");
                } catch (Exception ex) {
                    HandleExceptionDuringReset(ex);
                }
            },
            ex => HandleExceptionDuringReset(ex)
        );
    }

    private void HandleExceptionDuringReset(Exception ex) {
        Debug.LogException(ex);
        // Clearing the flag after a failure in either stage lets the user leave or confirm again.
        this.isResettingNow = false;
        NetworkProblemBar.ShowWithDebugText("Sorry - " + ex.Message);
    }
}
