// Stand-in for Unity's delayed calls (MonoBehaviour.Invoke/InvokeRepeating): timers on scaled time, run by
// EngineHost after Update.
using System.Collections.Generic;

namespace UnityEngine
{
	internal static class Invokes
	{
		sealed class Timer
		{
			internal MonoBehaviour target;
			internal string method;
			internal float due;
			internal float repeat;
		}

		static readonly List<Timer> timers = new List<Timer>();

		internal static void Add(MonoBehaviour target, string method, float delay, float repeat)
		{
			if (Messages.Find(target.GetType(), method) == null)
			{
				Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + method + " couldn't be called.");
				return;
			}
			timers.Add(new Timer { target = target, method = method, due = Time.time + delay, repeat = repeat });
		}

		internal static void Cancel(MonoBehaviour target) => timers.RemoveAll(t => t.target == (object)target);

		internal static void Run()
		{
			foreach (Timer t in timers.ToArray())
			{
				if (!timers.Contains(t) || Time.time < t.due)
					continue;
				// A repeat of zero or less runs only once here. Unity's InvokeRepeating rejects
				// such a rate instead.
				if (t.repeat > 0f)
					t.due += t.repeat;
				else
					timers.Remove(t);
				if (t.target != null)
					Messages.Send(t.target, t.method);
			}
			timers.RemoveAll(t => t.target == null);
		}

		internal static void Clear() => timers.Clear();
	}
}
