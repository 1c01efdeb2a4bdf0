// Stand-in for Unity's RuntimePlatform: the platforms src tests for, and the desktop editors this runs as.
namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxEditor = 16
	}
}
