// Stand-in for Unity's Animator: no animation clips are loaded, so a state that Play starts has no length: it is
// current for the frame it was played in and, once a frame has run, the Animator is back in its entry state ("").
// No animation events are sent.
namespace UnityEngine
{
	public class Animator : Behaviour
	{
		string currentState = "";
		int playedFrame;

		public void Play(string stateName)
		{
			if (currentState == "")
				EngineHost.FrameTick += EndState;
			currentState = stateName;
			playedFrame = Time.frameCount;
		}

		void EndState()
		{
			// An inactive or disabled Animator does not advance; a state lasts out the frame it was played in.
			if (this != null && (!isActiveAndEnabled || Time.frameCount == playedFrame))
				return;
			EngineHost.FrameTick -= EndState;
			currentState = "";
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			return new AnimatorStateInfo(currentState);
		}
	}
}
