// Stand-in for Unity's coroutine scheduler: the list of running coroutines, stepped by EngineHost each frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Coroutines sit in one list: Start steps a routine immediately, Resume steps those whose wait
	/// ended; stopped ones are flagged, then pruned by Resume.
	/// </summary>
	internal static class Coroutines
	{
		static readonly List<Coroutine> running = new List<Coroutine>();

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine == null)
				throw new NullReferenceException("routine is null");
			if (!owner.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			var co = new Coroutine(owner, routine);
			running.Add(co);
			Advance(co);
			return co;
		}

		internal static void Stop(Coroutine co)
		{
			if (co != null)
				co.finished = true;
		}

		internal static void StopAll(MonoBehaviour owner)
		{
			foreach (Coroutine co in running)
				if (co.owner == (object)owner)
					co.finished = true;
		}

		/// <summary>Resumes every coroutine whose wait is over.</summary>
		internal static void Resume()
		{
			foreach (Coroutine co in running.ToArray())
				if (!co.finished && co.Ready())
					Advance(co);
			running.RemoveAll(c => c.finished);
		}

		static void Advance(Coroutine co)
		{
			bool more;
			try
			{
				more = co.routine.MoveNext();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				more = false;
			}
			if (!more)
				co.finished = true;
			if (!co.finished)
				co.WaitOn(co.routine.Current);
		}

		internal static void Clear() => running.Clear();
	}
}
