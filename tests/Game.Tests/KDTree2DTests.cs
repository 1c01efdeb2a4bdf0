/*
 * Checks KDTree2D's nearest-point search against a brute-force scan over seeded random points,
 * including queries outside the points' range. Two more tests cover building from three points
 * that share coordinates, and refusing duplicate positions.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class KDTree2DTests
{
	[Fact]
	public void FindsTheNearestPointAgainstABruteForceSearch()
	{
		// A fixed seed makes the points and queries the same on every run.
		var random = new System.Random(7);
		var points = new List<Vector2>();
		for (int i = 0; i < 200; i++)
		{
			points.Add(new Vector2((float)random.NextDouble() * 100f, (float)random.NextDouble() * 100f));
		}
		var tree = new KDTree2D<Vector2>(points, p => p);
		for (int i = 0; i < 100; i++)
		{
			// Queries span -10 to 110 on each axis, beyond the points' 0 to 100, so searches that
			// start outside the tree's bounds are covered too.
			var query = new Vector2((float)random.NextDouble() * 120f - 10f, (float)random.NextDouble() * 120f - 10f);
			Vector2 best = points[0];
			foreach (var p in points)
			{
				if ((p - query).sqrMagnitude < (best - query).sqrMagnitude) best = p;
			}
			float distanceSqr;
			Vector2 found = tree.FindClosestToPoint(query, out distanceSqr);
			Assert.Equal(best, found);
			// The reported squared distance must match the brute-force winner's, to three decimal
			// places.
			Assert.Equal((best - query).sqrMagnitude, distanceSqr, 3);
		}
	}

	[Fact]
	public void BuildsFromDistinctPointsWhoseMedianIsTheMaximumOnBothAxes()
	{
		// Each axis holds the values 0, 1 and 1, so the median on both axes is the maximum. Every
		// point must still be found from its own position.
		var points = new[] { new Vector2(0f, 1f), new Vector2(1f, 0f), new Vector2(1f, 1f) };
		var tree = new KDTree2D<Vector2>(points, p => p);
		float distanceSqr;
		foreach (var p in points)
			Assert.Equal(p, tree.FindClosestToPoint(p, out distanceSqr));
	}

	[Fact]
	public void RefusesDuplicatePositions()
	{
		Assert.ThrowsAny<System.ArgumentException>(() => new KDTree2D<Vector2>(new[] { Vector2.one, Vector2.one }, p => p));
	}
}
