// Stand-in for Unity's SystemInfo: facts about the machine this desktop run is on (no motion sensors).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public static class SystemInfo
	{
		public static string deviceModel => "Desktop (" + RuntimeInformation.OSArchitecture + ")";

		public static string operatingSystem => RuntimeInformation.OSDescription;

		public static DeviceType deviceType => DeviceType.Desktop;

		/// <summary>Memory in megabytes.</summary>
		public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

		/// <summary>No graphics device is used.</summary>
		public static int graphicsDeviceID => 0;

		public static bool supportsAccelerometer => false;

		public static bool supportsGyroscope => false;
	}
}
