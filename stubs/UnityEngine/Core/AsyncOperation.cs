// Stand-in for Unity's AsyncOperation: progress of a scene load (0 -> 0.9 when loaded, 1 and isDone once
// activated; activation waits while allowSceneActivation is false). A coroutine yielding it waits until isDone.
namespace UnityEngine
{
	public class AsyncOperation : YieldInstruction, IWaitUntilDone
	{
		public bool isDone { get; internal set; }

		public float progress { get; internal set; }

		public bool allowSceneActivation { get; set; } = true;
	}
}
