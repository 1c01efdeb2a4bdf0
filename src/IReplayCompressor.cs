using System.IO;

/// <summary>
/// Stores the recorded frames of one replay track, dropping frames that can be interpolated (see
/// SlidingClusteredCompressor).
/// </summary>
public interface IReplayCompressor<T> {
	T LastRecordedFrame { get; }

	void RecordFrame(T frame, float distanceSquaredFromPlayer, bool ensureRetainPreviousFrame);

	void RecordUnchangedSinceLastFrame(float timeIntoRecording);

	T GetNextTarget(float afterTime);

	T PlaybackInterpolated(float timeIntoPlayback);

	IReplayCompressor<T> MakeReadOnlyClone();

	void WriteToBinaryWriter(BinaryWriter writer);

	void PopulateFromBinaryReader(BinaryReader reader);
}
