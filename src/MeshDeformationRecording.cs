/*
 * Records deformation impacts on a car's mesh as timestamped events and replays them. While
 * recording, collisions reported by the Meshinator are queued, and Snapshot stamps the queued
 * impacts with the snapshot time and moves them into the log. Playback applies logged impacts in
 * order up to the requested time and remembers the index of the last one applied. Seeking back
 * before that impact repairs all damage and reapplies from the start. Loaded and ghost recordings
 * are read-only. A ghost shares the other recording's impact log but sets its own race start time.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Records the car damage over time and allows it to be replicated in a car copy
/// </summary>
public class MeshDeformationRecording : IReplayRecording
{
    /// <summary>
    /// Caps the log; the pending queue is capped at one tenth of this, so at 100.
    /// </summary>
    private const int MaxImpactsToRecord = 1000;

    private ReplayRecorder replayRecorder;
    private Meshinator meshinator;
    private bool raceStartTimeIsReadOnly;

    public MeshDeformationRecording(CarScript carScript, RaceStartManager raceStartManager)
    {
        PreConstructor(carScript, raceStartManager);

        if (meshinator != null)
        {
            meshinator.OnDeformedByCollision += (localPoint, localDisplacementZeroToOne) =>
                {
                    // Once 100 impacts are pending, any further ones are dropped until the next
                    // Snapshot empties the queue. Nothing is queued while the recorder is playing
                    // back, the recording is read-only, or the log is full.
                    if (CanRecordSnapshots() && pendingImpacts.Count < MaxImpactsToRecord / 10)
                        pendingImpacts.Add(new Impact {PointLocalSpace = localPoint, ForceLocalSpace = localDisplacementZeroToOne});
                };
        }
    }

    public MeshDeformationRecording(CarScript carScript, BinaryReader loadFromReader, RaceStartManager raceStartManager)
    {
        PreConstructor(carScript, raceStartManager);

        // Both flags are set before loading so the race-start callback cannot overwrite the loaded
        // race start time.
        IsReadOnly = true;
        raceStartTimeIsReadOnly = true;
        PopulateFromBinaryReader(loadFromReader);
    }

    public MeshDeformationRecording(CarScript carScript, MeshDeformationRecording viewOtherRecording, RaceStartManager raceStartManager)
    {
        PreConstructor(carScript, raceStartManager);

        IsReadOnly = true;
        // Left false, so the race-start callback sets this ghost's race start time from its own
        // TotalDuration.
        raceStartTimeIsReadOnly = false;
        // The same list object is shared, so impacts the other recording adds later are also
        // visible here.
        impactLog = viewOtherRecording.impactLog;
    }

    public bool IsReadOnly { get; private set; }
    public float RaceStartTimeIntoRecording { get; private set; }
    public float TotalDuration { get; private set; }

    private void PreConstructor(CarScript carScript, RaceStartManager raceStartManager)
    {
        // Finds a ReplayRecorder in the scene; CanRecordSnapshots reads its IsPlayingBack flag.
        replayRecorder = Object.FindObjectOfType<ReplayRecorder>();
        meshinator = carScript.Meshinator;

        raceStartManager.OnRaceStart(() =>
            {
                // At race start, the time of the latest snapshot becomes the race start time.
                if (!raceStartTimeIsReadOnly)
                    RaceStartTimeIntoRecording = TotalDuration;
            });
    }

    private bool CanRecordSnapshots()
    {
        return !replayRecorder.IsPlayingBack && !IsReadOnly && impactLog.Count < MaxImpactsToRecord;
    }

    public void Snapshot(float timeIntoRecording)
    {
        // The log size is checked once before the batch is moved, so one batch of up to 100 can
        // take the log past MaxImpactsToRecord. All impacts in a batch get the same timestamp.
        if (pendingImpacts.Count > 0 && CanRecordSnapshots())
        {
            for (int i = 0; i < pendingImpacts.Count; i++)
            {
                Impact impact = pendingImpacts[i];
                impact.TimeIntoRecording = timeIntoRecording;
                impactLog.Add(impact);
            }
            pendingImpacts.Clear();
        }

        // Updated on every call, even when read-only or when no impacts were moved.
        TotalDuration = timeIntoRecording;
    }

    private List<Impact> impactLog = new List<Impact>(MaxImpactsToRecord);
    /// <summary>
    /// -1 means no impact has been applied yet.
    /// </summary>
    private int indexOfLastImpactReplayed = -1;
    private List<Impact> pendingImpacts = new List<Impact>(10);

    private struct Impact
    {
        public float TimeIntoRecording;
        public Vector3 PointLocalSpace;
        public Vector3 ForceLocalSpace;
    }

    public void Playback(float timeSinceRaceStarted)
    {
        PlaybackInternal(timeSinceRaceStarted);
    }

    public void PlaybackPaused(float timeSinceRaceStarted)
    {
        PlaybackInternal(timeSinceRaceStarted);
    }

    private void PlaybackInternal(float timeSinceRaceStarted)
    {
        // For example, race start at 5 s into the recording and 3 s since the race started gives 8
        // s into the recording.
        float timeIntoRecording = RaceStartTimeIntoRecording + timeSinceRaceStarted;

        //Check if rewind so far we need to reinitialise
        if (indexOfLastImpactReplayed >= 0)
        {
            float lastPlayedTime = impactLog[indexOfLastImpactReplayed].TimeIntoRecording;
            // Seeking to before the last applied impact cannot undo damage step by step, so the
            // mesh is repaired and every impact up to the new time is reapplied.
            if (lastPlayedTime > timeIntoRecording)
            {
                ForceReapplicationFromFirstImpact();
            }
        }

        // Relies on the log being in time order; the loop stops at the first impact later than the
        // target time.
        for (int impactIndex = (indexOfLastImpactReplayed + 1); impactIndex < impactLog.Count; impactIndex++)
        {
            Impact impact = impactLog[impactIndex];

            if (impact.TimeIntoRecording > timeIntoRecording)
            {
                break;
            }

            if (meshinator != null)
            {
                meshinator.ApplyImpactAtPoint(impact.PointLocalSpace, impact.ForceLocalSpace);
            }

            // The index advances even with no Meshinator, so the position in the log stays
            // correct.
            indexOfLastImpactReplayed = impactIndex;
        }
    }

    public void MakeReadOnly()
    {
        IsReadOnly = true;
    }

    public void BeginPlayback(float timeSinceRaceStarted)
    {
        // Only repairs the mesh and resets the index. Impacts come back on the next Playback or
        // PlaybackPaused call.
        ForceReapplicationFromFirstImpact();
    }

    private void ForceReapplicationFromFirstImpact()
    {
        if (meshinator != null)
        {
            meshinator.RepairAllDamage();
        }
        indexOfLastImpactReplayed = -1;
    }

    public void EndPlayback()
    {
        // Converts TotalDuration back to race-relative time, so PlaybackInternal adds
        // RaceStartTimeIntoRecording and lands on TotalDuration, applying every impact.
        float timeSinceRaceStarted = TotalDuration - RaceStartTimeIntoRecording;
        PlaybackInternal(timeSinceRaceStarted);
    }

    public void WriteToBinaryWriter(BinaryWriter writer)
    {
        // Layout is the race start float, the duration float, an int32 count, then per impact its
        // time float followed by the point and force vectors.
        writer.Write(RaceStartTimeIntoRecording);
        writer.Write(TotalDuration);

        int numImpactsToWrite = impactLog.Count;
        writer.Write(numImpactsToWrite);

        for (int i = 0; i < numImpactsToWrite; i++)
        {
            WriteImpactToBinaryWriter(writer, impactLog[i]);
        }
    }

    /// <summary>
    /// Appends to the log; the constructor that calls this starts with an empty one.
    /// </summary>
    private void PopulateFromBinaryReader(BinaryReader reader)
    {
        RaceStartTimeIntoRecording = reader.ReadSingle();
        TotalDuration = reader.ReadSingle();

        int numImpactsToRead = reader.ReadInt32();
        for (int i = 0; i < numImpactsToRead; i++)
        {
            impactLog.Add(ReadImpactFromBinaryReader(reader));
        }
    }

    private static void WriteImpactToBinaryWriter(BinaryWriter writer, Impact impact)
    {
        writer.Write(impact.TimeIntoRecording);

        SerializationUtils.Write(writer, impact.PointLocalSpace);
        SerializationUtils.Write(writer, impact.ForceLocalSpace);
    }

    private static Impact ReadImpactFromBinaryReader(BinaryReader reader)
    {
        return new Impact
        {
            TimeIntoRecording = reader.ReadSingle(),
            PointLocalSpace = SerializationUtils.ReadVector3(reader),
            ForceLocalSpace = SerializationUtils.ReadVector3(reader),
        };
    }
}
