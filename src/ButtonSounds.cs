/*
 * Plays click and unlock sound effects through the required AudioSource, which is fetched in
 * Start.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class ButtonSounds : MonoBehaviour
{
    /// <summary>
    /// Holds the name of PlayClickSound, so callers can invoke that method by name.
    /// </summary>
    public const string PlayClickSoundMethodName = "PlayClickSound";

    public AudioClip ClickSound;
    public AudioClip UnlockItemWithCoinsSound;

    AudioSource audioSource;

    void Start()
    {
        this.audioSource = GetComponent<AudioSource>();
    }

    public void PlayClickSound()
    {
        this.audioSource.PlayOneShot(ClickSound);
    }

    public void PlayUnlockedWithCoinsSound()
    {
        // The unlock sound is optional; when it is unset, nothing plays.
        if (UnlockItemWithCoinsSound != null) {
            this.audioSource.PlayOneShot(UnlockItemWithCoinsSound);
        }
    }
}
