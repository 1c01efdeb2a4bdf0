// Stand-in for Unity's Coroutine: a running IEnumerator owned by a MonoBehaviour, resumed by the engine loop.
//
// What a yield waits for:
//   null or any other value      -> the next frame (after Update)
//   WaitForSeconds               -> Time.time (scaled) has moved on by its seconds
//   WaitForSecondsRealtime       -> Time.unscaledTime has moved on by its seconds
//   WaitForEndOfFrame            -> the end of this frame (after OnGUI)
//   WaitForFixedUpdate           -> the next FixedUpdate
//   Coroutine, or an IEnumerator (started as a nested coroutine on the same owner) -> until it has finished
//   AsyncOperation, WWW, or anything else with a public bool isDone -> until isDone is true.
//     Engine types say so by implementing UnityEngine.IWaitUntilDone { bool isDone { get; } } (internal interface,
//     below); other objects with a public bool isDone property are found by reflection.
// A coroutine stops when its owner is destroyed or its GameObject is deactivated (not when the owner is disabled).
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>Implemented by engine objects a coroutine can yield to wait until they are done (AsyncOperation, WWW).</summary>
	internal interface IWaitUntilDone
	{
		bool isDone { get; }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal enum Wait { NextFrame, ScaledTime, RealTime, EndOfFrame, FixedUpdate, Routine, Done }

		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator routine;
		internal bool finished;
		internal Wait wait;
		internal object waitFor;
		internal float until;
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
				case WaitForSeconds w:
					wait = Wait.ScaledTime;
					until = Time.time + w.seconds;
					break;
				case WaitForSecondsRealtime w:
					wait = Wait.RealTime;
					until = Time.unscaledTime + w.seconds;
					break;
				case WaitForEndOfFrame _:
					wait = Wait.EndOfFrame;
					break;
				case WaitForFixedUpdate _:
					wait = Wait.FixedUpdate;
					break;
				case Coroutine _:
					wait = Wait.Routine;
					break;
				case IEnumerator nested:
					waitFor = Coroutines.Start(owner, nested);
					wait = waitFor == null ? Wait.NextFrame : Wait.Routine;
					break;
				default:
					wait = yielded != null && IsDoneProperty(yielded) != null || yielded is IWaitUntilDone ? Wait.Done : Wait.NextFrame;
					break;
			}
		}

		internal bool Ready(Coroutines.Phase phase)
		{
			if (phase == Coroutines.Phase.EndOfFrame)
				return wait == Wait.EndOfFrame;
			if (phase == Coroutines.Phase.FixedUpdate)
				return wait == Wait.FixedUpdate;
			switch (wait)
			{
				case Wait.NextFrame: return Time.frameCount > yieldFrame;
				case Wait.ScaledTime: return Time.frameCount > yieldFrame && Time.time >= until;
				case Wait.RealTime: return Time.frameCount > yieldFrame && Time.unscaledTime >= until;
				case Wait.Routine: return ((Coroutine)waitFor).finished;
				case Wait.Done: return waitFor is IWaitUntilDone d ? d.isDone : (bool)IsDoneProperty(waitFor).GetValue(waitFor);
				default: return false;
			}
		}

		static PropertyInfo IsDoneProperty(object o)
		{
			PropertyInfo p = o.GetType().GetProperty("isDone", BindingFlags.Public | BindingFlags.Instance);
			return p != null && p.PropertyType == typeof(bool) ? p : null;
		}
	}
}
