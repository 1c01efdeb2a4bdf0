/*
 * Eases a value toward a target at a rate that does not depend on frame rate. Each step closes the
 * fraction of the remaining gap given by Proportion, so the gap halves every halfLifeTime.
 */
using UnityEngine;

public static class ExpTween
{
	public static float Next(float current, float target, float deltaTime, float halfLifeTime)
	{
		return current + (target - current) * Proportion(deltaTime, halfLifeTime);
	}

	public static Vector2 Next(Vector2 current, Vector2 target, float deltaTime, float halfLifeTime)
	{
		return current + (target - current) * Proportion(deltaTime, halfLifeTime);
	}

	public static Vector3 Next(Vector3 current, Vector3 target, float deltaTime, float halfLifeTime)
	{
		return current + (target - current) * Proportion(deltaTime, halfLifeTime);
	}

	public static Vector4 Next(Vector4 current, Vector4 target, float deltaTime, float halfLifeTime)
	{
		return current + (target - current) * Proportion(deltaTime, halfLifeTime);
	}

	/// <summary>
	/// Example: deltaTime equal to halfLifeTime gives 1 − 2^−1 = 0.5, and twice that gives 0.75. A
	/// zero halfLifeTime with a positive deltaTime gives 1, so the value snaps to the target.
	/// </summary>
	public static float Proportion(float deltaTime, float halfLifeTime)
	{
		return 1f - Mathf.Pow(2f, (0f - deltaTime) / halfLifeTime);
	}
}
