using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

/// <summary>
/// 
/// NPC that replays your top ghost until it has collided with something, whereupon it jumps to the nearest replay frame and
/// then drives smartly (NpcController) back to the frame it was at when it became derailed, at which point it starts replaying your top ghost
/// again, etc, the loop continues.
/// 
/// </summary>
///
public class NpcPlusReplayController : ControllerBase
{
    public RaceStartManager RaceStartManager;
    public CarReplayRecording ReplayRecording;
    public float ReplayTimeScale;

    private RigidbodyReplayRecording movementRecording;

    public RacingLineSet RacingLines;
    public LapProgressWatcher PlayerCar;

    // Cached
    private CarScript carScript;
    private Transform carTransform;
    private Rigidbody carRigidbody;
    private LapProgressWatcher lapProgressWatcher;

    private NpcController underlyingNpcController;

    enum DrivingMode
    {
        Replay,
        Recovery
    }

    private DrivingMode currentDrivingMode;
    private float replayModeEnteredAtTime;
    private float replayModeEnteredAtTimeSinceReplayRaceStarted;
    private float lastReplayedTimeIntoRecordingSinceRecordedRaceStarted;

    private float recoveryModeEnteredAtTime;

    private List<RigidbodyReplayFrame> recordingFramesBySnapshotInterval;
    private List<Vector3> velocitiesCorrespondingToRecordingFramesShapshots;

    private RigidbodyReplayFrame currentRecoveryTarget;
    private Vector3 velocityAtCurrentRecoveryTarget;
    private const float RecoveryLookaheadWindowSeconds = 30;

    private const float RecoveryTargetPointMinDistance = 20;
    private const float RecoveryTargetPointMinDistanceSqr = RecoveryTargetPointMinDistance * RecoveryTargetPointMinDistance;
    private const float RecoverySnapshotsIntervalSeconds = 2;

    private bool isLockedOnTarget;
    private static float LockOnTargetWhenPredictedMissDistanceSqrIsWithin = 4 * 4;

    private static float RecoveryTargetHitWithinDistanceSqrStrict = 1 * 1;
    private static float RecoveryTargetHitWithinDistanceSqrLoose = 4 * 4;

    public override void Init(CarScript car)
    {
        carScript = car;
        carTransform = carScript.transform;
        carRigidbody = carScript.carRigidbody;
        lapProgressWatcher = car.LapProgressWatcher;

        movementRecording = ReplayRecording.MovementRecording;

        // One snapshot every 2 s of the recording; for example a 61 s recording yields 31 frames
        // (t = 0, 2, ..., 60).
        recordingFramesBySnapshotInterval = new List<RigidbodyReplayFrame>(Mathf.CeilToInt(movementRecording.TotalDuration / RecoverySnapshotsIntervalSeconds));
        velocitiesCorrespondingToRecordingFramesShapshots = new List<Vector3>(recordingFramesBySnapshotInterval.Count);

        for (float t = 0; t < movementRecording.TotalDuration; t += RecoverySnapshotsIntervalSeconds)
        {
            var frame = movementRecording.EvaluateAtTime(t);
            recordingFramesBySnapshotInterval.Add(frame);

            // Sample in the future to meet velocity
            var futureFrame = movementRecording.EvaluateAtTime(t + 0.2f);
            var dt = futureFrame.Timestamp - frame.Timestamp;
            // Velocity comes from a frame 0.2 s later; near the end of the recording that frame
            // can be clamped to the same time, so a gap under 0.05 s gives zero velocity instead
            // of dividing by a tiny dt.
            var velocity = dt < 0.05f ? Vector3.zero : (futureFrame.Position - frame.Position) / dt;
            velocitiesCorrespondingToRecordingFramesShapshots.Add(velocity);
        }

        // The fallback driver lives on the same car at top skill and never wipes out on purpose;
        // it steers whenever this controller is in recovery.
        underlyingNpcController = car.gameObject.AddComponent<NpcController>();
        underlyingNpcController.RacingLines = RacingLines;
        underlyingNpcController.PlayerCar = PlayerCar;
        underlyingNpcController.SkillVsOtherNpcsInThisRace = 1;
        underlyingNpcController.SkillVsPlayer = 1;
        underlyingNpcController.ProbabilityOfDeliberatelyLosingControl = 0;
        underlyingNpcController.Init(car);

        // Starts in recovery so the car drives to a recording frame before replay begins; this
        // needs currentDrivingMode to differ from Recovery, which holds because Replay is the enum
        // default.
        EnterRecoveryMode();

        this.ScheduleRepeating("UpdateRecoveryTarget", 1);
    }

    public void HandleCollisionWithCar()
    {
        EnterRecoveryMode();
    }

    private void EnterRecoveryMode()
    {
        if (currentDrivingMode != DrivingMode.Recovery)
        {
            currentDrivingMode = DrivingMode.Recovery;

            carScript.carRigidbody.useGravity = true;
            carScript.AllowAddingForces = true;
            recoveryModeEnteredAtTime = ReplayRecorder.TimeExcludingReplays;
            UpdateRecoveryTarget();
        }
    }

    private void EnterReplayMode()
    {
        if (currentDrivingMode != DrivingMode.Replay)
        {
            currentDrivingMode = DrivingMode.Replay;

            // In replay the recording sets the pose directly, so gravity and drive forces are
            // turned off; recovery turns them back on.
            carScript.carRigidbody.useGravity = false;
            carScript.AllowAddingForces = false;
            replayModeEnteredAtTime = ReplayRecorder.TimeExcludingReplays;
            // The replay resumes at the target frame's time measured from the recorded race start.
            replayModeEnteredAtTimeSinceReplayRaceStarted = currentRecoveryTarget.Timestamp - ReplayRecording.RaceStartTimeIntoRecording;
        }
    }

    public override float GetDesiredWorldAngle()
    {
        var npcDesiredWorldAngle = underlyingNpcController.GetDesiredWorldAngle();
        if (currentDrivingMode == DrivingMode.Replay)
        {
            // Only while off screen is the replay clock nudged by at most 0.2 s per second, so
            // visible cars never jump along the track.
            if (!carScript.IsOnScreen)
            {
                // Adjust time offset - gradually reset latest jump and reset any build-up of laps ahead/behind
                // Negative progress difference means this car is in front

                const float progressToTimeOffsetFactor =
                    10; // Increase to get a stronger correction towards having the replay match actual relative positions on the circuit

                var currentTimeOffsetSeconds =
                    replayModeEnteredAtTimeSinceReplayRaceStarted - (replayModeEnteredAtTime - RaceStartManager.RaceStartTimestamp);

                var proportionOfARaceThisCarIsAheadOfPlayer =
                    lapProgressWatcher.TotalRaceProgress - PlayerCar.TotalRaceProgress; // This should presumably be zero at race start

                currentTimeOffsetSeconds +=
                    proportionOfARaceThisCarIsAheadOfPlayer *
                    progressToTimeOffsetFactor; // If the car is in front the currentTimeOffset will decrease, which means the time in the replay will fast forward to catch up the car that is behind

                if (Mathf.Abs(currentTimeOffsetSeconds) > 0.1f)
                {
                    // Moving the entry time shifts the replay playhead; a positive offset advances
                    // this value, which slows the playhead.
                    replayModeEnteredAtTime += 0.2f * Time.deltaTime * Mathf.Sign(currentTimeOffsetSeconds);
                }
            }

            var secondsSinceEnteringReplayMode = ReplayRecorder.TimeExcludingReplays - replayModeEnteredAtTime;
            var replayTimeSinceRaceStart = replayModeEnteredAtTimeSinceReplayRaceStarted + secondsSinceEnteringReplayMode * ReplayTimeScale;

            lastReplayedTimeIntoRecordingSinceRecordedRaceStarted = replayTimeSinceRaceStart;
            ReplayRecording.Playback(replayTimeSinceRaceStart);
            // The pose is driven by Playback, so the steering output is unused in replay.
            return 0;
        }

        return GetRecoveryWorldAngle(npcDesiredWorldAngle);
    }

    private float GetRecoveryWorldAngle(float npcDesiredWorldAngle)
    {
        var carPosition = carTransform.position;
        var recoveryTarget = currentRecoveryTarget.Position;
        var deltaVector = recoveryTarget - carPosition;

        var worldAngle = Mathf.Atan2(deltaVector.x, deltaVector.z) * Mathf.Rad2Deg;

        // Replay is only resumed while the car is off screen and not near visually, so the jump
        // onto the recorded pose is not seen. Otherwise the strict 1 m check below is required.
        var willStopReplayingInVision = carScript.IsNearVisually || carScript.IsOnScreen;
        if (!willStopReplayingInVision &&
            (deltaVector.sqrMagnitude < RecoveryTargetHitWithinDistanceSqrLoose))
        {
            EnterReplayMode();
            return worldAngle;
        }

        isLockedOnTarget = false;
        var recoveryTargetPlane = new Plane(-carTransform.forward, 0); // in normal pointing forwards, refer to the D in ax+by+cz+d!!!
        // The plane passes through the origin and deltaVector is relative to the car, so this is
        // the target's distance along the car's facing axis; the sign follows the plane normal
        // -forward.
        var distanceFromKnownCarPositionOnLine = recoveryTargetPlane.GetDistanceToPoint(deltaVector);

        if (distanceFromKnownCarPositionOnLine > -2 && distanceFromKnownCarPositionOnLine < 50)
        {
            // Forward by maximum one metre in 0.1 second
            var deltaSpeed = carRigidbody.velocity - velocityAtCurrentRecoveryTarget;
            if (deltaSpeed.sqrMagnitude < (30 * 30))
            {
                var deltaToRecoveryTargetInXZPlane = new Vector2(deltaVector.x, deltaVector.z);
                var unitVelocity = carRigidbody.velocity.normalized;
                var velocityDirectionInXZPlane = new Vector2(unitVelocity.x, unitVelocity.z);
                // Perpendicular part of the offset to the target relative to the velocity
                // direction, i.e. how far the current trajectory would pass from it.
                var distanceFromRecoveryTargetWhenThisTrajectory = deltaToRecoveryTargetInXZPlane - Vector2.Dot(deltaToRecoveryTargetInXZPlane, velocityDirectionInXZPlane) * velocityDirectionInXZPlane;

                var predictedMissDistanceSqr = distanceFromRecoveryTargetWhenThisTrajectory.sqrMagnitude;
                if (predictedMissDistanceSqr < LockOnTargetWhenPredictedMissDistanceSqrIsWithin) // 2m off
                {
                    isLockedOnTarget = true;

                    if (deltaVector.sqrMagnitude < RecoveryTargetHitWithinDistanceSqrStrict)
                    {
                        EnterReplayMode();
                        return worldAngle;
                    }
                }
            }
        }

        var desiredMinusWorldAngleSigned = Mathf.Repeat((npcDesiredWorldAngle - worldAngle) + 180, 360) - 180;

        // When not ready to lock on target, drive towards the player, since it will make the catch-up happen quicker
        // even if the drift/handling is a little awkward
        if (!isLockedOnTarget && Mathf.Abs(desiredMinusWorldAngleSigned) >= RecoveryLookaheadWindowSeconds)
        {
            return npcDesiredWorldAngle;
        }

        return worldAngle;
    }

    public override float GetDriveDirection()
    {
        if (currentDrivingMode == DrivingMode.Replay)
        {
            return 0;
        }

        return underlyingNpcController.GetDriveDirection();
    }

    public override void Reset()
    {
        underlyingNpcController.Reset();
        EnterRecoveryMode();
    }

    public override void SetRespawnAvailability(bool isAvailable)
    {
        // We have such advanced recovery abilities that we can afford to always recover when prompted to
        if (isAvailable) // Because we place the cars back on to a recording frame, not much would generally change if we respawned them.
        {
            EnterRecoveryMode();
        }

        underlyingNpcController.SetRespawnAvailability(isAvailable);
    }

    public override bool IsAllowingMovement()
    {
        return underlyingNpcController.IsAllowingMovement();
    }

    private void UpdateRecoveryTarget()
    {
        if (currentDrivingMode == DrivingMode.Replay)
        {
            return; // We don't need to update this while replaying, since we will enter recovery mode when we first collide
        }
        if (isLockedOnTarget)
        {
            return; // Do not move the target once visible
        }

        // Picks a frame from 30 s forwards to 30 s backwards that is visible and in front of the car, preferring the frame ahead, and preferring one closer to the current time. So NPC might choose the test frame at 50% forward in the window (i.e. 15 s ahead), but if it's not visible it tests 50% backwards (i.e. 5 s ahead) etc
        var secondsSinceEnteringRecovery = ReplayRecorder.TimeExcludingReplays - recoveryModeEnteredAtTime;
        var recoveryWindowStartSeconds = lastReplayedTimeIntoRecordingSinceRecordedRaceStarted;
        var recoveryWindowEndSeconds = lastReplayedTimeIntoRecordingSinceRecordedRaceStarted + secondsSinceEnteringRecovery * ReplayTimeScale + RecoveryLookaheadWindowSeconds;

        var firstSampleIndex = Mathf.FloorToInt(recoveryWindowStartSeconds / RecoverySnapshotsIntervalSeconds);
        var lastSampleIndex = Mathf.CeilToInt(recoveryWindowEndSeconds / RecoverySnapshotsIntervalSeconds);

        // Clamp in case of imprecision (times > race end those times in frames exactly)
        if (lastSampleIndex >= recordingFramesBySnapshotInterval.Count)
        {
            lastSampleIndex = recordingFramesBySnapshotInterval.Count - 1;
        }
        if (firstSampleIndex > lastSampleIndex)
        {
            firstSampleIndex = lastSampleIndex;
        }

        var carPosition = carTransform.position;
        var recoveryTargetPlane = new Plane(-carTransform.forward, carPosition); // in normal pointing forwards, refer to the D in ax+by+cz+d!!!

        // Coarse pass tries 10% to 40% of the window; the first frame more than 10 m along the
        // plane narrows the search to before it.
        for (float proportionOfWindow = 0.1f; proportionOfWindow < 0.5f; proportionOfWindow += 0.1f)
        {
            var testSampleIndex = firstSampleIndex + Mathf.RoundToInt(proportionOfWindow * (lastSampleIndex - firstSampleIndex));
            var testRecoveryTargetFrame = recordingFramesBySnapshotInterval[testSampleIndex];
            var testRecoveryTarget = testRecoveryTargetFrame.Position;

            var distanceOnLine = recoveryTargetPlane.GetDistanceToPoint(testRecoveryTarget);
            if (distanceOnLine > 10f)
            {
                // Found a frame in front of the car this many seconds ahead
                lastSampleIndex = testSampleIndex;
                break;
            }
        }

        // Optimized binary search
        while (lastSampleIndex > firstSampleIndex)
        {
            var testSampleIndex = (lastSampleIndex + firstSampleIndex) / 2;
            var testRecoveryTarget = recordingFramesBySnapshotInterval[testSampleIndex].Position;

            var distanceOnLine = recoveryTargetPlane.GetDistanceToPoint(testRecoveryTarget);
            if (distanceOnLine > 10f)
            {
                // Found a frame in front - search backwards
                lastSampleIndex = testSampleIndex;
            }
            else
            {
                // Found a frame behind - look forwards
                firstSampleIndex = testSampleIndex + 1;
            }
        }

        currentRecoveryTarget = recordingFramesBySnapshotInterval[lastSampleIndex];
        velocityAtCurrentRecoveryTarget = velocitiesCorrespondingToRecordingFramesShapshots[lastSampleIndex];
    }

    void OnDrawGizmos()
    {
        Gizmos.color = currentDrivingMode == DrivingMode.Replay ? Color.green : Color.red;
        Gizmos.DrawLine(carTransform.position, carTransform.position + carTransform.up * 2);
    }
}
