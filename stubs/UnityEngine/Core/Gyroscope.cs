// Stand-in for Unity's Gyroscope: there is no sensor, so gravity reads zero.
namespace UnityEngine
{
	public class Gyroscope
	{
		internal Gyroscope() { }

		public bool enabled { get; set; }

		public Vector3 gravity => Vector3.zero;
	}
}
