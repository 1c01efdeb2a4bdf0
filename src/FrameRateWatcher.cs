/*
 * Estimates dropped frames in each Update from the unscaled time since the previous Update and
 * Application.targetFrameRate, and keeps them in a one-second sliding window. The window total is
 * rated as OK, Poor or Severe. Once a status has lasted longer than its own threshold, and the
 * notification cooldown has passed, it calls PerformanceNotification on the OptimisationManager. A
 * single NotifyExperimentEnd callback is made after the time set through
 * NotifyExperimentEndAtTime. Init must supply the manager before either callback can fire.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class FrameRateWatcher : MonoBehaviour {
    public const float MaintainTotalOverWindowDuration = 1;

    [HideInInspector]
    public int TotalDroppedFramesOverWindow = 0;

    [HideInInspector]
    public Status CurrentStatus = Status.OK;

    private const float minDurationBetweenPerfNotifications = 2.5f;
    private const float CountAllDroppedFramesAfterSeconds = 2.5f;

    private float previousUpdateUnscaledTime;
    private float lastStatusChangeTime;
    private float earliestTimeForNextNotification;

    /// <summary>
    /// How long each status must hold before it is reported: OK 4 s, Poor 0.5 s and Severe 0.1 s,
    /// so a worse status is reported far sooner.
    /// </summary>
    private Dictionary<Status, float> raisePerfNotificationsAfterDuration = new Dictionary<Status, float>() { { Status.OK, 4 }, { Status.Poor, 0.5f }, { Status.Severe, 0.1f } };

    /// <summary>
    /// Entries are added only for Updates that dropped frames, and they leave once they are older
    /// than the window.
    /// </summary>
    private Queue<DroppedFrameLogEntry> recentDroppedFrameLog = new Queue<DroppedFrameLogEntry>(120); // Guess that we may need to keep a 2 minute log at most

    private struct DroppedFrameLogEntry {
        public float UnscaledTime;
        public int NumDroppedFrames;
    }

    public enum Status {
        OK,
        Poor,
        Severe
    }

    private float nextDequeueTime = float.MaxValue;
    private float notifyExperimentEndAtTime = float.MaxValue;
    private float sceneLoadRealtime;
    private bool hasStartedCountingAllDroppedFrames;
    private int totalTroppedFramesSinceSceneLoad;

    public float ProjectedDroppedFramesPerSecond {
        // The window is one second, so the projected rate equals the window total. For example, 5
        // frames dropped in the last second gives 5.
        get { return TotalDroppedFramesOverWindow / MaintainTotalOverWindowDuration; }
    }

    public int TotalDroppedFramesInScene {
        get { return totalTroppedFramesSinceSceneLoad; }
    }

    private OptimisationManager optimisationManager;

    public void Init(OptimisationManager optimisationManager) {
        this.optimisationManager = optimisationManager;
        // No notification can be sent within 2.5 s of Init.
        earliestTimeForNextNotification = Time.unscaledTime + CountAllDroppedFramesAfterSeconds;
        sceneLoadRealtime = Time.realtimeSinceStartup;
    }

    public void NotifyExperimentEndAtTime(float callbackTime) {
        notifyExperimentEndAtTime = callbackTime;
    }

    void Update() {
        // Small hack to stop sucking FPS in editor when play mode not focussed
        if(Camera.main == null) {
            return;
        }

        float currentUpdateUnscaledTime = Time.unscaledTime;
        float deltaUnscaledTime = currentUpdateUnscaledTime - previousUpdateUnscaledTime;
        previousUpdateUnscaledTime = currentUpdateUnscaledTime;

        // Counts how many target-rate frames fit in this Update's gap, minus the one frame that
        // was expected. For example, at 60 fps a 0.05 s gap rounds to 3 frames, which is 2
        // dropped. A target rate of zero or below never gives a positive count.
        int numFramesTakenInDeltaUnscaledTime = Mathf.RoundToInt(deltaUnscaledTime * Application.targetFrameRate);
        int numDroppedFramesIngDeltaUnscaledTime = numFramesTakenInDeltaUnscaledTime - 1;

        if(numDroppedFramesIngDeltaUnscaledTime > 0) {
            // Drops in the first 2.5 s of real time after Init are left out of the scene total,
            // but they still count toward the window.
            if(hasStartedCountingAllDroppedFrames) {
                totalTroppedFramesSinceSceneLoad += numDroppedFramesIngDeltaUnscaledTime;
            } else {
                float timeSinceSceneLoad = Time.realtimeSinceStartup - sceneLoadRealtime;
                if(timeSinceSceneLoad > CountAllDroppedFramesAfterSeconds) {
                    hasStartedCountingAllDroppedFrames = true;
                    totalTroppedFramesSinceSceneLoad += numDroppedFramesIngDeltaUnscaledTime;
                }
            }

            TotalDroppedFramesOverWindow += numDroppedFramesIngDeltaUnscaledTime;
            recentDroppedFrameLog.Enqueue(new DroppedFrameLogEntry {
                UnscaledTime = currentUpdateUnscaledTime,
                NumDroppedFrames = numDroppedFramesIngDeltaUnscaledTime
            });
            // Only the head entry's expiry is tracked, because entries are queued in time order.
            if(recentDroppedFrameLog.Count == 1) {
                // First item on the queue - record the time that we'll dequeue it by
                nextDequeueTime = currentUpdateUnscaledTime + MaintainTotalOverWindowDuration;
            }

            UpdateCurrentStatus();
        }

        // Remove expired entries from the log
        while(currentUpdateUnscaledTime > nextDequeueTime && recentDroppedFrameLog.Count > 0) {
            TotalDroppedFramesOverWindow -= recentDroppedFrameLog.Dequeue().NumDroppedFrames;
            nextDequeueTime = recentDroppedFrameLog.Count == 0 ? float.MaxValue : recentDroppedFrameLog.Peek().UnscaledTime + MaintainTotalOverWindowDuration;
            UpdateCurrentStatus();
        }

        // Possibly send a notification that performance isn't great
        if(currentUpdateUnscaledTime > earliestTimeForNextNotification) {
            float timeInCurrentStatus = currentUpdateUnscaledTime - lastStatusChangeTime;
            // Resetting lastStatusChangeTime after a notification means the same status must hold
            // for its full duration again before it is reported a second time.
            if(timeInCurrentStatus > raisePerfNotificationsAfterDuration[CurrentStatus]) {
                optimisationManager.PerformanceNotification(CurrentStatus);
                earliestTimeForNextNotification = currentUpdateUnscaledTime + minDurationBetweenPerfNotifications;
                lastStatusChangeTime = currentUpdateUnscaledTime;
            }
        }

        // Record the new FPS drop after a short duration following an experiment
        if(currentUpdateUnscaledTime > notifyExperimentEndAtTime) {
            float experimentDuration = currentUpdateUnscaledTime - notifyExperimentEndAtTime;
            // If this Update runs 0.25 s or more after the scheduled end, as after a long stall,
            // the result is marked invalid. The time is then reset, so each scheduled end gives
            // exactly one callback.
            bool isValidDuration = experimentDuration < 0.25f;
            notifyExperimentEndAtTime = float.MaxValue;
            optimisationManager.NotifyExperimentEnd(isValidDuration);
        }
    }

    private void UpdateCurrentStatus() {
        Status oldStatus = CurrentStatus;

        // Thresholds after rounding: 0 to 2 dropped per second is OK, 3 to 6 is Poor, and 7 or
        // more is Severe. For example, 6.4 rounds to 6, which is Poor.
        var roundedFpsDropped = Mathf.RoundToInt(ProjectedDroppedFramesPerSecond);

        if(roundedFpsDropped <= 2) {
            CurrentStatus = Status.OK;
        } else if(roundedFpsDropped <= 6) {
            CurrentStatus = Status.Poor;
        } else {
            CurrentStatus = Status.Severe;
        }

        if(CurrentStatus != oldStatus) {
            // This timestamp only changes on a real transition, so re-rating at the same status
            // does not restart the notification timer.
            lastStatusChangeTime = Time.unscaledTime;
        }
    }
}
