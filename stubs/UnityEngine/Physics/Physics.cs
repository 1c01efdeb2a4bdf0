// Stand-in for Unity's Physics: the world's gravity; no colliders are simulated, so overlap queries find nothing.
namespace UnityEngine
{
	public static class Physics
	{
		public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

		public static bool CheckSphere(Vector3 position, float radius)
		{
			return false;
		}
	}
}
