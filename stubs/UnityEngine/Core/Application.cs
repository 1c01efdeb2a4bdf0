// Stand-in for Unity's Application: this is a desktop development run (isEditor), with its folders under
// EngineHost.DataFolder and the repo's Assets folder.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		/// <summary>Raised for every Debug.Log*, on the thread that logged.</summary>
		public static event LogCallback logMessageReceivedThreaded;

		internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
		{
			LogCallback handlers = logMessageReceivedThreaded;
			if (handlers == null)
				return;
			foreach (LogCallback h in handlers.GetInvocationList())
			{
				try { h(condition, stackTrace, type); }
				catch (Exception e) { Console.Error.WriteLine("Exception in a log callback: " + e); }
			}
		}

		public static string persistentDataPath => EngineHost.DataSubfolder("persistent");

		public static string temporaryCachePath => EngineHost.DataSubfolder("cache");

		public static string streamingAssetsPath => Path.Combine(EngineHost.AssetsFolder, "StreamingAssets");

		public static bool isEditor => true;

		/// <summary>The editor of the OS this runs on.</summary>
		public static RuntimePlatform platform =>
			RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsEditor :
			RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXEditor : RuntimePlatform.LinuxEditor;

		public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

		public static int targetFrameRate { get; set; } = -1;

		/// <summary>Nothing here opens a browser or another app: the URL is logged.</summary>
		public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

		/// <summary>Sets EngineHost.QuitRequested; the host ends the run.</summary>
		public static void Quit() => EngineHost.QuitRequested = true;
	}
}
