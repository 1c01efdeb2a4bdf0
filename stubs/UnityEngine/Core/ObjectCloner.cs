// Stand-in for Unity's Instantiate copy: the GameObject tree is rebuilt (names, tags, layers, active flags,
// Transform local values, components of the same types), then each component's fields are copied the way Unity's
// serialisation copies them, with references to objects inside the tree pointed at their copies.
//   Fields of engine types (declared in this assembly) are the engine's own state: all are copied.
//   Fields declared in script classes are copied when Unity would serialise them: public or [SerializeField], not
//   [NonSerialized] or readonly, of a serialisable type (primitive, string, enum, Object reference, engine struct,
//   [Serializable] class, or an array/List of those). Others keep what the script's constructor gave them.
//   Arrays and Lists are copied element by element; [Serializable] script classes are copied field by field;
//   a UnityEvent copy starts with no listeners (listeners added by code are not serialised).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

#pragma warning disable SYSLIB0050 // the Serializable/NonSerialized flags are what Unity serialisation reads

namespace UnityEngine
{
	internal static class ObjectCloner
	{
		const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly Assembly engine = typeof(Object).Assembly;

		internal static Object Clone(Object original)
		{
			GameObject root = original as GameObject ?? (original as Component)?.gameObject;
			if (root == null)
				return original.CloneMembers();
			var map = new Dictionary<Object, Object>();
			var pairs = new List<(Component from, Component to)>();
			EngineHost.BeginDefer();
			try
			{
				CopyTree(root, null, map, pairs).name = root.name + "(Clone)";
				foreach ((Component from, Component to) in pairs)
					CopyComponentFields(from, to, map);
				foreach ((Component _, Component to) in pairs)
					to.Refresh();
				return map[original];
			}
			finally { EngineHost.EndDefer(); }
		}

		static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
		{
			var copy = new GameObject(source.name, source.transform.GetType());
			copy.tag = source.tag;
			copy.layer = source.layer;
			copy.activeSelfField = source.activeSelfField;
			copy.transform.CopyLocalValuesFrom(source.transform);
			if (parent != null)
			{
				copy.transform.parentTransform = parent;
				parent.children.Add(copy.transform);
			}
			map[source] = copy;
			map[source.transform] = copy.transform;
			pairs.Add((source.transform, copy.transform));
			for (int i = 1; i < source.components.Count; i++)
			{
				Component from = source.components[i];
				var to = (Component)Activator.CreateInstance(from.GetType(), true);
				copy.Attach(to);
				map[from] = to;
				pairs.Add((from, to));
			}
			foreach (Transform child in source.transform.children)
				CopyTree(child.gameObject, copy.transform, map, pairs);
			return copy;
		}

		static void CopyComponentFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
				CopyDeclaredFields(t, from, to, map, 0);
			if (from is Behaviour b)
				((Behaviour)to).enabledField = b.enabledField;
		}

		static void CopyDeclaredFields(Type t, object from, object to, Dictionary<Object, Object> map, int depth)
		{
			bool engineType = t.Assembly == engine;
			foreach (FieldInfo f in t.GetFields(InstanceFields))
				if (!f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (engineType || IsSerialized(f)))
					f.SetValue(to, CopyValue(f.GetValue(from), map, engineType, depth));
		}

		static bool IsSerialized(FieldInfo f) =>
			(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializableType(f.FieldType);

		static bool IsSerializableType(Type t)
		{
			if (t.IsArray)
				return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return IsSerializableType(t.GetGenericArguments()[0]);
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
				return true;
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract && !typeof(UnityEventBase).IsAssignableFrom(t))
				return false;
			if (t.Assembly == engine)
				return true;
			return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsGenericType && t.Assembly != typeof(object).Assembly;
		}

		static object CopyValue(object value, Dictionary<Object, Object> map, bool engineType, int depth)
		{
			switch (value)
			{
				case null:
					return null;
				case Object o:
					return map.TryGetValue(o, out Object copy) ? copy : o;
				case UnityEventBase e:
					return Activator.CreateInstance(e.GetType(), true);
				case string _:
					return value;
				case Array array:
					var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
					for (int i = 0; i < array.Length; i++)
						newArray.SetValue(CopyValue(array.GetValue(i), map, engineType, depth), i);
					return newArray;
			}
			Type type = value.GetType();
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)value)
					list.Add(CopyValue(item, map, engineType, depth));
				return list;
			}
			if (type.IsValueType || engineType || type.Assembly == engine || depth >= 7)
				return value;
			object result = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
				? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
				CopyDeclaredFields(t, value, result, map, depth + 1);
			return result;
		}
	}
}
