/// <summary>
/// Something in the scene that ReplayRecorder records each frame and plays back.
/// </summary>
public interface IReplayRecording {
	void Snapshot(float timeIntoRecording);

	void Playback(float timeSinceRaceStarted);

	void PlaybackPaused(float timeSinceRaceStarted);

	void BeginPlayback(float timeSinceRaceStarted);

	void EndPlayback();

	void MakeReadOnly();
}
