/*
 * Runs the main menu: it switches panes in step with slow-motion moments of the car driving behind
 * the menu, moves the canvas with the camera, and keeps a stack of modal overlays. ShowPane makes
 * the next pane active but transparent, starts its BeforeShowAsync task and speeds time up. Update
 * waits for a slowdown trigger and for that task to finish, then TransitionIntoNextMenu swaps
 * panes and eases time toward slow motion. UpdateMovingContainer places the canvas each frame
 * according to the current pane's transition style. InitAndEnable must run first, since it
 * captures fixedDeltaTime, the scene setup and the first pane.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuManager : MonoBehaviour
{
    private const float FastDuration = 1;
    
    /// <summary>
    /// Half-life, in real seconds, of the ease from the current time scale toward
    /// currentTargetTimeScale.
    /// </summary>
    private const float TimeScaleChangeHalflife = 0.1f;
    private const float FastTimeScale = 1.05f;
    private const float SlowTimeScale = 0.02f;
    /// <summary>
    /// Both rear wheels must keep skidding longer than this many scaled seconds to count as a large
    /// skid.
    /// </summary>
    private const float StopAfterSkidDuration = 0.2f;
    /// <summary>
    /// These intervals are measured on scaled Time.time, so under slow motion they last much longer
    /// in real time.
    /// </summary>
    private const float MinIntervalBetweenSlowdowns = 0.75f;
    private const float MaxIntervalBetweenSlowdowns = 4;
    /// <summary>
    /// Half-life, in real seconds, of the ease that settles a Default-style pane to the centre of
    /// the screen.
    /// </summary>
    private const float TransitionToScreenCentreHalflife = 0.45f;
    
    public DollyCam WorldDollyCam;
    public Transform WorldCamera;
    public Transform UICamera;
    public Transform MovingContainer;
    public Transform OverlaysContainer;
    public Transform UICanvas;
    public Image ModalOverlaysShadow;
    public MenuPanes Panes;
    public NetworkUnavailableOverlay NetworkUnavailableOverlay;
    public SyncProgress SyncProgressIndicator;
    public CanvasElementActivationManager CanvasElementActivationManager;
    public bool DebugNpcDriving;
    public FadeInFromBlack FadeInFromBlack;
    public IAPValidationPendingUI IAPValidationPendingUI;

    private float lastSlowdownStartScaledTime;
    private float currentTargetTimeScale;
    private float originalFixedDeltaTime;
    private bool willSlowDownAsSoonAsBeforeShowTaskCompletes;
    private IBackgroundTask currentBeforeShowBackgroundTask;
    /// <summary>
    /// Negative means no rear-wheel skid is in progress; otherwise the scaled time it began.
    /// </summary>
    private float currentSkidStartScaledTime;
    private float currentJumpYPos;
    private bool currentlyAscendingInJump;
    private Vector3 currentTransitionCanvasStartPos;
    private Quaternion currentTransitionCanvasStartRotInverse;
    /// <summary>
    /// Zero means not in the transition-in phase; TransitionOutFromCurrentMenu and
    /// TransitionIntoNextMenu each zero the other's start time, so these also act as phase flags.
    /// </summary>
    private float transitionInStartUnscaledTime;
    private float transitionOutStartUnscaledTime;
    /// <summary>
    /// Corrections added to the camera's offset in menu space; recomputed each frame during
    /// transition in, then held at their last values.
    /// </summary>
    private Vector3 interpolateToCentreLinearOffset;
    private Quaternion interpolateToCentreRotationalOffset;

    private MenuPaneBase currentPane;
    private MenuPaneBase nextPane;
    private SceneSetup sceneSetup;
    private MenuPaneBase.PaneTransitionStyle currentPaneTransitionStyle;
    private Pane_MultiplayerFriendsLeagueTable multiplayerFriendsLeagueTablePane;

    /// <summary>
    /// The top entry is the overlay the shared shadow sits just beneath.
    /// </summary>
    private Stack<MenuPaneBase> activeModalOverlays = new Stack<MenuPaneBase>();

    public void InitAndEnable(MainMenuScenePreparer mainMenuScenePreparer)
    {
        // Match the world camera, to avoid a strobing effect on model changes.
        UICamera.GetComponent<Camera>().fieldOfView = WorldCamera.GetComponent<Camera>().fieldOfView;

        sceneSetup = FindObjectOfType<SceneSetup>();

        // Begin the initial transition

        FadeInFromBlack.FadeIn(0.5f);

        originalFixedDeltaTime = Time.fixedDeltaTime;
        // Menus start in fast time, waiting for the first slowdown moment to reveal the initial
        // pane.
        currentTargetTimeScale = Time.timeScale = FastTimeScale;
        lastSlowdownStartScaledTime = Time.time;
        multiplayerFriendsLeagueTablePane = Panes.Pane_MultiplayerFriendsLeagueTable.GetComponent<Pane_MultiplayerFriendsLeagueTable>();

        // The initial mode is the only one that isn't reached via its private Show() method.
        var cameraSwitcher = FindObjectOfType<CameraSwitcher>();
        cameraSwitcher.CurrentMode = CameraSwitcher.CameraMode.SlowmoBehind;

        // With no current pane, this only queues the initial pane; it appears when the first
        // slowdown fires.
        TransitionOutFromCurrentMenu(GetInitialMenuPane());
        // Asks the pending-purchase banner to recheck, retrying 5 seconds from now if receipts
        // remain.
        IAPValidationPendingUI.Refresh(5);

        // Turned on last so Update, which relies on sceneSetup and the fields above, starts only
        // after setup.
        enabled = true;
    }

    public void ShowPane(MenuPaneBase nextPane)
    {
        TransitionOutFromCurrentMenu(nextPane);
    }

    public void ShowModalOverlay(MenuPaneBase overlay)
    {
        if (this.activeModalOverlays.Count == 0)
        {
            // First overlay is being added.
            this.InternalSetMenuRootObjectActive(ModalOverlaysShadow, true);
            // Alpha is snapped to 0 and then faded to 1 over 0.2 s ignoring time scale, so the
            // fade stays quick even at the 0.02 slow-motion scale.
            this.ModalOverlaysShadow.CrossFadeAlpha(0, 0, true);
            this.ModalOverlaysShadow.CrossFadeAlpha(1, 0.2f, true);
        }

        activeModalOverlays.Push(overlay);
        overlay.ResetExitMenuEvent();
        // Overlays must show at once; any non-null before-show task throws, and the overlay has
        // already been pushed by then.
        IBackgroundTask beforeShowTask = overlay.BeforeShowAsync();
        if (beforeShowTask != null)
        {
            throw new NotImplementedException("Modals can't have a delay before appearing.");
        }

        this.InternalSetMenuRootObjectActive(overlay, true);
        this.PutModelOverlaysShadowImmediatelyBelowTop();
        overlay.OnShow();
    }

    public void CloseModalOverlay()
    {
        var top = this.activeModalOverlays.Count > 0 ? this.activeModalOverlays.Peek() : null;
        // If the top overlay refuses to exit (CanExitNow false), nothing is popped, but an empty
        // stack still hides the shadow.
        if (top != null && top.CanExitNow())
        {
            top.OnExit();
            this.InternalSetMenuRootObjectActive(top, false);
            this.activeModalOverlays.Pop();
            this.PutModelOverlaysShadowImmediatelyBelowTop();
        }

        if (this.activeModalOverlays.Count == 0)
        {
            this.InternalSetMenuRootObjectActive(ModalOverlaysShadow, false);
        }
    }
    
    public bool IsTopmostVisibleOverlay(MenuPaneBase overlay)
    {
        var top = this.activeModalOverlays.Count > 0 ? this.activeModalOverlays.Peek() : null;
        return top == overlay;
    }

    private void PutModelOverlaysShadowImmediatelyBelowTop()
    {
        var top = this.activeModalOverlays.Count > 0 ? this.activeModalOverlays.Peek() : null;
        if (top != null)
        {
            // First set the parent to null...
            this.ModalOverlaysShadow.transform.SetParent(null);

            // Then get the sibling index of the top object...
            int topSiblingIndex = top.transform.GetSiblingIndex();

            // Then set the shadow's parent to the top object's parent...
            this.ModalOverlaysShadow.transform.SetParent(top.transform.parent);

            // Then set the shadow to the top object's former index, which places it immediately below the top object.
            this.ModalOverlaysShadow.transform.SetSiblingIndex(topSiblingIndex);
        }
    }

    void Update()
    {
        // Time
        {
            // Time scale eases toward the target on unscaled delta time, so the ease isn't slowed
            // by the scale it is changing.
            Time.timeScale = ExpTween.Next(Time.timeScale, currentTargetTimeScale, Time.unscaledDeltaTime, TimeScaleChangeHalflife);
            // The physics step shrinks with the time scale, keeping steps per real second
            // constant. A 0.02 base step at scale 0.02 would be 0.0004 and is held at 0.001.
            Time.fixedDeltaTime = Mathf.Max(originalFixedDeltaTime * Time.timeScale, 0.001f); // avoid NaN and negative cases, they'll be replaced soon anyway, because time is continuing...
        }

        // Pane alpha mixing
        {
            if (currentPane != null)
            {
                // A new pane starts at alpha 0 in TransitionOutFromCurrentMenu and fades in here
                // with a 0.3-second half-life.
                currentPane.CanvasGroup.alpha = ExpTween.Next(currentPane.CanvasGroup.alpha, 1, Time.unscaledDeltaTime, 0.3f);
            }
        }

        // Camera canvas dolly-in, for announcing the requested effect
        {
            // ShouldStartSlowdownNow is evaluated only while a pane is waiting, so its skid, jump
            // and last-slowdown state advances only then.
            if (nextPane != null
                && ShouldStartSlowdownNow())
            {
                // Next menu wants a slowdown, as soon as the before-show task has completed.
                willSlowDownAsSoonAsBeforeShowTaskCompletes = true;
            }

            if (willSlowDownAsSoonAsBeforeShowTaskCompletes)
            {
                // A pane with no before-show task counts as ready at once.
                bool beforeShowTaskNowCompleted = this.currentBeforeShowBackgroundTask == null
                                                  || this.currentBeforeShowBackgroundTask.IsDone;
                if (beforeShowTaskNowCompleted)
                {
                    this.currentBeforeShowBackgroundTask = null;
                    willSlowDownAsSoonAsBeforeShowTaskCompletes = false;

                    TransitionIntoNextMenu();
                }
            }

            UpdateMovingContainer();
        }
    }

    private void UpdateMovingContainer()
    {
        switch (currentPaneTransitionStyle)
        {
            case MenuPaneBase.PaneTransitionStyle.Default:

                // Start with an offset straight from the current world position to the start of the transition...
                Vector3 linearOffsetOfCameraInCurrentMenuSpace = currentTransitionCanvasStartRotInverse
                  * (WorldCamera.position - this.currentTransitionCanvasStartPos);

                // Start with an offset straight from the current world rotation to the start of the transition...
                Quaternion currentCameraRotationvInCurrentMenuSpace = currentTransitionCanvasStartRotInverse
                                                                    * WorldCamera.rotation;

                // Only during the transition-in phase are the settle offsets recomputed; after a
                // transition out starts, the last offsets are kept, so the pane stops re-centring
                // and drifts with the camera.
                if (this.transitionInStartUnscaledTime > 0)
                {
                    float proportionOfSettleBackTowardZero = ExpTween.Proportion(
                        Time.unscaledTime - transitionInStartUnscaledTime,
                        MainMenuManager.TransitionToScreenCentreHalflife);

                    // Stored as a difference, so adding it to the camera offset gives the lerped
                    // position; at proportion 1 the sum is zero and the pane is centred.
                    this.interpolateToCentreLinearOffset = Vector3.Lerp(
                        linearOffsetOfCameraInCurrentMenuSpace,
                        Vector3.zero,
                        proportionOfSettleBackTowardZero)
                      - linearOffsetOfCameraInCurrentMenuSpace;

                    // Likewise for rotation: the current rotation times this correction equals the
                    // lerp toward identity.
                    this.interpolateToCentreRotationalOffset
                      = Quaternion.Inverse(currentCameraRotationvInCurrentMenuSpace)
                      * Quaternion.Lerp(
                          currentCameraRotationvInCurrentMenuSpace,
                          Quaternion.identity,
                          proportionOfSettleBackTowardZero);
                }

                // Settle back to normal offset from current pane to the real camera...
                linearOffsetOfCameraInCurrentMenuSpace = linearOffsetOfCameraInCurrentMenuSpace + this.interpolateToCentreLinearOffset;
                currentCameraRotationvInCurrentMenuSpace = currentCameraRotationvInCurrentMenuSpace * this.interpolateToCentreRotationalOffset;

                // Compute how the transition canvas would be with respect to the real camera, then apply that to it...
                Quaternion currentCameraRotationInCurrentMenuSpaceInverse = Quaternion.Inverse(currentCameraRotationvInCurrentMenuSpace);
                // The container takes the inverse of the camera's pose in menu space. Dividing by
                // the canvas's x scale converts world units to canvas-local units, so the pane
                // appears fixed relative to the camera's offset.
                MovingContainer.localPosition = currentCameraRotationInCurrentMenuSpaceInverse * (-1 * linearOffsetOfCameraInCurrentMenuSpace / UICanvas.localScale.x);
                MovingContainer.localRotation = currentCameraRotationInCurrentMenuSpaceInverse;
                MovingContainer.localScale = Vector3.one; // fixed

                break;

            case MenuPaneBase.PaneTransitionStyle.Zoomed:

                // On entry the zoom holds for 1.5 s, then eases in by 2 s; on exit it goes from in
                // to out within 0.5 s. At 1.75 s after entry the proportion is 0.5 and the eased
                // midpoint gives scale Lerp(5, 1, 0.5) = 3.
                float zoomedInProportion = this.transitionInStartUnscaledTime > 0
                                            ? Mathf.InverseLerp(
                                                1.5f,
                                                2,
                                                Time.unscaledTime - this.transitionInStartUnscaledTime)
                                            : Mathf.InverseLerp(
                                                0.5f,
                                                0,
                                                Time.unscaledTime - this.transitionOutStartUnscaledTime);

                float easedZoomedInProportion = AnimationUtils.easeInOutCubic(zoomedInProportion);

                MovingContainer.localPosition = Vector3.zero; // fixed
                MovingContainer.localRotation = Quaternion.identity; // fixed
                MovingContainer.localScale = Vector3.one * Mathf.Lerp(5, 1, easedZoomedInProportion);

                break;

            default:
                throw new InvalidOperationException(
                    "Unknown transition style: " + this.currentPaneTransitionStyle);
        }
    }

    private void TransitionOutFromCurrentMenu(MenuPaneBase nextPane)
    {
        this.nextPane = nextPane;

        // Time speeds up while the next pane waits, and zeroing the in-phase start freezes the
        // Default-style settle offsets.
        currentTargetTimeScale = MainMenuManager.FastTimeScale;
        transitionInStartUnscaledTime = 0;
        this.transitionOutStartUnscaledTime = Time.unscaledTime;

        this.SyncProgressIndicator.EnsureHidden();

        if (nextPane != null)
        {
            // Activated now at alpha 0 so its before-show task can start while it stays invisible
            // until Update fades it in.
            this.nextPane.CanvasGroup.alpha = 0;
            this.InternalSetMenuRootObjectActive(this.nextPane, true);
            this.nextPane.ResetExitMenuEvent();

            this.currentBeforeShowBackgroundTask = this.nextPane.BeforeShowAsync();
        }
    }

    private void TransitionIntoNextMenu()
    {
        if (currentPane != null)
        {
            // The old pane exits and is deactivated before the new one becomes current and gets
            // OnShow.
            currentPane.OnExit();
            InternalSetMenuRootObjectActive(currentPane, false);
        }
        currentPane = nextPane;
        currentPaneTransitionStyle = currentPane.TransitionStyle;
        nextPane = null;

        // Entering a pane starts slow motion; the next ShowPane returns to fast time.
        currentTargetTimeScale = MainMenuManager.SlowTimeScale;
        currentPane.OnShow();

        transitionInStartUnscaledTime = Time.unscaledTime;
        transitionOutStartUnscaledTime = 0;

        // Set the "first frame" state for the camera, so that dollying can be applied to it...
        currentTransitionCanvasStartPos = WorldDollyCam.GetCurrentTargetWorldPos();
        // Inverse of the rotation looking from the camera to the dolly target;
        // UpdateMovingContainer uses it to express the camera in the pane's frame.
        currentTransitionCanvasStartRotInverse = Quaternion.Inverse(Quaternion.LookRotation(this.currentTransitionCanvasStartPos - WorldCamera.position));

        // Reset the mixing to zero; this gets set when transitioning in.
        this.interpolateToCentreLinearOffset = Vector3.zero;
        this.interpolateToCentreRotationalOffset = Quaternion.identity;
    }

    private bool ShouldStartSlowdownNow()
    {
        // A slowdown needs 0.75 scaled seconds since the last one, then a large skid, a jump peak
        // or more than 4 seconds. It is refused while respawning, with the car tilted, or in debug
        // NPC driving. On success the timer restarts.
        if (IsLongEnoughSinceLastSlowdown())
        {
            if (IsInLargeSkid() || IsAtPeakOfJump() || IsTooLongSinceLastSlowdown())
            {
                if (!IsBadTimeToEnterSlowdown() && !DebugNpcDriving)
                {
                    lastSlowdownStartScaledTime = Time.time;
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsLongEnoughSinceLastSlowdown()
    {
        return Time.time - lastSlowdownStartScaledTime > MinIntervalBetweenSlowdowns;
    }

    private bool IsTooLongSinceLastSlowdown()
    {
        return Time.time - lastSlowdownStartScaledTime > MaxIntervalBetweenSlowdowns;
    }

    private bool IsInLargeSkid()
    {
        CarScript car = sceneSetup.PlayerCar;
        // Only the two rear wheels are checked, and both must report some skid.
        bool bothSkidding = car.wheelBLScript.SkidProportion > 0 && car.wheelBRScript.SkidProportion > 0;

        // The skid start is recorded on the first call with both wheels skidding and cleared as
        // soon as either stops.
        if (currentSkidStartScaledTime >= 0 && !bothSkidding)
        {
            currentSkidStartScaledTime = -1;
        }
        else if (currentSkidStartScaledTime < 0 && bothSkidding)
        {
            currentSkidStartScaledTime = Time.time;
        }

        float skidDuration = currentSkidStartScaledTime < 0 ? 0 : Time.time - currentSkidStartScaledTime;
        return skidDuration > StopAfterSkidDuration;
    }

    private bool IsAtPeakOfJump()
    {
        bool previouslyAscending = currentlyAscendingInJump;
        float previousJumpYPos = currentJumpYPos;

        CarScript car = sceneSetup.PlayerCar;
        bool allInAir = !car.IsAnyWheelOnGround();
        currentJumpYPos = car.carTransform.position.y;
        // Ascending means fully airborne and higher than at the previous call. The peak is the
        // call where that turns false, which also happens if the car lands while still rising.
        currentlyAscendingInJump = allInAir && currentJumpYPos > previousJumpYPos;

        bool justStoppedAscending = previouslyAscending && !currentlyAscendingInJump;
        return justStoppedAscending;
    }

    private bool IsBadTimeToEnterSlowdown()
    {
        CarScript car = sceneSetup.PlayerCar;
        if (car.CarRespawner.CurrentRespawnPhase != CarRespawner.RespawnPhase.Idle)
        {
            return true;
        }

        // Prevent slowdown if car's rolling side to side
        Vector3 eulerAngles = car.carTransform.rotation.eulerAngles;
        // Maps the angle to -180..180; 350 becomes (530 % 360) - 180 = -10.
        float rotX = (eulerAngles.x + 180) % 360 - 180;
        float rotZ = (eulerAngles.z + 180) % 360 - 180;
        // More than 20 degrees of pitch or roll counts as a bad time.
        return Mathf.Abs(rotX) > 20 || Mathf.Abs(rotZ) > 20;
    }

    private MenuPaneBase GetInitialMenuPane()
    {
        switch (LevelLoader.NextMenuEntryPoint)
        {
            case LevelLoader.MenuEntryPoint.CareerStandings:
                return Panes.Pane_SinglePlayerLeagueTable;

            // The friends league table needs a non-empty league guid; without one this case falls
            // through to the game mode pane.
            case LevelLoader.MenuEntryPoint.MultiplayerFriendsLeagueTable:
                string leagueGuidOrNull = LevelLoader.NextMenuEntryPointLeagueGuid;
                if (!string.IsNullOrEmpty(leagueGuidOrNull))
                {
                    multiplayerFriendsLeagueTablePane.PrepareToShow(leagueGuidOrNull);
                    return multiplayerFriendsLeagueTablePane;
                }
                break;

            case LevelLoader.MenuEntryPoint.MultiplayerGlobalLeagueTable:
                return Panes.Pane_GlobalMultiplayerHome;

            default:
                break;
        }

        return Panes.Pane_GameMode;
    }

    /// <summary>
    /// Both overloads route activation through CanvasElementActivationManager rather than setting
    /// the object active directly.
    /// </summary>
    private void InternalSetMenuRootObjectActive(Image image, bool isActive)
    {
        this.CanvasElementActivationManager.SetCanvasElementActivation(image.gameObject, isActive);
    }

    private void InternalSetMenuRootObjectActive(MenuPaneBase pane, bool isActive)
    {
        this.CanvasElementActivationManager.SetCanvasElementActivation(pane.gameObject, isActive);
    }
}
