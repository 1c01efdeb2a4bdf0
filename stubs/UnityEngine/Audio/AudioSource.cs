// Stand-in for Unity's AudioSource: keeps its settings; a playing clip's time runs on with the frames (at its pitch,
// held while the listener is paused) and stops at the clip's end. Nothing is heard.
namespace UnityEngine
{
	public class AudioSource : Behaviour
	{
		bool playing;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public float time { get; set; }
		public bool ignoreListenerPause { get; set; }
		public bool ignoreListenerVolume { get; set; }

		public void Play()
		{
			if (clip == null || playing)
				return;
			playing = true;
			EngineHost.FrameTick += Advance;
		}

		public void PlayOneShot(AudioClip clip)
		{
			PlayOneShot(clip, 1f);
		}

		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
		}

		void Advance()
		{
			if (this == null || clip == null)
			{
				Stop();
				return;
			}
			if (!isActiveAndEnabled || (AudioListener.pause && !ignoreListenerPause))
				return;
			time += Time.unscaledDeltaTime * pitch;
			if (time >= clip.length)
			{
				time = 0f;
				Stop();
			}
		}

		void Stop()
		{
			playing = false;
			EngineHost.FrameTick -= Advance;
		}
	}
}
