// Stand-in for Unity's DeviceType: the kind of device (this run is a desktop).
namespace UnityEngine
{
	public enum DeviceType
	{
		Unknown = 0,
		Handheld = 1,
		Console = 2,
		Desktop = 3
	}
}
