// Stand-in for Unity's AudioListener: the ears of the scene; its global pause and volume are kept.
namespace UnityEngine
{
	public class AudioListener : Behaviour
	{
		public static bool pause { get; set; }
		public static float volume { get; set; } = 1f;
	}
}
