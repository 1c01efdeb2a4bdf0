// Stand-in for Unity's Coroutine: a running IEnumerator owned by a MonoBehaviour, resumed by the engine loop.
//
// What a yield waits for:
//   null or any other value      -> the next frame (after Update)
//   Coroutine, or an IEnumerator (started as a nested coroutine on the same owner) -> until it has finished
//   AsyncOperation or WWW -> until isDone is true (they implement the internal IWaitUntilDone, below).
// A coroutine stops when its owner is destroyed or its GameObject is deactivated (not when the owner is disabled).
using System.Collections;

namespace UnityEngine
{
	/// <summary>Implemented by engine objects a coroutine can yield to wait until they are done (AsyncOperation, WWW).</summary>
	internal interface IWaitUntilDone
	{
		bool isDone { get; }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal enum Wait { NextFrame, Routine, Done }

		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		internal bool finished;
		internal Wait wait;
		internal object waitFor;
		internal int yieldFrame;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			this.routine = routine;
		}

		/// <summary>Takes in what the routine yielded.</summary>
		internal void WaitOn(object yielded)
		{
			yieldFrame = Time.frameCount;
			waitFor = yielded;
			switch (yielded)
			{
				case Coroutine _:
					wait = Wait.Routine;
					break;
				case IEnumerator nested:
					waitFor = Coroutines.Start(owner, nested);
					wait = waitFor == null ? Wait.NextFrame : Wait.Routine;
					break;
				default:
					wait = yielded is IWaitUntilDone ? Wait.Done : Wait.NextFrame;
					break;
			}
		}

		internal bool Ready()
		{
			switch (wait)
			{
				case Wait.NextFrame: return Time.frameCount > yieldFrame;
				case Wait.Routine: return ((Coroutine)waitFor).finished;
				case Wait.Done: return ((IWaitUntilDone)waitFor).isDone;
				default: return false;
			}
		}
	}
}
