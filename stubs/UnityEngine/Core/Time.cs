// Stand-in for Unity's Time: frame and fixed-step clocks advanced by EngineHost.Step. Inside FixedUpdate, time
// and deltaTime read as fixedTime and fixedDeltaTime, as in Unity. realtimeSinceStartup is the sum of the
// unscaled frame times the host has stepped.
namespace UnityEngine
{
	public static class Time
	{
		static float frameTime, frameDeltaTime, levelLoadTime;
		internal static bool inFixedStep;

		public static float time => inFixedStep ? fixedTime : frameTime;

		public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDeltaTime;

		public static float timeScale { get; set; } = 1f;

		public static float fixedDeltaTime { get; set; } = 0.02f;

		public static float fixedTime { get; private set; }

		public static float unscaledTime { get; private set; }

		public static float unscaledDeltaTime { get; private set; }

		public static float realtimeSinceStartup => unscaledTime;

		public static int frameCount { get; private set; }

		public static int renderedFrameCount => frameCount;

		public static float timeSinceLevelLoad => time - levelLoadTime;

		internal static void BeginFrame(float unscaledDelta)
		{
			frameCount++;
			unscaledDeltaTime = unscaledDelta;
			unscaledTime += unscaledDelta;
			frameDeltaTime = unscaledDelta * timeScale;
			frameTime += frameDeltaTime;
		}

		/// <summary>Moves fixedTime one step on if that does not pass the frame time.</summary>
		internal static bool NextFixedStep()
		{
			if (fixedDeltaTime <= 0f || fixedTime + fixedDeltaTime > frameTime + 1e-6f)
				return false;
			fixedTime += fixedDeltaTime;
			return true;
		}

		internal static void LevelLoaded() => levelLoadTime = frameTime;

		internal static void Reset()
		{
			frameTime = frameDeltaTime = levelLoadTime = 0f;
			fixedTime = unscaledTime = unscaledDeltaTime = 0f;
			frameCount = 0;
			timeScale = 1f;
			fixedDeltaTime = 0.02f;
			inFixedStep = false;
		}
	}
}
