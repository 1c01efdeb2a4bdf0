using UnityEngine;

/// <summary>
/// Plays a short "bleep" sound for each countdown number, then a long "bleep" on go.
/// Uses the same indexing as the text that appears on screen:
///     5 hidden, 4 hidden, 3 (short bleep), 2 (short bleep), 1 (short bleep), GO! (long bleep).
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class RaceStartBleeper : MonoBehaviour
{
    public CheckpointsContainer CheckpointsContainer;

    public AudioSource AudioSource;

    public AudioClip ShortBleep;

    public AudioClip LongBleep;

    void Start()
    {
        CheckpointInfo startFinishLineCheckpoint = this.CheckpointsContainer.GetStartFinishLineCheckpoint();
        // Placed at the start line so the bleeps are heard from there in 3D audio.
        this.transform.position = startFinishLineCheckpoint.InfinitePlanePoint;
    }

    public void PlayBleep(bool longBleep)
    {
        AudioSource.PlayOneShot(longBleep ? LongBleep : ShortBleep);
    }
}
