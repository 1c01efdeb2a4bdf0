// What a scene file holds, made in code: GameObjects with their components, and a filler that gives each unset
// inspector reference a fresh object (or the scene's one instance of a scene-wide script), as the editor would have.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

public static class SceneKit
{
	const int FillDepth = 3;
	static readonly List<Component> sceneWide = new List<Component>();
	static readonly List<Component> toFill = new List<Component>();
	static readonly List<GameObject> roots = new List<GameObject>();
	static bool inPrefab;   // a prefab holds no other script of the scene: those references are set at run time

	/// <summary>Starts a scene (or prefab) build: no scene-wide scripts yet.</summary>
	public static void Begin()
	{
		roots.Clear();
		sceneWide.Clear();
		toFill.Clear();
	}

	/// <summary>Builds a prefab (maybe while a scene is being built): its own Begin, build and FillAll.</summary>
	public static GameObject Prefab(Func<GameObject> build)
	{
		var savedShared = sceneWide.ToArray();
		var savedToFill = toFill.ToArray();
		var savedRoots = roots.ToArray();
		bool savedInPrefab = inPrefab;
		Begin();
		inPrefab = true;
		try
		{
			GameObject prefab = build();
			FillAll();
			return prefab;
		}
		finally
		{
			Begin();
			sceneWide.AddRange(savedShared);
			toFill.AddRange(savedToFill);
			roots.AddRange(savedRoots);
			inPrefab = savedInPrefab;
		}
	}

	/// <summary>A GameObject holding T (and the other types given), under parent; a RectTransform under a RectTransform
	/// or for UI types.</summary>
	public static T Add<T>(string name, Transform parent = null, params Type[] more) where T : Component
	{
		GameObject go = NewObject(name, parent, IsUi(typeof(T)));
		T c = go.AddComponent<T>();
		foreach (Type t in more)
			go.AddComponent(t);
		toFill.Add(c);
		return c;
	}

	/// <summary>Like Add, and the scene's one instance of T: the filler hands it to every field of its type.</summary>
	public static T Shared<T>(string name, Transform parent = null, params Type[] more) where T : Component
	{
		T c = Add<T>(name, parent, more);
		sceneWide.Add(c);
		return c;
	}

	/// <summary>The scene's one T, with its inspector references left empty (the scene sets none).</summary>
	public static T SharedUnfilled<T>(string name) where T : Component
	{
		T c = NewObject(name).AddComponent<T>();
		sceneWide.Add(c);
		return c;
	}

	/// <summary>Registers a component made otherwise as the scene's one instance of its type.</summary>
	public static T Share<T>(T c) where T : Component
	{
		sceneWide.Add(c);
		toFill.Add(c);
		return c;
	}

	public static GameObject NewObject(string name, Transform parent = null, bool ui = false)
	{
		bool rect = ui || parent is RectTransform;
		GameObject go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
		if (parent != null)
			go.transform.SetParent(parent, false);
		else
			roots.Add(go);
		return go;
	}

	/// <summary>Fills every component made with Add/Shared/Share so far, in order.</summary>
	public static void FillAll()
	{
		for (int i = 0; i < toFill.Count; i++)
			Fill(toFill[i], FillDepth);
		toFill.Clear();
	}

	/// <summary>The canvas element activation manager hides and shows elements within their containers: every
	/// object of the scene with children is one.</summary>
	public static void ManageAllContainers()
	{
		var manager = (CanvasElementActivationManager)sceneWide.Find(c => c is CanvasElementActivationManager);
		manager.ContainersToManage = roots.SelectMany(r => r.GetComponentsInChildren<Transform>(true))
			.Where(t => t.childCount > 0).Select(t => t.gameObject).ToArray();
	}

	static bool IsUi(Type t) =>
		t.Namespace == "UnityEngine.UI" || t.Namespace == "TMPro" || t == typeof(CanvasGroup) || t == typeof(Canvas) || t == typeof(RectTransform);

	static bool IsScript(Type t) => t.Assembly != typeof(UnityEngine.Object).Assembly;

	/// <summary>Gives the unset inspector fields of a script what the scene would: references of Component or
	/// GameObject type a fresh child (filled in turn, down to depth) or the scene-wide instance; arrays and lists
	/// empty; strings empty; [Serializable] classes and UnityEvents an instance.</summary>
	public static void Fill(Component c, int depth)
	{
		for (Type t = c.GetType(); t != null && IsScript(t); t = t.BaseType)
			foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
					continue;
				if (f.GetValue(c) != null)
					continue;
				object value = Make(f, c.transform, depth);
				if (value != null)
					f.SetValue(c, value);
			}
	}

	static object Make(FieldInfo f, Transform owner, int depth)
	{
		Type type = f.FieldType;
		if (type == typeof(string))
			return "";
		if (type.IsArray)
			return Array.CreateInstance(type.GetElementType(), 0);
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			return Activator.CreateInstance(type);
		if (typeof(UnityEventBase).IsAssignableFrom(type) && !type.IsAbstract)
			return Activator.CreateInstance(type, true);
		if (!typeof(UnityEngine.Object).IsAssignableFrom(type))
			return !type.IsValueType && !type.IsAbstract && !type.IsInterface && type.IsSerializable && IsScript(type)
				&& type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;
		if (f.IsDefined(typeof(HideInInspector), false))
			return null;
		foreach (Component shared in sceneWide)
			if (type.IsInstanceOfType(shared))
				return shared;
		if (depth <= 0 || type.IsAbstract)
			return null;
		if (type == typeof(GameObject))
			return NewObject(f.Name, owner).gameObject;
		if (!typeof(Component).IsAssignableFrom(type) || inPrefab && IsScript(type) || type == typeof(CarScript))
			return null;   // art (Sprite, Material, AudioClip, ...): none; cars come from their prefabs
		GameObject go = NewObject(f.Name, owner, IsUi(type));
		Component made = go.AddComponent(type);
		if (IsScript(type))
			Fill(made, depth - 1);
		else if (made is UnityEngine.UI.ScrollRect scroll)
		{
			scroll.viewport = (RectTransform)NewObject("Viewport", go.transform, true).transform;
			scroll.content = (RectTransform)NewObject("Content", scroll.viewport, true).transform;
			scroll.verticalScrollbar = NewObject("Scrollbar", go.transform, true).AddComponent<UnityEngine.UI.Scrollbar>();
		}
		return made;
	}
}
