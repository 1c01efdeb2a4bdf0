/*
 * Shows an "Updating..." spinner while a sync runs, then resolves it to success or to a
 * NetworkProblemBar failure. Show resets state and starts the slide-in. If ShowSuccess comes
 * during the slide-in, it is queued and OnFinishedAnimatingIn replays it. OnShowingSuccess changes
 * the label, and OnExited deactivates the object.
 */
using TMPro;
using UnityEngine;

public class SyncProgress : MonoBehaviour {
    private const float CanAbortAnimateInAfterDuration = 5f;
    public TextMeshProUGUI Label;
    public Animator Animator;
    public NetworkProblemBar NetworkProblemBar;
    public CanvasElementActivationManager CanvasElementActivationManager;
    private bool isAnimatingIn;
    private bool hasSuccessQueued;
    private float animateInStartedUnscaledTime;
    public void Show() {
        Label.text = "Updating...";
        isAnimatingIn = true;
        animateInStartedUnscaledTime = Time.unscaledTime;
        hasSuccessQueued = false;
        SetSelfGameObjectActive(isActive: true);
        Animator.Play("SyncProgressSlideIn");
        // Any earlier problem bar is hidden so it does not sit beside the new progress display.
        NetworkProblemBar.Hide();
    }

    public void EnsureHidden() {
        SetSelfGameObjectActive(isActive: false);
    }

    public void ShowSuccess() {
        // If the slide-in never signals its end, success is still shown after 5 s.
        bool animateInTimedOut = Time.unscaledTime - animateInStartedUnscaledTime > CanAbortAnimateInAfterDuration;
        if (isAnimatingIn && !animateInTimedOut) {
            // OnFinishedAnimatingIn replays this once isAnimatingIn is cleared, and that call then
            // takes the else branch.
            hasSuccessQueued = true;
        } else {
            Animator.Play("SpinnerShowSuccess");
        }
    }

    public void ShowFailure(NetworkProblemBar.Reason failureReason) {
        SetSelfGameObjectActive(isActive: false);
        NetworkProblemBar.Show(failureReason);
    }

    public void OnFinishedAnimatingIn() {
        isAnimatingIn = false;
        if (hasSuccessQueued) {
            ShowSuccess();
        }
    }

    public void OnShowingSuccess() {
        Label.text = "Updated";
    }

    public void OnExited() {
        SetSelfGameObjectActive(isActive: false);
    }

    private void SetSelfGameObjectActive(bool isActive) {
        CanvasElementActivationManager.SetCanvasElementActivation(gameObject, isActive);
    }
}
