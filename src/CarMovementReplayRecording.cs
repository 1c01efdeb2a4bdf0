/*
 * Adds car-specific data to a rigidbody replay: each frame also stores the car's steer angle, and
 * a list of lap times into the recording is kept and saved ahead of the base data. The three
 * constructors match the base ones (record live, load from a reader or null, view another
 * recording). Each constructor calls Init after the base constructor has set isReadOnly, and Init
 * hooks lap events only for writable recordings. While playback runs, steering is locked and the
 * respawner's state is held, then restored in EndPlayback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Extension of RigidbodyReplayRecording that includes extra data specific to cars
/// </summary>
public class CarMovementReplayRecording : RigidbodyReplayRecording
{
    public CarMovementReplayRecording(CarScript carScript, Transform playerCarPosition, int initialCapacity, RaceStartManager raceStartManager, AfterEndBehaviour afterEndBehaviour)
        : base(carScript.GetComponent<Rigidbody>(), playerCarPosition, initialCapacity, raceStartManager, afterEndBehaviour)
    {
        Init(carScript);
    }

    /// <summary>
    /// The base constructor calls the overridden PopulateFromBinaryReader, so lap times are read
    /// before Init runs. C# runs field initializers before the base constructor, so the lap list
    /// already exists at that point.
    /// </summary>
    public CarMovementReplayRecording(CarScript carScript, BinaryReader readerOrNull, RaceStartManager raceStartManager, AfterEndBehaviour afterEndBehaviour)
        : base(carScript.GetComponent<Rigidbody>(), readerOrNull, raceStartManager, afterEndBehaviour)
    {
        Init(carScript);
    }

    public CarMovementReplayRecording(CarScript carScript, CarMovementReplayRecording viewOtherRecording, RaceStartManager raceStartManager, AfterEndBehaviour afterEndBehaviour)
        : base(carScript.GetComponent<Rigidbody>(), viewOtherRecording, raceStartManager, afterEndBehaviour)
    {
        Init(carScript);
        // Takes the other recording's list object itself rather than a copy. Init hooks no lap
        // events here because the base constructor has made this recording read-only.
        lapCompletionTimesIntoRecording = viewOtherRecording.lapCompletionTimesIntoRecording;
    }

    /// <summary>
    /// Returns 0 if recording does not have data for that lap
    /// </summary>
    public float GetLapStartTimeIntoRecording(int lapNumberOneBased)
    {
        // Lap 1 maps to entry 0, the first time the lap watcher fired. With 2 entries, lap 3 gives
        // index 2, which fails the bound check, logs an error and returns 0.
        int lapIndexZeroBased = lapNumberOneBased - 1;
        if (lapIndexZeroBased >= 0 && lapIndexZeroBased < lapCompletionTimesIntoRecording.Count)
        {
            return lapCompletionTimesIntoRecording[lapIndexZeroBased];
        }

        Debug.LogError("Trying to get start time for lap " + lapNumberOneBased + ", but only " + lapCompletionTimesIntoRecording.Count + " laps have been counted.");
        return 0;
    }

    private void Init(CarScript carScript)
    {
        this.carScript = carScript;

        if (!isReadOnly)
        {
            // Each lap start or finish event appends the timestamp of the latest recorded frame.
            // The lap arguments are ignored, so entry i is the time of event i+1.
            this.carScript.LapProgressWatcher.OnLapStartFinish((lapsCompleted, totalLaps) => lapCompletionTimesIntoRecording.Add(TotalDuration));
        }
    }



    protected override RigidbodyReplayFrame CreateSnapshot(float timeIntoRecording)
    {
        RigidbodyReplayFrame frame = base.CreateSnapshot(timeIntoRecording);
        frame.SteerAngle = carScript.CurrentSteerAngle;
        return frame;
    }

    protected override void ApplyPlaybackFrameMoving(RigidbodyReplayFrame targetFrame, float timeUntilReachTarget, float deltaTime)
    {
        base.ApplyPlaybackFrameMoving(targetFrame, timeUntilReachTarget, deltaTime);
        // Closes the fraction deltaTime / timeUntilReachTarget of the remaining gap each step. For
        // example, angle 0, target 10, 0.1 s to go and a 0.02 s step gives 0 + 0.02 × 10 / 0.1 =
        // 2.
        carScript.CurrentSteerAngle += deltaTime * (targetFrame.SteerAngle - carScript.CurrentSteerAngle) / timeUntilReachTarget;
    }

    protected override void ApplyPlaybackFramePaused(RigidbodyReplayFrame frame)
    {
        base.ApplyPlaybackFramePaused(frame);
        carScript.CurrentSteerAngle = frame.SteerAngle;
        carScript.HandleSimulationDiscontinuity();
    }


    public override void BeginPlayback(float timeSinceRaceStarted)
    {
        // Steering is locked and respawning is stopped before base.BeginPlayback, which teleports
        // the body to the first playback frame through PlaybackPaused.
        carScript.PreventSteering = true;

        if (carScript.CarRespawner != null)
        {
            previousRespawnState = carScript.CarRespawner.GetCurrentRespawnerStateAndStopRespawning();
        }
        carScript.HandleSimulationDiscontinuity();
        base.BeginPlayback(timeSinceRaceStarted);
    }

    public override void EndPlayback()
    {
        // The base restores the body's saved pose and velocities first, and only then are steering
        // and the respawner handed back.
        base.EndPlayback();
        carScript.PreventSteering = false;

        if (carScript.CarRespawner != null)
        {
            carScript.CarRespawner.RestoreRespawnerState(previousRespawnState);
        }
        carScript.HandleSimulationDiscontinuity();
        if (carScript.LapProgressWatcher != null)
        {
            // Resets the watcher's last-progress time so it counts from the end of playback rather
            // than from before it.
            carScript.LapProgressWatcher.ResetTimeWhenLastMadeProgressToNow();
        }
    }

    public override void Playback(float timeSinceRaceStarted)
    {
        // Negative times clamp to 0, so before the race starts the car holds the race-start frame.
        // For example, -2 becomes 0, which is RaceStartTimeIntoRecording into the recording.
        base.Playback(timeSinceRaceStarted < 0 ? 0 : timeSinceRaceStarted);
    }

    public override void PlaybackPaused(float timeSinceRaceStarted)
    {
        base.PlaybackPaused(timeSinceRaceStarted < 0 ? 0 : timeSinceRaceStarted);
    }


    public override void WriteToBinaryWriter(BinaryWriter writer)
    {
        // Layout is an int32 lap count, then one float per lap, then the base data.
        // PopulateFromBinaryReader reads in the same order.
        writer.Write(lapCompletionTimesIntoRecording.Count);
        for (int i = 0; i < lapCompletionTimesIntoRecording.Count; i++)
        {
            writer.Write(lapCompletionTimesIntoRecording[i]);
        }
        base.WriteToBinaryWriter(writer);
    }

    protected override void PopulateFromBinaryReader(BinaryReader reader)
    {
        // Clears the list first so entries from earlier data are not kept when the recording is
        // refilled.
        lapCompletionTimesIntoRecording.Clear();
        int numLaps = reader.ReadInt32();
        for (int i = 0; i < numLaps; i++)
        {
            lapCompletionTimesIntoRecording.Add(reader.ReadSingle());
        }
        base.PopulateFromBinaryReader(reader);
    }


    private CarScript carScript;
    /// <summary>
    /// Filled in BeginPlayback and handed back in EndPlayback, and only when the car has a
    /// respawner.
    /// </summary>
    private CarRespawner.RespawnerState previousRespawnState;
    private List<float> lapCompletionTimesIntoRecording = new List<float>(10);
}
