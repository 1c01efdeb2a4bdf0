// Stand-in for Unity's Object: the base of everything the engine owns. A destroyed object compares equal to null,
// as in Unity; Destroy takes effect at the end of the frame.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
	public class Object
	{
		static int lastInstanceID;
		int instanceID = Interlocked.Increment(ref lastInstanceID);
		string objectName = "";
		internal bool destroyed;

		public string name
		{
			get { return this is Component c && c.gameObject != null ? c.gameObject.name : objectName; }
			set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else objectName = value; }
		}

		public int GetInstanceID() => instanceID;

		public override int GetHashCode() => instanceID;

		public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

		public override string ToString() => name + " (" + GetType().FullName + ")";

		static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

		public static implicit operator bool(Object o) => !IsNull(o);

		public static bool operator ==(Object x, Object y)
		{
			bool xNull = IsNull(x), yNull = IsNull(y);
			if (xNull || yNull)
				return xNull && yNull;
			return ReferenceEquals(x, y);
		}

		public static bool operator !=(Object x, Object y) => !(x == y);

		/// <summary>Destroyed at the end of the current frame (OnDisable, OnDestroy).</summary>
		public static void Destroy(Object obj) => EngineHost.QueueDestroy(obj);

		public static void DestroyObject(Object obj) => Destroy(obj);

		/// <summary>The object's root survives scene loads.</summary>
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null)
				go.dontDestroyOnLoad = true;
		}

		public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

		public static Object FindObjectOfType(Type type)
		{
			foreach (Object o in EngineHost.FindLive(type))
				return o;
			return null;
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			var found = new List<T>();
			foreach (Object o in EngineHost.FindLive(typeof(T)))
				found.Add((T)o);
			return found.ToArray();
		}

		/// <summary>The array's element type is the type asked for, so callers may cast it to that type's array.</summary>
		public static Object[] FindObjectsOfType(Type type)
		{
			var found = new List<Object>(EngineHost.FindLive(type));
			var array = (Object[])Array.CreateInstance(type, found.Count);
			found.CopyTo(array);
			return array;
		}

		/// <summary>Copies a GameObject (or a component's GameObject) with its children and components; references inside
		/// the copied tree point at the copies. Awake/OnEnable of the copies run once the whole tree exists.</summary>
		public static T Instantiate<T>(T original) where T : Object
		{
			if (original == null)
				throw new ArgumentException("The Object you want to instantiate is null.");
			return (T)ObjectCloner.Clone(original);
		}

		internal Object CloneMembers()
		{
			var copy = (Object)MemberwiseClone();
			copy.instanceID = Interlocked.Increment(ref lastInstanceID);
			copy.objectName = objectName + "(Clone)";
			return copy;
		}
	}
}
