// Stand-in for Unity's AudioSettings: the output device's mixing rate.
namespace UnityEngine
{
	public static class AudioSettings
	{
		public static int outputSampleRate
		{
			get { return 48000; }
		}
	}
}
