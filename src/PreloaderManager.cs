/*
 * Runs the launch scene. Start sets up app services and begins loading the main menu, or the
 * tutorial if it is not yet finished, but stops that scene from activating. Update fades in and
 * fills a progress bar. Once MinTimeBeforeTransitionToMenu has passed, it either starts ExitToMenu
 * or offers a Continue button. The flag that allows leaving is set by the game service connection
 * callback or by that button. ExitToMenu fades the loader out and shows a headphones notice, and
 * only then lets the loaded scene activate.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PreloaderManager : MonoBehaviour {
	    public CanvasGroup ProgressBarCanvasGroup;
	    public RectTransform ProgressBarBackground;
	    public RectTransform ProgressBarProgress;
	    public float MinTimeBeforeTransitionToMenu;
	    public float ExitFadeOutDuration;
	    public Button ContinueButton;
	    public CanvasGroup ContinueButtonCanvasGroup;
	    public CanvasGroup HeadphonesNoticeCanvasGroup;
	    public RectTransform HeadphonesImageContainer;
	    public RectTransform HeadphonesTextContainer;
	    private AsyncOperation levelLoadOperation;
	    private float currentLoadProgress;
	    private bool isExiting;
	    private bool hasCompletedGameServiceConnectionAttemptOrClickedContinueButton;
	    private bool hasRequestedDismissHeaphoneNotice;
	    private void Start() {
	        BuildInfo.EnsureCurrentIsLoaded();
	        GlobalErrorHandler.Init();
	        Application.targetFrameRate = 60;
	        string sceneName;
	        if (UnityPrefs.HasCompletedTutorialFlag) {
	            sceneName = "MainMenuScene";
	            MenuMusic.EnsurePlaying();
	        } else {
	            sceneName = "TutorialScene";
	        }
	        VersionUpgrader.ApplyUpgrades_CallOnUIThread();
	        levelLoadOperation = SceneManager.LoadSceneAsync(sceneName);
	        // With activation disallowed the scene loads but does not replace this one; ExitToMenu
	        // sets this back to true as its last step.
	        levelLoadOperation.allowSceneActivation = false;
	        ProgressBarCanvasGroup.alpha = 0f;
	        ContinueButton.enabled = false;
	        ContinueButtonCanvasGroup.alpha = 0f;
	        // The callback may fire at any time; Update only reads the flag after the minimum time
	        // has passed.
	        GameServiceUtil.TryConnect(delegate {
	            hasCompletedGameServiceConnectionAttemptOrClickedContinueButton = true;
	        });
	        GameServiceUtil.BeginVerifyAppLicense();
	        PushNotificationToken.RefreshToken_CallOnAppLaunch();
	        IAPServiceConnector.Connect(null);
	        DeepLinkingService.Connect_CallFromStart();
	        AcquisitionTracking.Init_CallFromStart();
	    }

	    private void Update() {
	        if (!isExiting) {
	            // Fades the bar in over the first two seconds after load.
	            ProgressBarCanvasGroup.alpha = Mathf.Clamp01(Time.timeSinceLevelLoad * 0.5f);
	            // While activation is held back, Unity's load progress stops at 0.9, so the range
	            // 0–0.9 is stretched to fill the whole bar.
	            SetProgress(levelLoadOperation.isDone ? 1f : Mathf.InverseLerp(0f, 0.9f, levelLoadOperation.progress));
	            float secondsPastMinTime = Time.timeSinceLevelLoad - MinTimeBeforeTransitionToMenu;
	            if (secondsPastMinTime > 0f) {
	                if (hasCompletedGameServiceConnectionAttemptOrClickedContinueButton) {
	                    // Set before the coroutine starts, so later frames skip this block and
	                    // ExitToMenu runs only once.
	                    isExiting = true;
	                    StartCoroutine(ExitToMenu());
	                } else {
	                    ContinueButton.enabled = true;
	                    // The button is enabled as soon as the minimum time passes, but its alpha
	                    // rises from 0 at 0.5 s to 1 at 2.5 s after it.
	                    ContinueButtonCanvasGroup.alpha = Mathf.Clamp01((secondsPastMinTime - 0.5f) * 0.5f);
	                }
	            }
	        }
	    }

	    public void OnContinueButtonClicked() {
	        hasCompletedGameServiceConnectionAttemptOrClickedContinueButton = true;
	    }

	    public void OnHeadphonesNoticeClicked() {
	        hasRequestedDismissHeaphoneNotice = true;
	    }

	    private IEnumerator ExitToMenu() {
	        float exitStartTime = Time.time;
	        float exitEndTime = exitStartTime + ExitFadeOutDuration;
	        // The button may be partly faded in or still invisible, so it fades out from its
	        // current alpha rather than from 1.
	        float continueButtonCanvasGroupInitialAlpha = ContinueButtonCanvasGroup.alpha;
	        while (Time.time < exitEndTime) {
	            float alpha = 1f - Mathf.InverseLerp(exitStartTime, exitEndTime, Time.time);
	            ProgressBarCanvasGroup.alpha = alpha;
	            ContinueButtonCanvasGroup.alpha = alpha * continueButtonCanvasGroupInitialAlpha;
	            yield return null;
	        }
	        AdService.TryFetchNextAd(false);
	        HeadphonesNoticeCanvasGroup.alpha = 0f;
	        HeadphonesNoticeCanvasGroup.gameObject.SetActive(value: true);
	        yield return StartCoroutine(AnimationUtils.WaitForSecondsIgnoreTimescale(0.5f));
	        StartCoroutine(AnimationUtils.SlideFromOffsetAndShow(HeadphonesImageContainer, new Vector2(0f, -10f), 3f, new AnimationUtils.Tweening(AnimationUtils.easeOutCubic)));
	        StartCoroutine(AnimationUtils.SlideFromOffsetAndShow(HeadphonesTextContainer, new Vector2(0f, 10f), 3f, new AnimationUtils.Tweening(AnimationUtils.easeOutCubic)));
	        yield return StartCoroutine(AnimationUtils.CrossfadeAlpha(HeadphonesNoticeCanvasGroup, 1f, 0.75f, null));
	        float finishHeadphonesNoticeTime = Time.time + 2f;
	        // The notice stays up for two seconds unless OnHeadphonesNoticeClicked ends it early,
	        // in which case it also fades out in half the time.
	        while (Time.time < finishHeadphonesNoticeTime && !hasRequestedDismissHeaphoneNotice) {
	            yield return null;
	        }
	        yield return StartCoroutine(AnimationUtils.CrossfadeAlpha(HeadphonesNoticeCanvasGroup, 0f, hasRequestedDismissHeaphoneNotice ? 0.5f : 1f, null));
	        // The new scene is held back until here, so the whole notice sequence plays before it
	        // appears.
	        levelLoadOperation.allowSceneActivation = true;
	    }

	    private void SetProgress(float proportion) {
	        // The bar does not jump to the load progress; it eases toward it each frame through
	        // ExpTween.Next, using frame time.
	        currentLoadProgress = ExpTween.Next(currentLoadProgress, proportion, Time.deltaTime, 0.3f);
	        ProgressBarProgress.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, currentLoadProgress * ProgressBarBackground.rect.width);
	    }
}
