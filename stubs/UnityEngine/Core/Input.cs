// Stand-in for Unity's Input: a desktop without motion sensors, so no tilt.
namespace UnityEngine
{
	public static class Input
	{
		static readonly Gyroscope gyroscope = new Gyroscope();

		public static Vector3 acceleration => Vector3.zero;

		public static Gyroscope gyro => gyroscope;
	}
}
