// Stand-in for Unity's ParticleSystem: nothing is emitted or drawn; its play and pause state is kept.
namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public bool isPaused { get; private set; }

		public void Play()
		{
			isPlaying = true;
			isPaused = false;
		}

		public void Pause()
		{
			isPlaying = false;
			isPaused = true;
		}

		public void Emit(int count)
		{
		}
	}
}
