// Stand-in for Unity's PlayerPrefs: typed key/value settings kept in Application.persistentDataPath/PlayerPrefs.txt,
// read on first use and written on Save. Safe to call from any thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static readonly object gate = new object();
		static Dictionary<string, object> values;

		static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

		/// <summary>Each line: kind (i, f or s), tab, escaped key, tab, escaped value.</summary>
		static Dictionary<string, object> Values
		{
			get
			{
				if (values != null)
					return values;
				values = new Dictionary<string, object>();
				if (File.Exists(FilePath))
					foreach (string line in File.ReadAllLines(FilePath))
					{
						string[] parts = line.Split('\t');
						if (parts.Length != 3)
							continue;
						string key = Uri.UnescapeDataString(parts[1]), text = Uri.UnescapeDataString(parts[2]);
						if (parts[0] == "i")
							values[key] = int.Parse(text, CultureInfo.InvariantCulture);
						else if (parts[0] == "f")
							values[key] = float.Parse(text, CultureInfo.InvariantCulture);
						else
							values[key] = text;
					}
				return values;
			}
		}

		static T Get<T>(string key, T defaultValue)
		{
			lock (gate)
				return Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
		}

		static void Set(string key, object value)
		{
			lock (gate)
				Values[key] = value;
		}

		public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);

		public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);

		public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);

		public static void SetInt(string key, int value) => Set(key, value);

		public static void SetFloat(string key, float value) => Set(key, value);

		public static void SetString(string key, string value) => Set(key, value);

		public static bool HasKey(string key)
		{
			lock (gate)
				return Values.ContainsKey(key);
		}

		public static void DeleteKey(string key)
		{
			lock (gate)
				Values.Remove(key);
		}

		public static void DeleteAll()
		{
			lock (gate)
				Values.Clear();
		}

		public static void Save()
		{
			lock (gate)
			{
				var text = new StringBuilder();
				foreach (KeyValuePair<string, object> kv in Values)
				{
					string kind = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
					string value = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
					text.Append(kind).Append('\t').Append(Uri.EscapeDataString(kv.Key)).Append('\t').Append(Uri.EscapeDataString(value ?? "")).Append('\n');
				}
				string temp = FilePath + ".tmp";
				File.WriteAllText(temp, text.ToString());
				File.Move(temp, FilePath, true);
			}
		}

		/// <summary>EngineHost.Reset: the next use reads the file again (the data folder may have changed).</summary>
		internal static void Forget()
		{
			// Values set since the last Save are dropped. The next read sees only what Save last
			// wrote to the file.
			lock (gate)
				values = null;
		}
	}
}
