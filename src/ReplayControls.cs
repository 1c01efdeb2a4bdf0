/*
 * Runs the replay UI. Speed buttons set a target time scale that Update eases toward over a short
 * span of unscaled time. A timeline slider shows playback progress, and while it is dragged it
 * seeks the recorder to a smoothed position. Camera mode buttons found under a container either
 * turn on auto switching or fix one mode, and their tint is repainted whenever the switcher's mode
 * differs from the one last painted. Every method relies on the recorder and switcher references
 * that Start looks up.
 */
using UnityEngine;
using UnityEngine.UI;

public class ReplayControls : MonoBehaviour
{
    /// <summary>
    /// Each speed is a time scale value. UpdatePlaybackSpeed snaps to or from PauseSpeed (zero)
    /// with no tween.
    /// </summary>
    private const float SlowSlowmoSpeed = 0.16f;
    private const float SlowmoSpeed = 0.4f;
    private const float PlaySpeed = 1f;
    private const float PauseSpeed = 0.00f;

    /// <summary>
    /// Minutes are unpadded and seconds have two digits, so 75.4 s reads "1:15".
    /// </summary>
    private const string TimeTextFormat = "{0}:{1:00}";

    private const float TimeScaleTweenDuration = 0.3f;

    public InGameGUIToggler InGameGUIToggler;
    public CanvasElementActivationManager CanvasElementActivationManager;

    public Button SlowSlowmoButton;
    public Button SlowmoButton;
    public Button PlayButton;
    public Button PauseButton;

    public Slider TimeScrubber;
    public Text TimeElapsedText;
    public Text TimeRemainingText;

    private static readonly Color cameraModeButtonNormalColor = Color.white;
    private static readonly Color cameraModeButtonSelectedColor = new Color32(140, 248, 255, 117);

    /// <summary>
    /// Container game object holding a number of camera mode buttons as its direct children.
    /// </summary>
    public Transform CameraModeButtonsContainer;

    private ReplayRecorder replayRecorder;
    private CameraSwitcher cameraSwitcher;

    private bool scrubberDragHasStarted;
    /// <summary>
    /// Playback position in recording seconds that eases toward the slider's value during a drag,
    /// so seeking glides rather than jumps.
    /// </summary>
    private float scrubberSmoothedTime;

    /// <summary>
    /// The tween runs from previousTimeScale to targetTimeScale, starting at
    /// timeScaleTweeningStartUnscaledTime. Unscaled time keeps it moving even at time scale zero.
    /// </summary>
    private float targetTimeScale;
    private float previousTimeScale;
    private float timeScaleTweeningStartUnscaledTime;

    private Button[] cameraModeButtons;

    /// <summary>
    /// Update compares the current mode against this field, so tints are repainted only when the
    /// mode changes.
    /// </summary>
    private CameraSwitcher.CameraMode haveAppliedButtonHighlightsForCameraMode;

    private bool playbackHasEnded {
        get {
            return ((replayRecorder.CurrentPlaybackTimeSinceRaceStarted >= replayRecorder.TotalRecordingDurationSinceRaceStarted));
        }
    }

    private void Start(){
        replayRecorder = FindObjectOfType<ReplayRecorder>();
        cameraSwitcher = FindObjectOfType<CameraSwitcher>();

        //Subscriptions
        SlowSlowmoButton.onClick.AddListener(() => UpdatePlaybackSpeed(SlowSlowmoSpeed) );
        SlowmoButton.onClick.AddListener(() => UpdatePlaybackSpeed(SlowmoSpeed) );
        PlayButton.onClick.AddListener(Play);
        PauseButton.onClick.AddListener(Pause);

        // Initialise list of camera mode buttons
        cameraModeButtons = CameraModeButtonsContainer.GetComponentsInChildren<Button>();

        // Register the click events on all the camera mode buttons
        for (int i = 0; i < cameraModeButtons.Length; ++i) {
            AddCameraModeButtonListener(cameraModeButtons[i]);
        }

        // Paints the initial tints so the buttons match the switcher before any mode change.
        UpdateCameraModeButtonHighlights();
    }

    public void Play() {
        UpdatePlaybackSpeed(PlaySpeed);
    }

    public void Pause() {
        UpdatePlaybackSpeed(PauseSpeed);
    }

    /// <summary>
    /// The mode and flag are read once here, so the listener keeps the values that existed at
    /// registration.
    /// </summary>
    private void AddCameraModeButtonListener (Button button) {
        var cameraModeButton = button.GetComponent<CameraModeButton>();

        // Capture the camera mode in a variable for the closure passed into the event handler
        var cameraMode = cameraModeButton.CameraMode; 
        // Whether manually selecting a camera mode enables auto camera switching.
        var enablesModeSwitching = cameraModeButton.EnableAutoSwitching;

        button.onClick.AddListener(() => {
            if (enablesModeSwitching) {
                // Enable auto camera switching
                cameraSwitcher.BeginAutoModeSwitching(0f);
            } else {
                // Disable auto camera switching and manually set a camera mode
                cameraSwitcher.StopAutoModeSwitching();
                cameraSwitcher.SetCameraMode(cameraMode, true);
            }
        } );

        // The listener is added before the button is hidden.
        if (!Application.isEditor && cameraMode == CameraSwitcher.CameraMode.Scripted) {
            // Hide the scripted camera mode outside the editor
            button.gameObject.SetActive(false);
        } 
    }

    private void Update () {
        if (scrubberDragHasStarted) {
            // The slider value is a fraction of the whole recording; 0.5 on a 120 s recording
            // targets 60 s.
            var scrubberTargetTime = TimeScrubber.value * replayRecorder.TotalRecordingDuration;
            scrubberSmoothedTime= ExpTween.Next(scrubberSmoothedTime, scrubberTargetTime, Time.unscaledDeltaTime, 0.08f);

            replayRecorder.SeekPlaybackTime(scrubberSmoothedTime);

        } else {
            // tweenTime goes from 0 to 1 over 0.3 s of unscaled time. At 0.15 s it is 0.5, and
            // SmoothStep from 1 to 0.4 then gives 0.7.
            float tweenTime = Mathf.Clamp01((Time.unscaledTime - timeScaleTweeningStartUnscaledTime) / TimeScaleTweenDuration);
            Time.timeScale = Mathf.SmoothStep(previousTimeScale, targetTimeScale, tweenTime);

            // The slider counts from the start of the recording, so the race start offset is added
            // to the race-relative time before dividing.
            TimeScrubber.value = (replayRecorder.CurrentPlaybackTimeSinceRaceStarted + replayRecorder.RaceStartTimeIntoRecording) / replayRecorder.TotalRecordingDuration;

            // Pauses once at the end; checking targetTimeScale stops the call from repeating every
            // frame.
            if (playbackHasEnded && targetTimeScale != PauseSpeed) {
                UpdatePlaybackSpeed(PauseSpeed);
            }
        }

        // The clamp keeps the elapsed and remaining labels within 0 and the total duration.
        var playbackTime = Mathf.Clamp(replayRecorder.CurrentPlaybackTimeSinceRaceStarted + replayRecorder.RaceStartTimeIntoRecording, 0f, replayRecorder.TotalRecordingDuration);
        var remainingTime = replayRecorder.TotalRecordingDuration - playbackTime;

        TimeElapsedText.text = ToMinutesAndSeconds(playbackTime);
        TimeRemainingText.text = ToMinutesAndSeconds(remainingTime);

        if (cameraSwitcher.CurrentMode != haveAppliedButtonHighlightsForCameraMode) {
            UpdateCameraModeButtonHighlights();
        }
    }

    public void OnScrubberBeginDrag() {
        if (!scrubberDragHasStarted) {
            // The time scale is held at 1 while dragging because the tween branch of Update does
            // not run. OnScrubberEndDrag sets the target back directly.
            Time.timeScale = PlaySpeed;
            replayRecorder.IsScrubbingTimeline = true;
            // Seeded with the current position so the first eased step starts where playback
            // already is.
            scrubberSmoothedTime = replayRecorder.CurrentPlaybackTimeSinceRaceStarted + replayRecorder.RaceStartTimeIntoRecording;
            scrubberDragHasStarted = true;
        }
    }

    public void OnScrubberEndDrag() {

        if (scrubberDragHasStarted) {
            Time.timeScale = targetTimeScale;
            replayRecorder.IsScrubbingTimeline = false;
            scrubberDragHasStarted = false;
        }
    }

    public void Show () {
        CanvasElementActivationManager.SetCanvasElementActivation(gameObject, true, false);
        InGameGUIToggler.SetInGameGUIVisibility(false);
        // Adopts the running speed so the disabled speed button matches it on show.
        targetTimeScale = Time.timeScale;
        UpdateButtonHighlights();
    }

    public void Hide () {
        CanvasElementActivationManager.SetCanvasElementActivation(gameObject, false, false);
        InGameGUIToggler.SetInGameGUIVisibility(true);
        // Restores normal time and audio on hide whatever speed was chosen for the replay.
        Time.timeScale = 1f;
        AudioListener.pause = false;
    }

    private void UpdatePlaybackSpeed (float speed) {
        // Snaps when pausing or leaving pause. Both values are set equal, so SmoothStep in Update
        // returns that speed whatever the tween progress. Audio is paused only at zero.
        if (targetTimeScale == 0f || speed == 0f) {
            previousTimeScale = targetTimeScale = speed;
            AudioListener.pause = speed == 0f;
        } else {
            // Starts from the actual current scale, which may be partway through an earlier tween.
            previousTimeScale = Time.timeScale;
            targetTimeScale = speed;
            timeScaleTweeningStartUnscaledTime = Time.unscaledTime;
            AudioListener.pause = false;
        }

        // Choosing any nonzero speed after playback ended rewinds by seeking to 0 and reapplies
        // the current camera mode.
        if (speed > PauseSpeed && playbackHasEnded) {
            replayRecorder.SeekPlaybackTime(0);
            cameraSwitcher.SetCameraMode(cameraSwitcher.CurrentMode, true);
        }

        UpdateButtonHighlights();
    }

    private void UpdateButtonHighlights() {
        // The button for the active speed is disabled, marking it as chosen.
        SlowSlowmoButton.interactable = !Mathf.Approximately(targetTimeScale, SlowSlowmoSpeed);
        SlowmoButton.interactable = !Mathf.Approximately(targetTimeScale, SlowmoSpeed);
        PlayButton.interactable = !Mathf.Approximately(targetTimeScale, PlaySpeed);
        PauseButton.interactable = !Mathf.Approximately(targetTimeScale, PauseSpeed);
    }

    private void UpdateCameraModeButtonHighlights() {
        var currentCameraMode = cameraSwitcher.CurrentMode;
        var autoSwitching = cameraSwitcher.EnableAutoModeSwitching;

        foreach (var button in cameraModeButtons) {
            var cameraModeButton = button.GetComponent<CameraModeButton>();

            var colors = button.colors;
            // With auto switching on, only the auto-switching buttons light up. Otherwise only the
            // non-auto button whose mode matches the current one does.
            var highlight = autoSwitching ? 
                cameraModeButton.EnableAutoSwitching :
                cameraModeButton.CameraMode == currentCameraMode && !cameraModeButton.EnableAutoSwitching;

            colors.normalColor = highlight ? cameraModeButtonSelectedColor : cameraModeButtonNormalColor ;
            // Copies the normal tint to the hover tint, so hovering does not hide the selection.
            colors.highlightedColor = colors.normalColor;
            button.colors = colors;
        }

        haveAppliedButtonHighlightsForCameraMode = cameraSwitcher.CurrentMode;
    }

    private string ToMinutesAndSeconds(float numSeconds) {
        // Repeat keeps seconds in 0 to 60, so 125 s gives 2 and 5, shown as "2:05".
        return string.Format(TimeTextFormat, Mathf.FloorToInt(numSeconds / 60f), Mathf.FloorToInt(Mathf.Repeat(numSeconds, 60f)));
    }
}
