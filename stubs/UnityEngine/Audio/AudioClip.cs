// Stand-in for Unity's AudioClip: sound data, of which only the length is kept; nothing is heard.
namespace UnityEngine
{
	public class AudioClip : Object
	{
		internal int samples;
		internal int frequency = 44100;

		public float length
		{
			get { return frequency > 0 ? (float)samples / frequency : 0f; }
		}

		public bool UnloadAudioData()
		{
			return true;
		}
	}
}
