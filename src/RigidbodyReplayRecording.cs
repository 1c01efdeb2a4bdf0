/*
 * Records a rigidbody's pose into a frame compressor and drives the body back through those frames
 * during playback. BeginPlayback saves the body's state and turns gravity off. Playback steers the
 * body toward the next target frame by setting its velocities, PlaybackPaused teleports it to an
 * interpolated frame, and EndPlayback restores the saved state. Virtual CreateSnapshot and Apply
 * methods let subclasses add data. Times passed in are relative to race start; adding
 * RaceStartTimeIntoRecording turns them into times into the recording.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// Records a physics body position and rotation over time
/// </summary>
public class RigidbodyReplayRecording : IReplayRecording
{
    private Rigidbody targetBody;
    private Transform playerPosition;
    private AfterEndBehaviour afterEndBehaviour;
    private Vector3 targetBodyPositionBeforePlaybackStarted;
    private Quaternion targetBodyRotationBeforePlaybackStarted;
    private Vector3 targetBodyVelocityBeforePlaybackStarted;
    private Vector3 targetBodyAngularVelocityBeforePlaybackStarted;
    private bool targetBodyUseGravityBeforePlaybackStarted;
    private IReplayCompressor<RigidbodyReplayFrame> replayCompressor;
    /// <summary>
    /// The frame Playback is steering toward. It is replaced once playback is within one fixed step
    /// of it.
    /// </summary>
    private RigidbodyReplayFrame currentTarget;
    /// <summary>
    /// The first Snapshot always stores a full frame, even when the body is asleep.
    /// </summary>
    private bool hasRecordedAnyFrames;
    private bool previouslyWasSleeping;
    /// <summary>
    /// Protected so subclasses can check it after the base constructor has run.
    /// </summary>
    protected bool isReadOnly;
    private float raceStartTimeIntoRecording;

    public RigidbodyReplayRecording(Rigidbody targetBody, Transform playerPosition, int initialCapacity, RaceStartManager raceStartManager, AfterEndBehaviour afterEndBehaviour)
    {
        this.targetBody = targetBody;
        this.playerPosition = playerPosition;
        replayCompressor = new SlidingClusteredCompressor(initialCapacity);
        hasRecordedAnyFrames = false;
        isReadOnly = false;
        this.afterEndBehaviour = afterEndBehaviour;
        // At race start, the timestamp of the last recorded frame becomes the race start time.
        // This is skipped when read-only, so loaded or copied values stay.
        raceStartManager.OnRaceStart(() =>
            {
                if (!isReadOnly)
                    raceStartTimeIntoRecording = this.TotalDuration;
            });
    }

    /// <summary>
    /// Chains with a null player position and capacity 1000. A null reader leaves the recording
    /// writable with no frames.
    /// </summary>
    public RigidbodyReplayRecording(Rigidbody targetBody, BinaryReader readerOrNull, RaceStartManager raceStartManager, AfterEndBehaviour afterEndBehaviour)
        : this(targetBody, null, 1000, raceStartManager, afterEndBehaviour)
    {
        if (readerOrNull != null)
        {
            // This virtual call reaches subclass overrides, such as the car version that reads lap
            // times first.
            PopulateFromBinaryReader(readerOrNull);
            hasRecordedAnyFrames = true;
            isReadOnly = true;
        }
        else
        {
            hasRecordedAnyFrames = false;
        }
    }

    public RigidbodyReplayRecording(Rigidbody targetBody, RigidbodyReplayRecording viewOtherRecording, RaceStartManager raceStartManager, AfterEndBehaviour afterEndBehaviour)
        : this(targetBody, null, 0, raceStartManager, afterEndBehaviour)
    {
        // The clone comes from MakeReadOnlyClone. The race start time is copied directly because
        // the race-start callback is skipped once isReadOnly is true.
        this.replayCompressor = viewOtherRecording.replayCompressor.MakeReadOnlyClone();
        raceStartTimeIntoRecording = viewOtherRecording.raceStartTimeIntoRecording;
        hasRecordedAnyFrames = true;
        isReadOnly = true;
    }


    public float RaceStartTimeIntoRecording { get { return raceStartTimeIntoRecording; } }
    public bool IsReadOnly { get { return isReadOnly; } }

    /// <summary>
    /// Total playback time
    /// </summary>
    public float TotalDuration { get { return replayCompressor.LastRecordedFrame.Timestamp; } }

    public virtual void BeginPlayback(float timeSinceRaceStarted)
    {
        // The full physics state is saved here so EndPlayback can put the body back exactly as it
        // was.
        targetBodyPositionBeforePlaybackStarted = targetBody.position;
        targetBodyRotationBeforePlaybackStarted = targetBody.rotation;
        targetBodyVelocityBeforePlaybackStarted = targetBody.velocity;
        targetBodyAngularVelocityBeforePlaybackStarted = targetBody.angularVelocity;
        targetBodyUseGravityBeforePlaybackStarted = targetBody.useGravity;
        // Gravity is turned off so that only the velocities set by playback move the body.
        targetBody.useGravity = false;
        PlaybackPaused(timeSinceRaceStarted);
    }

    public virtual void EndPlayback()
    {
        targetBody.position = targetBodyPositionBeforePlaybackStarted;
        targetBody.rotation = targetBodyRotationBeforePlaybackStarted;
        targetBody.velocity = targetBodyVelocityBeforePlaybackStarted;
        targetBody.angularVelocity = targetBodyAngularVelocityBeforePlaybackStarted;
        targetBody.useGravity = targetBodyUseGravityBeforePlaybackStarted;
        // Copies the restored pose to the Transform at once instead of waiting for the next
        // physics step.
        UpdateTransformPositionFromRigidBody();
    }

    public void Snapshot(float timeIntoRecording)
    {
        if (isReadOnly)
            return;

        // While asleep, only an unchanged-frame marker is recorded, and the compressor is told on
        // the next full frame that the body was sleeping before it.
        if (targetBody.IsSleeping() && hasRecordedAnyFrames)
        {
            replayCompressor.RecordUnchangedSinceLastFrame(timeIntoRecording);
            previouslyWasSleeping = true;
        }
        else
        {
            // Squared distance to the player's transform, passed to the compressor with each full
            // frame.
            float distToPlayerSqr = (targetBody.position - playerPosition.position).sqrMagnitude;

            RigidbodyReplayFrame toRecord = CreateSnapshot(timeIntoRecording);
            replayCompressor.RecordFrame(toRecord, distToPlayerSqr, previouslyWasSleeping);
            previouslyWasSleeping = false;
            hasRecordedAnyFrames = true;
        }
    }

    public void MakeReadOnly()
    {
        isReadOnly = true;
    }

    /// <summary>
    /// Timestamp -1 and a position 10000 units below the origin; PlaybackPaused applies it after
    /// the end when afterEndBehaviour is Hide.
    /// </summary>
    private static readonly RigidbodyReplayFrame InvisibilityFrame = new RigidbodyReplayFrame
    {
        Timestamp = -1,
        Position = Vector3.down * 10000,
        Rotation = Quaternion.identity,
        SteerAngle = 0
    };

    public virtual void Playback(float timeSinceRaceStarted)
    {
        float timeIntoRecording = timeSinceRaceStarted + RaceStartTimeIntoRecording;

        // Looks one fixed step ahead. For example, with fixedDeltaTime 0.02, time 4.99 and a
        // target at 5.0, 5.01 ≥ 5.0, so the next target is fetched for 5.01.
        if ((timeIntoRecording + Time.fixedDeltaTime) >= currentTarget.Timestamp)
        {
            currentTarget = replayCompressor.GetNextTarget(timeIntoRecording + Time.fixedDeltaTime);
        }
        
        // If the target is still ahead, the body is steered toward it. Otherwise, as past the last
        // frame, it is placed through PlaybackPaused.
        if (timeIntoRecording < currentTarget.Timestamp)
        {
            ApplyPlaybackFrameMoving(currentTarget, currentTarget.Timestamp - timeIntoRecording, Time.fixedDeltaTime);
        }
        else
        {
            PlaybackPaused(timeSinceRaceStarted);
        }
    }

    public virtual void PlaybackPaused(float timeSinceRaceStarted)
    {
        float timeIntoRecording = timeSinceRaceStarted + RaceStartTimeIntoRecording;
        // Past the end, Hide applies the invisibility frame. Any other behaviour applies nothing,
        // so the body keeps its last pose and currentTarget keeps its last value.
        if (timeIntoRecording <= TotalDuration)
        {
            currentTarget = replayCompressor.PlaybackInterpolated(timeIntoRecording);
            ApplyPlaybackFramePaused(currentTarget);
        }
        else if (afterEndBehaviour == AfterEndBehaviour.Hide)
        {
            ApplyPlaybackFramePaused(InvisibilityFrame);
        }
    }

    /// <summary>
    /// Returns an interpolated frame without moving the body and without the past-the-end check.
    /// </summary>
    public RigidbodyReplayFrame EvaluateAtTime(float timeSinceRaceStarted)
    {
        float timeIntoRecording = timeSinceRaceStarted + RaceStartTimeIntoRecording;
        return replayCompressor.PlaybackInterpolated(timeIntoRecording);
    }

    public virtual void WriteToBinaryWriter(BinaryWriter writer)
    {
        // Layout is the race start float followed by the compressor's data, which
        // PopulateFromBinaryReader reads in the same order.
        writer.Write(raceStartTimeIntoRecording);
        replayCompressor.WriteToBinaryWriter(writer);
    }

    protected virtual void PopulateFromBinaryReader(BinaryReader reader)
    {
        raceStartTimeIntoRecording = reader.ReadSingle();
        replayCompressor.PopulateFromBinaryReader(reader);
    }

    protected virtual RigidbodyReplayFrame CreateSnapshot(float timeIntoRecording)
    {
        return new RigidbodyReplayFrame
        {
            Timestamp = timeIntoRecording,
            Position = targetBody.position,
            Rotation = targetBody.rotation
        };
    }


    protected virtual void ApplyPlaybackFrameMoving(RigidbodyReplayFrame targetFrame, float timeUntilReachTarget, float deltaTime)
    {
        // Below 0.0001 s nothing is changed, because dividing by such a small time would give very
        // large velocities.
        if (timeUntilReachTarget > 0.0001f)
        {
            // The velocity that would reach the target position in the remaining time.
            // ExpTween.Next blends the current velocity toward it, not set it outright.
            Vector3 targetLinearVelocity = (targetFrame.Position - targetBody.position) / timeUntilReachTarget;
            targetBody.velocity = ExpTween.Next(targetBody.velocity, targetLinearVelocity, deltaTime, 0.075f);

            Vector3 targetAngularVelocity = CalculateAngularVelocity(targetBody.rotation, targetFrame.Rotation, timeUntilReachTarget);
            // When the angle-axis conversion produces NaN, the body's angular velocity is left as
            // it was.
            if (!float.IsNaN(targetAngularVelocity.x))
            {
                targetBody.angularVelocity = targetAngularVelocity;
            }
        }
    }

    private static Vector3 CalculateAngularVelocity(Quaternion fromRotation, Quaternion toRotation, float timeDelta)
    {
        // The rotation that takes fromRotation to toRotation, in world space.
        Quaternion delta = toRotation * Quaternion.Inverse(fromRotation);

        float angleDeltaDegrees;
        Vector3 axis;
        delta.ToAngleAxis(out angleDeltaDegrees, out axis);
        // Takes the shorter way round. For example, 270° becomes -90° about the same axis.
        if (angleDeltaDegrees >= 180)
        {
            angleDeltaDegrees -= 360;
        }

        float angleDeltaRadians = angleDeltaDegrees * Mathf.Deg2Rad;
        // For example, 90° over 0.5 s gives 1.571 / 0.5 ≈ 3.14 rad/s about the axis.
        return angleDeltaRadians * axis / timeDelta;
    }

    protected virtual void ApplyPlaybackFramePaused(RigidbodyReplayFrame frame)
    {
        targetBody.position = frame.Position;
        targetBody.rotation = frame.Rotation;
        // Velocities are cleared so the physics step does not move the body away from the frame it
        // was just placed at.
        targetBody.angularVelocity = targetBody.velocity = Vector3.zero;
        UpdateTransformPositionFromRigidBody();
    }

    private void UpdateTransformPositionFromRigidBody()
    {
        targetBody.transform.position = targetBody.position;
        targetBody.transform.rotation = targetBody.rotation;
    }
}
