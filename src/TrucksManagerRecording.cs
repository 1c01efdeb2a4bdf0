/*
 * Adapts a TrucksManager to the replay interface. Nothing is recorded: each playback call asks the
 * manager to place every truck for a race-relative time. It passes true for paused, begin and end
 * calls and false for normal playback. The members for saving, duration and read-only state throw
 * NotSupportedException.
 */
using System.IO;

/// <summary>
/// Shims TrucksManager code into fitting interface used for replay recording
/// </summary>
public class TrucksManagerRecording : IReplayRecording
{
    private TrucksManager trucksManager;
    private ReplayRecorder replayRecorder;

    public TrucksManagerRecording(TrucksManager trucksManager, ReplayRecorder replayRecorder)
    {
        this.trucksManager = trucksManager;
        this.replayRecorder = replayRecorder;
    }

    public void Snapshot(float timeIntoRecording)
    {
    }

    public void Playback(float timeSinceRaceStarted)
    {
        trucksManager.UpdateAllPositions(timeSinceRaceStarted, false);
    }

    public void PlaybackPaused(float timeSinceRaceStarted)
    {
        trucksManager.UpdateAllPositions(timeSinceRaceStarted, true);
    }

    public void BeginPlayback(float timeSinceRaceStarted)
    {
        trucksManager.UpdateAllPositions(timeSinceRaceStarted, true);
    }

    public void EndPlayback()
    {
        // Ends at the recorder's total duration since race start, the same time base the other
        // calls use, so trucks are left where the recording finished.
        trucksManager.UpdateAllPositions(replayRecorder.TotalRecordingDurationSinceRaceStarted, true);
    }
    public void MakeReadOnly()
    {
        throw new System.NotSupportedException();
    }

    public bool IsReadOnly { get { throw new System.NotSupportedException(); } }
    public void WriteToBinaryWriter(BinaryWriter writer)
    {
        throw new System.NotSupportedException();
    }

    public float TotalDuration { get { throw new System.NotSupportedException(); } }
    public float RaceStartTimeIntoRecording { get { throw new System.NotSupportedException(); } }
}
