// Stand-in for Unity's AudioMixerSnapshot: a saved mixer state (an asset).
namespace UnityEngine.Audio
{
	public class AudioMixerSnapshot : Object
	{
	}
}
