// Stand-in for Unity's object bookkeeping: the GameObjects in the scene, the enabled scripts, the Awake/OnEnable
// calls put off while a scene or an Instantiate is built, destruction at the end of the frame, and scene loading.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static partial class EngineHost
	{
		static readonly List<GameObject> sceneObjects = new List<GameObject>();
		static readonly List<Behaviour> live = new List<Behaviour>();
		static readonly List<Object> destroyQueue = new List<Object>();
		static List<Component> deferred = new List<Component>();
		static int deferDepth;

		/// <summary>The thread that resets and steps the engine; as in Unity, objects are made on it alone.</summary>
		static System.Threading.Thread mainThread;

		internal static void Register(GameObject go)
		{
			if (mainThread != null && mainThread != System.Threading.Thread.CurrentThread)
				throw new InvalidOperationException("A GameObject can only be created from the main thread.");
			if (!go.isAsset)
				sceneObjects.Add(go);
		}

		/// <summary>Active scene GameObjects and their components of the given type, in creation order.</summary>
		internal static IEnumerable<Object> FindLive(Type type)
		{
			foreach (GameObject go in sceneObjects.ToArray())
			{
				if (go.destroyed || !go.activeInHierarchy)
					continue;
				if (type.IsInstanceOfType(go))
					yield return go;
				foreach (Component c in go.components)
					if (type.IsInstanceOfType(c))
						yield return c;
			}
		}

		internal static void SetLive(Behaviour b, bool isLive)
		{
			if (isLive)
				live.Add(b);
			else
				live.Remove(b);
		}

		internal static bool Deferring => deferDepth > 0;

		internal static void Defer(Component c) => deferred.Add(c);

		internal static void BeginDefer() => deferDepth++;

		/// <summary>When the outermost build ends, the put-off components get their Awake/OnEnable.</summary>
		internal static void EndDefer()
		{
			if (--deferDepth > 0)
				return;
			List<Component> pending = deferred;
			deferred = new List<Component>();
			foreach (Component c in pending)
				c.Refresh();
		}

		internal static void QueueDestroy(Object obj)
		{
			if (obj != null && !destroyQueue.Contains(obj))
				destroyQueue.Add(obj);
		}

		static void ProcessDestroyQueue()
		{
			while (destroyQueue.Count > 0)
			{
				Object[] batch = destroyQueue.ToArray();
				destroyQueue.Clear();
				foreach (Object o in batch)
					DestroyNow(o);
			}
		}

		static void DestroyNow(Object obj)
		{
			if (obj == null)
				return;
			if (obj is GameObject go)
				DestroyTree(go);
			else if (obj is Transform)
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
			else if (obj is Component c)
			{
				Disable(c);
				Finish(c);
				c.gameObject.components.Remove(c);
			}
			else
				obj.destroyed = true;
		}

		static void DestroyTree(GameObject root)
		{
			var tree = new List<GameObject>();
			Collect(root.transform, tree);
			foreach (GameObject go in tree)
				foreach (Component c in go.components.ToArray())
					Disable(c);
			foreach (GameObject go in tree)
			{
				foreach (Component c in go.components.ToArray())
					Finish(c);
				go.destroyed = true;
			}
			root.transform.parentTransform?.children.Remove(root.transform);
			sceneObjects.RemoveAll(g => g.destroyed);
		}

		static void Collect(Transform t, List<GameObject> into)
		{
			into.Add(t.gameObject);
			foreach (Transform child in t.children)
				Collect(child, into);
		}

		static void Disable(Component c)
		{
			if (c is Behaviour b && b.enabledState)
			{
				b.enabledState = false;
				live.Remove(b);
				Messages.Send(b, "OnDisable");
			}
		}

		static void Finish(Component c)
		{
			if (c.destroyed)
				return;
			if (c.awoken)
				Messages.Send(c, "OnDestroy");
			c.destroyed = true;
			if (c is MonoBehaviour m)
			{
				Coroutines.StopAll(m);
				Invokes.Cancel(m);
			}
		}

		sealed class SceneLoad
		{
			internal string name;
			internal AsyncOperation operation;
		}

		static readonly List<SceneLoad> sceneLoads = new List<SceneLoad>();

		internal static bool QueueSceneLoad(string name, AsyncOperation operation)
		{
			if (!scenes.ContainsKey(name))
			{
				Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been registered with EngineHost.RegisterScene.");
				return false;
			}
			sceneLoads.Add(new SceneLoad { name = name, operation = operation });
			return true;
		}

		/// <summary>Loads in request order; an async load reports 0.9 once loaded and waits there while
		/// allowSceneActivation is false (holding back the loads queued after it).</summary>
		static void ProcessSceneLoads()
		{
			while (sceneLoads.Count > 0)
			{
				SceneLoad load = sceneLoads[0];
				if (load.operation != null)
				{
					load.operation.progress = 0.9f;
					if (!load.operation.allowSceneActivation)
						return;
				}
				sceneLoads.RemoveAt(0);
				ActivateScene(load);
			}
		}

		static void ActivateScene(SceneLoad load)
		{
			foreach (GameObject go in sceneObjects.ToArray())
				if (!go.destroyed && go.transform.parentTransform == null && !go.dontDestroyOnLoad)
					DestroyNow(go);
			Time.LevelLoaded();
			BeginDefer();
			try { scenes[load.name](); }
			catch (Exception e) { Debug.LogException(e); }
			finally { EndDefer(); }
			if (load.operation != null)
			{
				load.operation.progress = 1f;
				load.operation.isDone = true;
			}
			SceneLoaded?.Invoke(load.name);
		}
	}
}
