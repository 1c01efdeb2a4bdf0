// Stand-in for Unity's GameObject: a named, tagged, layered node with a Transform and components; activating or
// deactivating it runs Awake/OnEnable/OnDisable on what is under it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelfField = true;
		internal bool dontDestroyOnLoad;
		internal readonly bool isAsset;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name) : this(name, typeof(Transform)) { }

		public GameObject(string name, params Type[] components) : this(name, typeof(Transform))
		{
			foreach (Type t in components)
				AddComponent(t);
		}

		internal GameObject(string name, Type transformType)
		{
			this.name = name;
			isAsset = EngineHost.BuildingAsset;
			Attach((Component)Activator.CreateInstance(transformType, true));
			EngineHost.Register(this);
		}

		public Transform transform => (Transform)components[0];

		public GameObject gameObject => this;

		/// <summary>
		/// Any string is kept as the tag here; Unity throws when the tag is not defined in the
		/// project's tag list.
		/// </summary>
		public string tag { get; set; } = "Untagged";

		public int layer { get; set; }

		public bool CompareTag(string tag) => this.tag == tag;

		public bool activeSelf => activeSelfField;

		public bool activeInHierarchy
		{
			get
			{
				if (!activeSelfField)
					return false;
				Transform p = transform.parentTransform;
				return p == null || p.gameObject.activeInHierarchy;
			}
		}

		public void SetActive(bool value)
		{
			if (activeSelfField == value)
				return;
			activeSelfField = value;
			transform.RefreshTree();
		}

		/// <summary>The first active GameObject with this name, or null.</summary>
		public static GameObject Find(string name)
		{
			foreach (Object o in EngineHost.FindLive(typeof(GameObject)))
				if (o.name == name)
					return (GameObject)o;
			return null;
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		/// <summary>Adds the [RequireComponent] types first. A Transform subclass replaces the Transform.</summary>
		public Component AddComponent(Type componentType)
		{
			if (typeof(Transform).IsAssignableFrom(componentType))
				return transform.GetType() == componentType ? transform : transform.ReplaceWith(componentType);
			foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				if (!req.m_Type0.IsAbstract && GetComponent(req.m_Type0) == null)
					AddComponent(req.m_Type0);
			var c = (Component)Activator.CreateInstance(componentType, true);
			Attach(c);
			c.Refresh();
			return c;
		}

		internal void Attach(Component c)
		{
			c.gameObjectField = this;
			components.Add(c);
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

		public Component GetComponent(Type type)
		{
			foreach (Component c in components)
				if (type.IsInstanceOfType(c))
					return c;
			return null;
		}

		public T[] GetComponents<T>()
		{
			var found = new List<T>();
			CollectComponents(found);
			return found.ToArray();
		}

		void CollectComponents<T>(List<T> found)
		{
			foreach (Component c in components)
				if (c is T t)
					found.Add(t);
		}

		public T GetComponentInChildren<T>(bool includeInactive = false)
		{
			T[] all = GetComponentsInChildren<T>(includeInactive);
			return all.Length > 0 ? all[0] : default(T);
		}

		/// <summary>This object and its descendants, depth first; inactive ones only if asked.</summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			CollectInChildren(found, includeInactive);
			return found.ToArray();
		}

		void CollectInChildren<T>(List<T> found, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy)
				return;
			CollectComponents(found);
			foreach (Transform child in transform.children)
				child.gameObject.CollectInChildren(found, includeInactive);
		}

		/// <summary>The first match on this object or an ancestor, active ones only.</summary>
		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parentTransform)
			{
				if (!t.gameObject.activeInHierarchy)
					continue;
				var found = new List<T>();
				t.gameObject.CollectComponents(found);
				if (found.Count > 0)
					return found[0];
			}
			return default(T);
		}
	}
}
