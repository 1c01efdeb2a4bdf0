// Stand-in for Unity's Resources: a prefab is the GameObject from the builder registered with
// EngineHost.RegisterPrefab; a TextAsset is read from <AssetsFolder>/Resources/<path>.txt (or .json, .bytes).
// A sound is a blank placeholder (a silent minute): the game ships no audio here. Anything else is
// missing, which gives null, as in Unity.
using System;
using System.IO;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly string[] textExtensions = { ".txt", ".json", ".bytes" };

		public static Object Load(string path) => Load(path, typeof(Object));

		public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

		public static Object Load(string path, Type systemTypeInstance)
		{
			if (systemTypeInstance.IsAssignableFrom(typeof(GameObject)))
			{
				GameObject prefab = EngineHost.LoadPrefab(path);
				if (prefab != null)
					return prefab;
			}
			if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
				foreach (string ext in textExtensions)
				{
					string file = Path.Combine(EngineHost.AssetsFolder, "Resources", path + ext);
					if (File.Exists(file))
						return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
				}
			if (systemTypeInstance == typeof(AudioClip))
				return new AudioClip { name = Path.GetFileName(path), samples = 60 * 44100 };
			return null;
		}

		/// <summary>Nothing is held that could be freed: the operation is done at once.</summary>
		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true, progress = 1f };
	}
}
