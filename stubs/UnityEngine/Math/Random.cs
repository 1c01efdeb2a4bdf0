// Stand-in for Unity's Random: a shared pseudo-random source (Range int max exclusive, float max inclusive).
namespace UnityEngine
{
	public static class Random
	{
		static readonly System.Random rng = new System.Random();

		public static int Range(int min, int max) => min < max ? rng.Next(min, max) : min;

		public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

		public static float value => (float)rng.NextDouble();
	}
}
