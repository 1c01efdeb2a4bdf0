// Stand-in for Unity's MonoBehaviour: the base of scripts, with coroutines and delayed method calls.
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		/// <summary>Runs the routine up to its first yield now; the engine resumes it as its yields allow. An inactive
		/// GameObject cannot start one (logged, null returned), as in Unity.</summary>
		public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);

		public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);

		/// <summary>Calls the named method after delay seconds of scaled time.</summary>
		public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, 0f);

		public void InvokeRepeating(string methodName, float time, float repeatRate) => Invokes.Add(this, methodName, time, repeatRate);
	}
}
