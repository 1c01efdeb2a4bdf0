/*
 * Keeps one menu music player that survives scene loads, cycles through a fixed list of tracks and
 * fades the volume in and out. EnsurePlaying creates the player from a prefab only when none
 * exists, and FadeOutThenDestroy asks an existing one to fade to silence and then remove itself.
 * Each frame, Update checks whether the clip is missing or within 0.2 seconds of its end. If so,
 * it loads the next track and fades it in. Every volume change goes through SetVolumeViaFade,
 * which stops any running fade first, so at most one coroutine drives the volume at a time.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class MenuMusic : MonoBehaviour
{
    /// <summary>
    /// The two IfFirstTrack values apply only to the first track this instance plays. Later tracks
    /// always start at 0 with a 0.5-second fade.
    /// </summary>
    private struct MusicTrack
    {
        public string ResourcePath; // relative to a "Resources" directory, don't include filename extension
        public float StartTimeIfFirstTrack;
        public float FadeDurationIfFirstTrack;
    }

    /// <summary>
    /// Shared by all instances. The array order is the cycling order.
    /// </summary>
    private static MusicTrack[] AvailableTracks = new[]
    {
        new MusicTrack() { ResourcePath = "MenuMusic/cant-slow-down"  , StartTimeIfFirstTrack = 0, FadeDurationIfFirstTrack = 0.1f },
        new MusicTrack() { ResourcePath = "MenuMusic/show-some-respect", StartTimeIfFirstTrack = 0, FadeDurationIfFirstTrack = 0.1f },
        new MusicTrack() { ResourcePath = "MenuMusic/energy-drink"     , StartTimeIfFirstTrack = 0, FadeDurationIfFirstTrack = 0.1f },
        new MusicTrack() { ResourcePath = "MenuMusic/visions"          , StartTimeIfFirstTrack = 0, FadeDurationIfFirstTrack = 0.1f },
    };

    private AudioSource audioSource;
    /// <summary>
    /// Read once in Start from the AudioSource's configured volume. Fade-ins return to this level,
    /// not to 1.
    /// </summary>
    private float fullVolume;
    /// <summary>
    /// Handle of the running fade coroutine, or null when no fade is running.
    /// </summary>
    private Coroutine currentFade;
    /// <summary>
    /// Cleared after Update picks its first track, and never set back to true in this class.
    /// </summary>
    private bool isFirstTrackSinceSceneLoad = true;
    /// <summary>
    /// Passed as the callback for fade-ins, so SetVolumeViaFade can call its callback without a
    /// null check.
    /// </summary>
    private System.Action doNothing = () => { };

    public static void EnsurePlaying()
    {
        // When a player already exists nothing happens, so repeated calls never stack several
        // music players.
        var existingMusic = FindObjectOfType<MenuMusic>();
        if (existingMusic == null)
        {
            var newMusicGO = Instantiate(Resources.Load("MenuMusicPrefab"));
            DontDestroyOnLoad(newMusicGO);
        }
    }

    public static void FadeOutThenDestroy()
    {
        var existingMusic = FindObjectOfType<MenuMusic>();
        if (existingMusic != null)
        {
            existingMusic.FadeOutThenDestroySelf();
        }
    }

    void Start()
    {
        audioSource = GetComponent<AudioSource>();
        // The music keeps playing while the audio listener is paused and ignores the global
        // listener volume.
        audioSource.ignoreListenerPause = true;
        audioSource.ignoreListenerVolume = true;
        // Start runs before the first Update, so this reads the configured volume before
        // PlayWithFadeIn sets it to 0.
        fullVolume = audioSource.volume;
    }

    void Update()
    {
        // Also true on the first frame, when no clip is loaded yet. A 120-second clip is replaced
        // once its time reaches 119.8.
        var hasClipAndNotAlmostAtEnd = audioSource.clip != null && audioSource.time < audioSource.clip.length - 0.2f;
        if (!hasClipAndNotAlmostAtEnd)
        {
            // Iterate through music tracks and cycle between them
            if (AvailableTracks.Length > 0)
            {
                var index = UnityPrefs.GetAndIncrementNextMenuMusicTrackIndex();
                // The index wraps around the table. An index of 5 with 4 tracks selects element 1.
                var nextTrack = AvailableTracks[index % AvailableTracks.Length];
                float time, fadeDuration;
                if (isFirstTrackSinceSceneLoad)
                {
                    time = nextTrack.StartTimeIfFirstTrack;
                    fadeDuration = nextTrack.FadeDurationIfFirstTrack;
                }
                else
                {
                    time = 0;
                    fadeDuration = 0.5f;
                }

                PlayWithFadeIn(nextTrack.ResourcePath, time, fadeDuration);
                isFirstTrackSinceSceneLoad = false;
            }
        }
    }

    private void PlayWithFadeIn(string resourcePath, float startTime, float fadeDuration)
    {
        // Frees the previous clip's audio data before the next clip is loaded.
        UnloadCurrentAudioClip();
        // Starting from silence matters because FadeCoroutine reads its start volume from the
        // source.
        audioSource.volume = 0;
        audioSource.clip = Resources.Load<AudioClip>(resourcePath);
        audioSource.time = startTime;
        audioSource.Play();
        SetVolumeViaFade(fullVolume, fadeDuration, doNothing);
    }

    private void FadeOutThenDestroySelf()
    {
        // The fade lasts one second, then DestroySelf unloads the clip and destroys the object.
        SetVolumeViaFade(0, 1.0f, DestroySelf);
    }

    private void DestroySelf()
    {
        if (gameObject != null)
        {
            UnloadCurrentAudioClip();
            Destroy(gameObject);
        }
    }

    private void UnloadCurrentAudioClip()
    {
        if (audioSource.clip != null)
        {
            audioSource.clip.UnloadAudioData();
            audioSource.clip = null;
        }
    }

    private void SetVolumeViaFade(float targetVolume, float fadeDuration, System.Action callbackWhenDone)
    {
        // A stopped fade never reaches its callback.
        if (currentFade != null)
        {
            StopCoroutine(currentFade);
            currentFade = null;
        }

        // A zero or negative duration sets the volume at once and calls the callback
        // synchronously, before this method returns.
        if (fadeDuration > 0)
        {
            currentFade = StartCoroutine(FadeCoroutine(targetVolume, fadeDuration, callbackWhenDone));
        }
        else
        {
            audioSource.volume = targetVolume;
            callbackWhenDone();
        }
    }

    private System.Collections.IEnumerator FadeCoroutine(float targetVolume, float duration, System.Action callbackWhenDone)
    {
        // The volume holds at its start value for the first 0.25 s, because InverseLerp clamps to
        // 0 before startTime, and then ramps over the remaining duration - 0.25 s. A 1-second fade
        // therefore ramps over 0.75 s. For the 0.1 s first-track fade, endTime falls before
        // startTime, every proportion clamps to 1, and the volume jumps straight to the target.
        var delay = 0.25f; // helps prevent clicking when pausing/unpausing or changing track
        var startTime = Time.unscaledTime + delay;
        var endTime = startTime + duration - delay;
        var startVolume = audioSource.volume;
        while (Time.unscaledTime < endTime)
        {
            // Uses unscaled time, so fades run normally when Time.timeScale is 0 or changed.
            var proportion = Mathf.InverseLerp(startTime, endTime, Time.unscaledTime);
            var fadedVolume = GetFadedProportion(proportion);
            audioSource.volume = Mathf.Lerp(startVolume, targetVolume, fadedVolume);
            yield return null;
        }

        // Snaps to the exact target, because the loop exits on time rather than at proportion 1.
        // currentFade is cleared before the callback runs.
        audioSource.volume = targetVolume;
        currentFade = null;
        callbackWhenDone();
    }

    /// <summary>
    /// Maps 0 to 0 and 1 to 1. At 0.5 it gives 1 - log10(5.5), about 0.26.
    /// </summary>
    private float GetFadedProportion(float x)
    {
        // func that starts out fast and slows down audibly
        return 1f - Mathf.Log(10f + (x * -9f), 10f);
    }
}
