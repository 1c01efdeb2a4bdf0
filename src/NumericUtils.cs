using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Maths, random numbers and dates that may be used from any thread (unless named ThreadUnsafe).
/// Dates are "JavaScript ticks": milliseconds since 1970-01-01 UTC.
/// </summary>
public static class NumericUtils
{
	/// <summary>
	/// The largest date a JavaScript Date can hold (year 275760), later than any real date.
	/// </summary>
	public const long DistantFutureJavaScriptDateTicks = 8640000000000000L;

	private static readonly System.Random threadSafeRandom = new System.Random();
	private static readonly System.Random threadUnsafeRandom = new System.Random();

	public static long GetClientDateNowJavaScriptTicks()
	{
		return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
	}

	public static float Clamp01(float value)
	{
		return value < 0f ? 0f : (value > 1f ? 1f : value);
	}

	public static float Lerp(float from, float to, float t)
	{
		return from + (to - from) * Clamp01(t);
	}

	public static int Max(int a, int b)
	{
		return a > b ? a : b;
	}

	/// <summary>
	/// count consecutive integers starting at start.
	/// </summary>
	public static int[] Range(int start, int count)
	{
		var result = new int[count];
		for (int i = 0; i < count; i++)
		{
			result[i] = start + i;
		}
		return result;
	}

	/// <summary>
	/// English ordinal suffix for a 1-based position: 1 "st", 2 "nd", 3 "rd", 11-13 "th", 22 "nd".
	/// </summary>
	public static string GetOrdinalSuffixForArrayIndex(int number)
	{
		int lastTwoDigits = Math.Abs(number) % 100;
		if (lastTwoDigits >= 11 && lastTwoDigits <= 13)
		{
			return "th";
		}
		switch (lastTwoDigits % 10)
		{
			case 1: return "st";
			case 2: return "nd";
			case 3: return "rd";
			default: return "th";
		}
	}

	/// <summary>
	/// Formats a time in seconds, rounded to hundredths, with {0} whole minutes, {1} whole seconds
	/// and {2} hundredths; e.g. "{0}:{1:00}.{2:00}" gives 1:05.44 for 65.437.
	/// </summary>
	public static string FormatRaceTime(string format, float timeSeconds)
	{
		int hundredths = (int)Math.Round(timeSeconds * 100.0);
		return string.Format(format, hundredths / 6000, (hundredths / 100) % 60, hundredths % 100);
	}

	/// <summary>
	/// For a point moving from start at constant velocity, returns its smallest distance to point;
	/// timeOfMinDist is when that happens (negative if the closest approach is already behind).
	/// </summary>
	public static float MinDistFromTrajectoryToPoint(Vector2 start, Vector2 velocity, Vector2 point, out float timeOfMinDist)
	{
		float speedSqr = velocity.sqrMagnitude;
		timeOfMinDist = speedSqr > 0f ? Vector2.Dot(point - start, velocity) / speedSqr : 0f;
		return (start + velocity * timeOfMinDist - point).magnitude;
	}

	/// <summary>
	/// An int from min (inclusive) to max (exclusive).
	/// </summary>
	public static int ThreadSafeRandomInRange(int min, int max)
	{
		lock (threadSafeRandom)
		{
			return threadSafeRandom.Next(min, max);
		}
	}

	/// <summary>
	/// A float from min (inclusive) to max (exclusive).
	/// </summary>
	public static float ThreadSafeRandomInRange(float min, float max)
	{
		lock (threadSafeRandom)
		{
			return min + (float)threadSafeRandom.NextDouble() * (max - min);
		}
	}

	public static float ThreadSafeRandomNormallyDistributed(float mean, float stdDev)
	{
		lock (threadSafeRandom)
		{
			return RandomNormallyDistributed(threadSafeRandom, mean, stdDev);
		}
	}

	/// <summary>
	/// As ThreadSafeRandomNormallyDistributed, without the lock: call from the main thread only.
	/// </summary>
	public static float ThreadUnsafeRandomNormallyDistributed(float mean, float stdDev)
	{
		return RandomNormallyDistributed(threadUnsafeRandom, mean, stdDev);
	}

	// Box-Muller transform.
	private static float RandomNormallyDistributed(System.Random random, float mean, float stdDev)
	{
		double u1 = 1.0 - random.NextDouble();
		double u2 = random.NextDouble();
		double standardNormal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
		return (float)(mean + stdDev * standardNormal);
	}

	/// <summary>
	/// Picks an item at random, each with probability proportional to weight(index, item); with no
	/// weight function all items are equally likely. The list must not be empty.
	/// </summary>
	public static T SelectRandomItem<T>(this IList<T> items, Func<int, T, float> weight = null)
	{
		if (weight == null)
		{
			return items[ThreadSafeRandomInRange(0, items.Count)];
		}
		var weights = new float[items.Count];
		float totalWeight = 0f;
		for (int i = 0; i < items.Count; i++)
		{
			weights[i] = Math.Max(0f, weight(i, items[i]));
			totalWeight += weights[i];
		}
		float target = ThreadSafeRandomInRange(0f, totalWeight);
		for (int i = 0; i < items.Count; i++)
		{
			target -= weights[i];
			if (target < 0f)
			{
				return items[i];
			}
		}
		// All weights zero, or rounding left target at the total: take the last weighted item.
		for (int i = items.Count - 1; i > 0; i--)
		{
			if (weights[i] > 0f)
			{
				return items[i];
			}
		}
		return items[0];
	}
}
