using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Runs one physics step's worth of script work while the game is paused (time scale 0), so that a
/// scene restored after a replay settles at once instead of on the next unpaused step.
/// </summary>
public class PausedUpdateHelper : MonoBehaviour
{
	/// <summary>
	/// Calls FixedUpdate once on every active and enabled behaviour in the scene, found by name as
	/// the engine finds its messages: any visibility, the most-derived declaration first.
	/// </summary>
	public void RunSinglePhysicsFrame()
	{
		var behaviours = FindObjectsOfType<MonoBehaviour>();
		for (int i = 0; i < behaviours.Length; i++)
		{
			var behaviour = behaviours[i];
			if (behaviour == null || !behaviour.isActiveAndEnabled)
				continue;

			var fixedUpdate = FindFixedUpdate(behaviour.GetType());
			if (fixedUpdate != null)
				fixedUpdate.Invoke(behaviour, null);
		}
	}

	private static MethodInfo FindFixedUpdate(Type type)
	{
		for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
		{
			var method = t.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			if (method != null)
				return method;
		}
		return null;
	}
}
