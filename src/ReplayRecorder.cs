/*
 * Records cars, scenery rigidbodies, hinge joints and truck managers each physics step, plays them
 * back, and saves replays to disk. ReplayRecorder builds one IReplayRecording per object in Init;
 * each FixedUpdate then either snapshots all of them at the elapsed recording time or plays them
 * back at a time counted from race start, and StartPlayback and EndPlayback switch mode, camera,
 * UI and ghost cars as a pair. SlidingClusteredCompressor keeps rigidbody frames sparsely,
 * overwriting the last frame while a straight line from the frame before it stays within a
 * distance-dependent error, and finds playback frames by stepping forward or by binary search.
 * ReplayStore maps replay ids to files and removes saved files over 1 MiB, and
 * AggregateReplayRecording forwards each lifecycle call to a fixed array of child recordings.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class SlidingClusteredCompressor : IReplayCompressor<RigidbodyReplayFrame>
{
    /// <summary>
    /// The lookups below rely on timestamps ascending, which holds when RecordFrame is called with
    /// increasing times.
    /// </summary>
    readonly List<RigidbodyReplayFrame> storedFrames;

    /// <summary>
    /// A frame from inside the current run of overwritten frames, sampled when the run length
    /// reaches 1, 2, 4, 8 and so on, so it lies between the run's middle and end; RecordFrame tests
    /// it against the straight line that would replace the run.
    /// </summary>
    RigidbodyReplayFrame roughlyMiddleSkippedFrame;
    int skippedFrameCount = 0;
    int currentPlaybackFrameIndex = 0;
    int storeNextSkippedFrameAtCount = 1;

    public SlidingClusteredCompressor(int initialCapacity)
    {
        storedFrames = new List<RigidbodyReplayFrame>(initialCapacity);
    }

    /// <summary>
    /// Shares the given list instead of copying it, with its own playback index starting at 0, so a
    /// clone sees frames the original still records.
    /// </summary>
    private SlidingClusteredCompressor(List<RigidbodyReplayFrame> readExistingStoredFrames)
    {
        storedFrames = readExistingStoredFrames;
    }

    /// <summary>
    /// Returns the frame after the one covering afterTime, or the last frame when playback is at or
    /// past the end.
    /// </summary>
    public RigidbodyReplayFrame GetNextTarget(float afterTime)
    {
        UpdateCurrentPlaybackFrame(afterTime);
        return currentPlaybackFrameIndex < storedFrames.Count - 1 ? storedFrames[currentPlaybackFrameIndex + 1] : LastRecordedFrame;
    }

    /// <summary>
    /// Needs at least one stored frame. Example: frames at t=2 with position (0,0,0) and t=4 with
    /// (10,0,0), played at t=3, give proportion 0.5 and position (5,0,0); the steer angle
    /// interpolates the short way round.
    /// </summary>
    public RigidbodyReplayFrame PlaybackInterpolated(float timeIntoPlayback)
    {
        UpdateCurrentPlaybackFrame(timeIntoPlayback);

        int nextPlaybackFrameIndex = currentPlaybackFrameIndex + 1;

        if (nextPlaybackFrameIndex >= storedFrames.Count)
        {
            // e.g. - stopped at end, or >1 time frame beyond end, just play the end
            nextPlaybackFrameIndex = currentPlaybackFrameIndex;
        }

        var first = storedFrames[currentPlaybackFrameIndex];
        var next = storedFrames[nextPlaybackFrameIndex];

        // Equal timestamps occur at the end, where both indices point at the last frame, and would
        // otherwise give InverseLerp a zero-width range.
        if (first.Timestamp == next.Timestamp)
        {
            return first;
        }

        float proportion = Mathf.InverseLerp(first.Timestamp, next.Timestamp, timeIntoPlayback);

        return new RigidbodyReplayFrame
        {
            Timestamp = timeIntoPlayback,
            Position = Vector3.Lerp(first.Position, next.Position, proportion),
            Rotation = Quaternion.Lerp(first.Rotation, next.Rotation, proportion),
            SteerAngle = Mathf.LerpAngle(first.SteerAngle, next.SteerAngle, proportion)
        };
    }

    public IReplayCompressor<RigidbodyReplayFrame> MakeReadOnlyClone()
    {
        return new SlidingClusteredCompressor(storedFrames);
    }

    /// <summary>
    /// Sequential playback usually stays in the current interval or moves into the next one, so
    /// those are tried before the search; seeking backwards or skipping ahead falls through to it.
    /// The increment can briefly push the index past the end before the search corrects it.
    /// </summary>
    void UpdateCurrentPlaybackFrame(float timeIntoPlayback)
    {
        if (!CurrentPlaybackFrameContainsTime(timeIntoPlayback))
        {
            currentPlaybackFrameIndex++;

            if (!CurrentPlaybackFrameContainsTime(timeIntoPlayback))
            {
                UpdatePlaybackFrameIndexByBinarySearch(timeIntoPlayback);
            }
        }
    }

    /// <summary>
    /// Intervals are half open, [frame i, frame i+1), and the last frame never contains a time, so
    /// playback at the end always reaches the binary search.
    /// </summary>
    bool CurrentPlaybackFrameContainsTime(float timeIntoPlayback)
    {
        if (currentPlaybackFrameIndex < storedFrames.Count - 1)
        {
            if (storedFrames[currentPlaybackFrameIndex].Timestamp <= timeIntoPlayback)
            {
                if (storedFrames[currentPlaybackFrameIndex + 1].Timestamp > timeIntoPlayback)
                {
                    return true;
                }
            }
        }

        return false;
    }

    void UpdatePlaybackFrameIndexByBinarySearch(float timeIntoPlayback)
    {
        // Times at or after the last timestamp pin the index to the last frame, which
        // PlaybackInterpolated then returns unchanged.
        if (timeIntoPlayback >= LastRecordedFrame.Timestamp)
        {
            // Error / end case:
            currentPlaybackFrameIndex = storedFrames.Count - 1;
        }
        else
        {
            // Less data points than it may naively seem: since a "holding" frame is removed if the car
            // is practically stationary, but such frame is needed to play the game forward to the next point:
            currentPlaybackFrameIndex = BinarySearchForLastFrameContainingTime(timeIntoPlayback);
        }
    }

    /// <summary>
    /// Finds the largest index whose timestamp is at or below the time; rounding the midpoint up
    /// keeps the loop from stalling when max is min + 1. Example: timestamps 0, 1, 2, 3 and time
    /// 1.5: mid 2 is too late so max becomes 1, mid 1 fits so min becomes 1, result 1. A time
    /// before the first frame gives 0.
    /// </summary>
    int BinarySearchForLastFrameContainingTime(float timeIntoPlayback)
    {
        int min = 0, max = storedFrames.Count - 1;
        while (min < max)
        {
            // Source: https://stackoverflow.com/a/22003456
            int mid = min + ((max - min + 1) / 2);

            if (storedFrames[mid].Timestamp > timeIntoPlayback)
            {
                max = mid - 1;
            }
            else
            {
                min = mid;
            }
        }
        return min;
    }

    /// <summary>
    /// Throws when no frames are stored.
    /// </summary>
    public RigidbodyReplayFrame LastRecordedFrame
    {
        get
        {
            return storedFrames[storedFrames.Count - 1];
        }
    }

    /// <summary>
    /// The first two frames are always appended. After that, a new frame replaces the last one when
    /// a straight line from the second-last frame to it passes close enough to the sampled skipped
    /// frame; ensureRetainPreviousFrame forces an append so the current last frame is kept.
    /// </summary>
    public void RecordFrame(RigidbodyReplayFrame frame, float distanceSquaredFromPlayer, bool ensureRetainPreviousFrame)
    {
        // Add or overwrite?
        if (storedFrames.Count > 1 && ShouldOverwriteNMinusOneFrame(frame, distanceSquaredFromPlayer) && !ensureRetainPreviousFrame)
        {
            // We don't need the second-last frame to accurately playback the game - the new frame will do fine.
            // To accurately interpolate in future, it's best to slide the overwritten frame into place as a
            // new more "accurate" version of the frame that would normally be in the middle of the "removed" set of frames.
            // This "sort of" will fill in the missing jerkiness that the player predicted:
            if (++skippedFrameCount >= storeNextSkippedFrameAtCount)
            {
                roughlyMiddleSkippedFrame = storedFrames[storedFrames.Count - 1];
                // Doubling the threshold means a run of N overwrites samples only about log2(N)
                // frames.
                storeNextSkippedFrameAtCount *= 2;
            }
            storedFrames[storedFrames.Count - 1] = frame;
        }
        else
        {
            // We do need this datapoint after all
            storedFrames.Add(frame);
            // Using the just-appended frame as the sample makes the next call test whether that
            // frame lies on the line from its predecessor to the following frame.
            skippedFrameCount = 0;
            storeNextSkippedFrameAtCount = 1;
            roughlyMiddleSkippedFrame = frame;
        }
    }

    public void RecordUnchangedSinceLastFrame(float timeIntoRecording)
    {
        if (storedFrames.Count > 0)
        {
            var lastFrame = LastRecordedFrame;
            // Only the time moves forward, so playback holds the last pose until timeIntoRecording
            // without adding a frame.
            lastFrame.Timestamp = timeIntoRecording;
            storedFrames[storedFrames.Count - 1] = lastFrame;
        }
        // if no record ever happened in this recording, an initial recording frame will get generated eventually
        // and the timestamp will be set correctly
    }

    public void WriteToBinaryWriter(BinaryWriter writer)
    {
        // Write each frame:
        int numFrames = storedFrames.Count;
        // Layout is a 32-bit frame count followed by that many frames, the same layout
        // PopulateFromBinaryReader reads back.
        writer.Write(numFrames);
        for (int i = 0; i < numFrames; i++)
        {
            RigidbodyReplayFrame.Write(storedFrames[i], writer);
        }
    }

    public void PopulateFromBinaryReader(System.IO.BinaryReader reader)
    {
        // Read the number of frames:
        int numFrames = reader.ReadInt32();
        if (numFrames < 0)
        {
            throw new InvalidDataException("Replay frame count is negative: " + numFrames);
        }

        // Loading replaces any existing frames, including those seen by a clone sharing this list.
        storedFrames.Clear();

        // Allocate memory for our list of frames now to save memory reallocations as we load the frames
        // (never reserving more entries than there are bytes left to read them from):
        int capacity = 0;
        if (reader.BaseStream.CanSeek)
        {
            long remainingBytes = reader.BaseStream.Length - reader.BaseStream.Position;
            // For non-seekable streams the capacity stays 0 and the list grows as frames are read.
            capacity = (int)Math.Min((long)numFrames, Math.Max(0L, remainingBytes));
        }
        storedFrames.Capacity = capacity;

        // Read each frame:
        for (int frameIdx = 0; frameIdx < numFrames; frameIdx++)
        {
            storedFrames.Add(RigidbodyReplayFrame.Read(reader));
        }
    }

    /// <summary>
    /// Example: second-last frame at t=1, position (0,0,0); sampled frame at t=2, (1,0.2,0); new
    /// frame at t=3, (2,0,0). The proportion is 0.5, the line gives (1,0,0), and the squared error
    /// 0.04 is under the 0.30 allowed at 30 units away, so the frame is overwritten; within 10
    /// units the 0.01 limit keeps it.
    /// </summary>
    bool ShouldOverwriteNMinusOneFrame(RigidbodyReplayFrame newFrameN, float distanceSquaredFromPlayer)
    {
        // Frame 0 is stationary, frame 1 is where the car first moved, then frames [2..n-1] are movement frames we
        // hop-jerk through until frame at time [n] is reached.
        RigidbodyReplayFrame oldFrameN1 = storedFrames[storedFrames.Count - 2];

        // Intuition for the below formula: if we overwrite old frame (n-1) with new frame n, then we want the new
        // set of interpolations to "if availableTDiff == 1, totalTDiff == 1, proportionNowClamped should be 1
        // i.e. equals the new point, including the newly overwritten frame (n-1)
        // if availableTDiff < totalTDiff, proportionNowClamped should be < 1"
        float proportionOfTotalTimeDifferencePassedInTimeIfWeOverwriteFrameNMinusOne =
            (roughlyMiddleSkippedFrame.Timestamp - oldFrameN1.Timestamp) / (newFrameN.Timestamp - oldFrameN1.Timestamp);

        // Now we know our interpolated position "now" when we actually overwrite Frame [N-1] with frame [N]:
        var posNowIfWeOverwriteFrameNMinusOne = Vector3.Lerp(oldFrameN1.Position,
                                                             newFrameN.Position,
                                                             proportionOfTotalTimeDifferencePassedInTimeIfWeOverwriteFrameNMinusOne);

        var permittedError = GetMaxPositionErrorSquared(distanceSquaredFromPlayer);

        // Finally, compute the error - the deviation from where we were actually going to be from where we'll be
        // if we replace Frame N-1 with Frame N:
        var errorInPositionIfWeOverwriteFrameNMinusOne = (posNowIfWeOverwriteFrameNMinusOne - roughlyMiddleSkippedFrame.Position).sqrMagnitude;

        return errorInPositionIfWeOverwriteFrameNMinusOne < permittedError;
    }

    /// <summary>
    /// Compares squared distance with the squares of 100, 50, 25 and 10 units and returns a squared
    /// error limit, so frames far from the player may drift more; 1.5 squared is about 1.22 units.
    /// </summary>
    float GetMaxPositionErrorSquared(float distanceSquaredFromPlayer)
    {
        if (distanceSquaredFromPlayer > 100 * 100)
        {
            return 1.5f;
        }
        else if (distanceSquaredFromPlayer > 50 * 50)
        {
            return 0.60f;
        }
        else if (distanceSquaredFromPlayer > 25 * 25)
        {
            return 0.30f;
        }
        else if (distanceSquaredFromPlayer > 10 * 10)
        {
            return 0.10f;
        }
        return 0.01f;
    }
}

public static class ReplayStore
{
    /// <summary>
    /// 1 MiB limit on a saved replay file.
    /// </summary>
    const int MaxSavedReplaySizeBytes = 1024 * 1024;

    static string GetReplayFullPath(string persistentDataPath, string replayGuid)
    {
        // Files live at persistentDataPath/replays/replayGuid.
        string dir = Path.Combine(persistentDataPath, "replays");
        return Path.Combine(dir, replayGuid);
    }

    public static bool SaveReplay(CarReplayRecording carReplayRecording, string persistentDataPath, string replayGuid)
    {
        string fullPath = GetReplayFullPath(persistentDataPath, replayGuid);

        // Create the directory's path if it doesn't exist, as otherwise creating the file will fail:
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

        // FileMode.Create replaces any existing replay with the same id.
        using (var writer = new BinaryWriter(new FileStream(fullPath, FileMode.Create)))
        {
            carReplayRecording.WriteToBinaryWriter(writer);
            writer.Flush();
        }

        // Size is checked after the writer is disposed, so the length includes all flushed data;
        // an oversized file is written in full and then removed.
        if (new FileInfo(fullPath).Length > MaxSavedReplaySizeBytes)
        {
            // Security paranoia - make sure you can't save a massive fake multiple-terabyte replay to our servers:
            File.Delete(fullPath);
            return false;
        }

        return true;
    }

    public static bool HasReplayLocally(string persistentDataPath, string replayGuid)
    {
        return File.Exists(GetReplayFullPath(persistentDataPath, replayGuid));
    }

    public static string GetReplayFilePath(string persistentDataPath, string replayGuid)
    {
        return GetReplayFullPath(persistentDataPath, replayGuid);
    }

    public static CarReplayRecording LoadReplay(CarScript attachToCar, string persistentDataPath, string replayGuid, RaceStartManager raceStartManager, AfterEndBehaviour afterEndBehaviour)
    {
        string fullPath = GetReplayFullPath(persistentDataPath, replayGuid);
        // FileMode.Open throws when the file is missing, and the reader is disposed on return, so
        // the recording must be fully read inside CreateToPlayBackFromBinaryReader.
        using (var reader = new BinaryReader(new FileStream(fullPath, FileMode.Open)))
        {
            return CarReplayRecording.CreateToPlayBackFromBinaryReader(attachToCar, reader, raceStartManager, afterEndBehaviour);
        }
    }

    public static byte[] LoadReplayBytes(string persistentDataPath, string replayGuid)
    {
        string fullPath = GetReplayFullPath(persistentDataPath, replayGuid);
        if (File.Exists(fullPath))
        {
            return File.ReadAllBytes(fullPath);
        }
        // Returns null, not an empty array, when no local file exists.
        return null;
    }
}

public class ReplayRecorder : MonoBehaviour
{
    /// <summary>
    /// Example: a 25-second recording starts playback at 15 s; a 6-second one starts at 0.
    /// </summary>
    const float StartPlaybackAtTMinus = 10; // for the sake of rocket explosions

    const int InitialRecordingCapacityForScenery = 50;
    const int InitialRecordingCapacityForNPCs = 1500;
    const int InitialRecordingCapacityForPlayer = 6000;

    public enum Mode { Recording, Playback }
    public delegate void ReplayStateChangedHandler(bool isReplaying);
    public event ReplayStateChangedHandler ReplayStateChanged;

    internal bool IsPlayingBack;
    internal bool IsScrubbingTimeline;

    /// <summary>
    /// Time since level start
    /// </summary>
    public static float TimeExcludingReplays = 0;

    public PauseMenu PauseMenu;
    public ReplayControls ReplayControls;
    public CameraSwitcher CameraSwitcher;
    CameraSwitcher.CameraMode cameraModeBeforePlayback;
    bool cameraEnableModeSwitchingBeforePlayback;

    Mode mode;
    CarReplayRecording playerCarRecording;
    IReplayRecording[] recordings;
    GameObject ghostCarsContainer;
    /// <summary>
    /// Time.fixedTime at which recording time is zero; EndPlayback moves it forward so recording
    /// time excludes playback.
    /// </summary>
    float recordingStartTime;
    float recordingDuration;
    float raceStartTimeIntoRecording;
    /// <summary>
    /// Time.fixedTime at which race-relative playback time would be zero; playback time is
    /// Time.fixedTime minus this value.
    /// </summary>
    float playbackStartTimeSinceRaceStarted;
    float scaledTimeBeforePlaybackStarted;
    float totalTimeSpentDuringPlayback = 0;
    float previousScrubbingPlaybackFixedTime;
    /// <summary>
    /// Fixed-time gap between consecutive FixedUpdate calls while scrubbing.
    /// </summary>
    internal float ScrubbingFixedDeltaTime;
    PausedUpdateHelper pausedUpdateHelper;

    public float TotalRecordingDuration
    {
        get { return recordingDuration; }
    }

    public float TotalRecordingDurationSinceRaceStarted
    {
        get { return recordingDuration - raceStartTimeIntoRecording; }
    }

    public float RaceStartTimeIntoRecording
    {
        get { return raceStartTimeIntoRecording; }
    }

    public float CurrentPlaybackTimeSinceRaceStarted
    {
        get { return Time.time - playbackStartTimeSinceRaceStarted; }
    }

    public CarReplayRecording PlayerCarRecording
    {
        get { return playerCarRecording; }
    }

    /// <summary>
    /// Builds the recording list in a fixed order: cars, rigidbodies under DynamicSceneryContainer,
    /// each car's hinge joints, then every TrucksManager. Ghost cars reuse their stored recording;
    /// other cars get a new one sized by whether they are the player. FixedUpdate reads
    /// playerCarRecording, so playerCar should be among carsToRecord.
    /// </summary>
    public void Init(CarScript[] carsToRecord, GameObject ghostCarsContainer, CarScript playerCar, RaceStartManager raceStartManager)
    {
        this.ghostCarsContainer = ghostCarsContainer;

        var recordingsList = new List<IReplayRecording>();

        for (int carIdx = 0; carIdx < carsToRecord.Length; carIdx++)
        {
            CarScript carScript = carsToRecord[carIdx];

            CarReplayRecording recording;
            GhostCarScript maybeGhost = carScript.GetComponent<GhostCarScript>();
            if (maybeGhost != null)
            {
                recording = maybeGhost.Recording;
            }
            else
            {
                int initialCapacity = (carScript == playerCar) ? InitialRecordingCapacityForPlayer : InitialRecordingCapacityForNPCs;
                recording = CarReplayRecording.CreateToRecordCar(carScript, playerCar.transform, initialCapacity, raceStartManager);
            }

            recordingsList.Add(recording);

            if (carScript == playerCar)
            {
                playerCarRecording = recording;
            }
        }

        var sceneSetup = FindObjectOfType<SceneSetup>();
        // Record physics objects:
        var dynamicObjects = sceneSetup.DynamicSceneryContainer.gameObject.GetComponentsInChildren<Rigidbody>();
        for (int i = 0; i < dynamicObjects.Length; i++)
        {
            recordingsList.Add(new RigidbodyReplayRecording(dynamicObjects[i],
                                                            playerCar.transform,
                                                            InitialRecordingCapacityForScenery,
                                                            raceStartManager,
                                                            AfterEndBehaviour.Freeze));
        }

        for (int carIdx = 0; carIdx < carsToRecord.Length; carIdx++)
        {
            // Record hinge joints:
            var joints = carsToRecord[carIdx].GetComponents<HingeJoint>();
            for (int i = 0; i < joints.Length; i++)
            {
                recordingsList.Add(new HingeJointRecording(joints[i]));
            }
        }

        var trucksManagers = FindObjectsOfType<TrucksManager>();
        for (int i = 0; i < trucksManagers.Length;i++)
        {
            recordingsList.Add(new TrucksManagerRecording(trucksManagers[i], this));
        }

        recordings = MakeArray(recordingsList);

        mode = Mode.Recording;
        recordingStartTime = Time.fixedTime;

        pausedUpdateHelper = FindObjectOfType<PausedUpdateHelper>();

        // Captures recording time at race start, as last set by a fixed-step snapshot.
        raceStartManager.OnRaceStart(delegate
        {
            raceStartTimeIntoRecording = TotalRecordingDuration;
        });
    }

    public void StartPlayback()
    {
        mode = Mode.Playback;
        scaledTimeBeforePlaybackStarted = Time.time;

        float playbackTime = Mathf.Clamp(recordingDuration - StartPlaybackAtTMinus, 0, recordingDuration);
        // Example: a 40-second recording whose race began 5 s in starts playback at 30 s, which is
        // 25 s since race start, so the anchor is set 25 s before the current fixed time and
        // PlaybackSnapshots continues from 25.
        float timeSinceRaceStarted = playbackTime - raceStartTimeIntoRecording;
        playbackStartTimeSinceRaceStarted = Time.fixedTime - timeSinceRaceStarted;

        for (int recordingIdx = 0; recordingIdx < recordings.Length; recordingIdx++)
        {
            recordings[recordingIdx].BeginPlayback(timeSinceRaceStarted);
        }

        IsPlayingBack = true;
        IsScrubbingTimeline = false;
        OnReplayStateChanged();

        PauseMenu.Hide();
        ReplayControls.Show();

        // Camera mode and auto-switching are saved here and restored in EndPlayback, so each
        // StartPlayback should be matched by one EndPlayback.
        cameraModeBeforePlayback = CameraSwitcher.CurrentMode;
        cameraEnableModeSwitchingBeforePlayback = CameraSwitcher.EnableAutoModeSwitching;
        CameraSwitcher.SetCameraMode(CameraSwitcher.CameraMode.FollowObjectMidFixed, true);

        SetAllGhostCarsActive(false);
    }

    public void EndPlayback()
    {
        mode = Mode.Recording;
        // Shifting the start time by the current duration makes recordingDuration resume from its
        // value before playback; a 40-second recording resumes at 40 rather than counting the time
        // spent watching.
        recordingStartTime = Time.fixedTime - recordingDuration;

        for (int recordingIdx = 0; recordingIdx < recordings.Length; recordingIdx++)
        {
            recordings[recordingIdx].EndPlayback();
        }

        IsPlayingBack = false;
        IsScrubbingTimeline = false;
        OnReplayStateChanged();

        // Adds this playback's scaled time to the total that TimeExcludingReplays subtracts.
        totalTimeSpentDuringPlayback += Time.time - scaledTimeBeforePlaybackStarted;

        ReplayControls.Hide();
        PauseMenu.Show();

        if (cameraEnableModeSwitchingBeforePlayback)
        {
            CameraSwitcher.BeginAutoModeSwitching(3);
        }
        else
        {
            CameraSwitcher.StopAutoModeSwitching();
        }
        CameraSwitcher.SetCameraMode(cameraModeBeforePlayback, true);

        SetAllGhostCarsActive(true);

        pausedUpdateHelper.RunSinglePhysicsFrame();
    }

    /// <summary>
    /// Re-anchors playback time as StartPlayback does and poses every recording at that moment
    /// through PlaybackPaused.
    /// </summary>
    public void SeekPlaybackTime(float timeIntoRecording)
    {
        float timeSinceRaceStarted = timeIntoRecording - raceStartTimeIntoRecording;
        playbackStartTimeSinceRaceStarted = Time.fixedTime - timeSinceRaceStarted;

        for (int recordingIdx = 0; recordingIdx < recordings.Length; recordingIdx++)
        {
            recordings[recordingIdx].PlaybackPaused(timeSinceRaceStarted);
        }
    }

    /// <summary>
    /// Searches CarReplayRecording entries only; returns null when the car has none.
    /// </summary>
    public CarReplayRecording TryFindRecordingForCar(CarScript carScript)
    {
        for (int i = 0; i < recordings.Length; i++)
        {
            var recording = recordings[i] as CarReplayRecording;
            if (recording != null && recording.CarScript == carScript)
            {
                return recording;
            }
        }
        return null;
    }

    void Update()
    {
        if (!IsPlayingBack)
        {
            TimeExcludingReplays = Time.time - totalTimeSpentDuringPlayback;
        }
    }

    void FixedUpdate()
    {
        if (mode == Mode.Recording)
        {
            // recordings is null until Init runs, and recording stops once the player's recording
            // is read-only.
            if (recordings != null && !playerCarRecording.IsReadOnly)
            {
                RecordSnapshots();
            }
        }
        else if (mode == Mode.Playback)
        {
            // While scrubbing, FixedUpdate only measures the time between fixed steps and does not
            // advance playback.
            if (IsScrubbingTimeline)
            {
                ScrubbingFixedDeltaTime = Time.fixedTime - previousScrubbingPlaybackFixedTime;
                previousScrubbingPlaybackFixedTime = Time.fixedTime;
            }
            else
            {
                PlaybackSnapshots();
            }
        }
    }

    void RecordSnapshots()
    {
        // Abstractly, we don't start recording at the same time as the level starts:
        recordingDuration = Time.fixedTime - recordingStartTime;

        for (int recordingIdx = 0; recordingIdx < recordings.Length; recordingIdx++)
        {
            // Every recording receives the same elapsed time, measured from recordingStartTime
            // rather than from race start.
            recordings[recordingIdx].Snapshot(recordingDuration);
        }
    }

    void PlaybackSnapshots()
    {
        // Playback times are relative to race start, unlike the recording times passed to
        // Snapshot.
        float timeSinceRaceStarted = Time.fixedTime - playbackStartTimeSinceRaceStarted;

        for (int recordingIdx = 0; recordingIdx < recordings.Length; recordingIdx++)
        {
            recordings[recordingIdx].Playback(timeSinceRaceStarted);
        }
    }

    void OnReplayStateChanged()
    {
        if (ReplayStateChanged != null)
        {
            // Subscribers get true while in Playback mode.
            ReplayStateChanged((mode == Mode.Playback));
        }
    }

    void SetAllGhostCarsActive(bool active)
    {
        ghostCarsContainer.SetActive(active);
    }

    /// <summary>
    /// Copies the list into a new array in the same order.
    /// </summary>
    T[] MakeArray<T>(IList<T> values)
    {
        var array = new T[values.Count];
        for (int c = 0; c < values.Count; c++)
        {
            array[c] = values[c];
        }
        return array;
    }
}

/// <summary>
/// A wrapper that includes multiple other IReplayRecordings (including car position, hinge joints etc)
/// </summary>
public abstract class AggregateReplayRecording : IReplayRecording
{
    /// <summary>
    /// The array reference is kept, not copied, and its length cached; every forwarding method
    /// visits children in array order.
    /// </summary>
    readonly IReplayRecording[] recordings;
    readonly int numRecordings;

    public AggregateReplayRecording(IReplayRecording[] recordings)
    {
        this.recordings = recordings;
        numRecordings = recordings.Length;
    }

    public void Snapshot(float timeIntoRecording)
    {
        for (int i = 0; i < numRecordings; i++)
        {
            recordings[i].Snapshot(timeIntoRecording);
        }
    }

    public void Playback(float timeSinceRaceStarted)
    {
        for (int i = 0; i < numRecordings; i++)
        {
            recordings[i].Playback(timeSinceRaceStarted);
        }
    }

    public void PlaybackPaused(float timeSinceRaceStarted)
    {
        for (int i = 0; i < numRecordings; i++)
        {
            recordings[i].PlaybackPaused(timeSinceRaceStarted);
        }
    }

    public void MakeReadOnly()
    {
        for (int i = 0; i < numRecordings; i++)
        {
            recordings[i].MakeReadOnly();
        }
    }

    public void BeginPlayback(float timeSinceRaceStarted)
    {
        for (int i = 0; i < numRecordings; i++)
        {
            recordings[i].BeginPlayback(timeSinceRaceStarted);
        }
    }

    public void EndPlayback()
    {
        for (int i = 0; i < numRecordings; i++)
        {
            recordings[i].EndPlayback();
        }
    }

    /// <summary>
    /// Subclasses supply read-only state, serialisation, durations and the movement recording; this
    /// class only forwards the lifecycle calls.
    /// </summary>
    public abstract bool IsReadOnly { get; }

    public abstract void WriteToBinaryWriter(BinaryWriter writer);

    public abstract float TotalDuration { get; }

    /// <summary>
    /// Time the race start (when 3,2,1... starts) occurs in this replay,
    /// measured in seconds since recording or playback started.
    /// </summary>
    public abstract float RaceStartTimeIntoRecording { get; }

    public abstract RigidbodyReplayRecording MovementRecording { get; }
}
