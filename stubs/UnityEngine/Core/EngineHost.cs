// Stand-in for the part of Unity's player that drives the scripts: folders, the registered scenes and prefabs,
// the objects in the scene, and the frame loop that the host (or a test) steps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public static partial class EngineHost
	{
		static string dataFolder, assetsFolder;
		static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		static readonly Dictionary<string, Func<GameObject>> prefabBuilders = new Dictionary<string, Func<GameObject>>();
		static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

		/// <summary>Default: env GAME_DATA_DIR, else &lt;cwd&gt;/data. persistentDataPath = DataFolder/persistent,
		/// temporaryCachePath = DataFolder/cache, the Android plugin's internal storage = DataFolder/internal.</summary>
		public static string DataFolder
		{
			get
			{
				if (dataFolder == null)
				{
					string env = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
					dataFolder = string.IsNullOrEmpty(env) ? Path.Combine(Directory.GetCurrentDirectory(), "data") : env;
				}
				return dataFolder;
			}
			set { dataFolder = value; }
		}

		/// <summary>The repo's Assets folder: the nearest one holding Resources or StreamingAssets, looking up from
		/// the program's folder, then from the working folder.</summary>
		public static string AssetsFolder
		{
			get { return assetsFolder ?? (assetsFolder = FindAssetsFolder()); }
			set { assetsFolder = value; }
		}

		static string FindAssetsFolder()
		{
			foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
				for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				{
					string candidate = Path.Combine(dir.FullName, "Assets");
					if (Directory.Exists(Path.Combine(candidate, "Resources")) || Directory.Exists(Path.Combine(candidate, "StreamingAssets")))
						return candidate;
				}
			return Path.Combine(Directory.GetCurrentDirectory(), "Assets");
		}

		internal static string DataSubfolder(string name)
		{
			string path = Path.Combine(DataFolder, name);
			Directory.CreateDirectory(path);
			return path;
		}

		public static bool QuitRequested { get; internal set; }

		/// <summary>Raised after a scene has been built and its objects awoken.</summary>
		public static event Action<string> SceneLoaded;

		/// <summary>Raised once per Step, after LateUpdate: per-frame work inside the engine assembly.</summary>
		internal static event Action FrameTick;

		/// <summary>build() creates the scene's GameObjects; their Awake/OnEnable run when it returns.</summary>
		public static void RegisterScene(string name, Action build) => scenes[name] = build;

		/// <summary>Resources.Load&lt;GameObject&gt;(name) gives the GameObject build() returns: built once, kept as an
		/// asset (not in the scene, no Awake); Instantiate copies it.</summary>
		public static void RegisterPrefab(string name, Func<GameObject> build) => prefabBuilders[name] = build;

		static int assetDepth;

		internal static bool BuildingAsset => assetDepth > 0;

		internal static GameObject LoadPrefab(string name)
		{
			if (prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
				return prefab;
			if (!prefabBuilders.TryGetValue(name, out Func<GameObject> build))
				return null;
			assetDepth++;
			try { prefab = build(); }
			finally { assetDepth--; }
			prefabs[name] = prefab;
			return prefab;
		}

		/// <summary>One frame: a pending scene load, Start for new scripts, FixedUpdate as often as fixed time needs to
		/// catch up with scaled time, Update, Invoke timers, coroutines, LateUpdate, FrameTick, OnGUI (IMGUI is inert),
		/// then the objects destroyed this frame go (OnDisable, OnDestroy).</summary>
		public static void Step(float deltaTime)
		{
			mainThread = System.Threading.Thread.CurrentThread;
			Time.BeginFrame(deltaTime);
			ProcessSceneLoads();
			RunStarts();
			while (Time.NextFixedStep())
			{
				Time.inFixedStep = true;
				try
				{
					RunStarts();
					Broadcast("FixedUpdate");
				}
				finally { Time.inFixedStep = false; }
			}
			RunStarts();
			Broadcast("Update");
			Invokes.Run();
			Coroutines.Resume();
			RunStarts();
			Broadcast("LateUpdate");
			RaiseFrameTick();
			Broadcast("OnGUI");
			ProcessDestroyQueue();
		}

		/// <summary>Until none is left: scripts added by a Start get theirs before the next FixedUpdate/Update too.</summary>
		static void RunStarts()
		{
			for (bool again = true; again; )
			{
				again = false;
				foreach (Behaviour b in live.ToArray())
				{
					if (b.started || !b.enabledState)
						continue;
					b.started = again = true;
					if (Messages.Send(b, "Start") is IEnumerator routine && b is MonoBehaviour m && m.gameObject.activeInHierarchy)
						m.StartCoroutine(routine);
				}
			}
		}

		static void Broadcast(string message)
		{
			foreach (Behaviour b in live.ToArray())
				if (b.enabledState && Messages.Find(b.GetType(), message) != null)
					Messages.Send(b, message);
		}

		static void RaiseFrameTick()
		{
			if (FrameTick == null)
				return;
			foreach (Action tick in FrameTick.GetInvocationList())
			{
				try { tick(); }
				catch (Exception e) { Debug.LogException(e); }
			}
		}

		/// <summary>Tests: destroys every object and clears coroutines, invokes, pending loads, built prefabs and time.
		/// Registrations stay. PlayerPrefs are read from the (maybe new) data folder on next use.</summary>
		public static void Reset()
		{
			mainThread = System.Threading.Thread.CurrentThread;
			foreach (GameObject go in sceneObjects.ToArray())
				if (go.transform.parentTransform == null)
					DestroyNow(go);
			sceneObjects.Clear();
			live.Clear();
			destroyQueue.Clear();
			sceneLoads.Clear();
			deferred.Clear();
			deferDepth = 0;
			assetDepth = 0;
			prefabs.Clear();
			Coroutines.Clear();
			Invokes.Clear();
			Time.Reset();
			PlayerPrefs.Forget();
			Application.targetFrameRate = -1;
			QuitRequested = false;
		}
	}
}
