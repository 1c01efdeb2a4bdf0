// Stand-in for Unity's script messages (Awake, Start, Update, ...): found by name with reflection, any visibility,
// most-derived declaration first; an exception a message throws is logged, as Unity does, and the frame goes on.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Messages
	{
		static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

		internal static MethodInfo Find(Type type, string name)
		{
			if (cache.TryGetValue((type, name), out MethodInfo found))
				return found;
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
					{
						found = m;
						break;
					}
				if (found != null)
					break;
			}
			cache[(type, name)] = found;
			return found;
		}

		/// <summary>Calls the message if the component has it; returns what it returned (Start may give an IEnumerator).</summary>
		internal static object Send(Component target, string name)
		{
			MethodInfo m = Find(target.GetType(), name);
			if (m == null)
				return null;
			try
			{
				return m.Invoke(target, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
		}
	}
}
