// Stand-in for Unity's AudioMixer: a mixer asset; snapshot transitions are accepted and nothing is heard.
namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach)
		{
		}
	}
}
