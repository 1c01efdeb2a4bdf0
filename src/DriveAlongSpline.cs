/*
 * Places an object along a path stored as snapshots taken every InterpolationDistance units.
 * InterpolateDistance blends the two snapshots around a distance, and OnDrawGizmos uses it to draw
 * the driven object's mesh at a fraction of TotalDistance.
 */
using System;
using UnityEngine;

public class DriveAlongSpline : MonoBehaviour
{
	[Serializable]
	public struct MovementSnapshot
	{
		public Vector3 Position;

		public Quaternion Rotation;
	}

	public CurvySpline Spline;

	public Transform ObjectBeingDriven;

	public float InterpolationDistance = 5f;

	[HideInInspector]
	public MovementSnapshot[] PrecomputedPath;

	[HideInInspector]
	public float TotalDistance;

	[NonSerialized]
	[HideInInspector]
	public float? SimulatedMovementProportionForGizmo;

	public MovementSnapshot InterpolateDistance(float distance)
	{
		// The index is clamped so that index + 1 stays in range, which needs at least two
		// snapshots. Example: with a spacing of 5, distance 12 gives index 2 and t 0.4. Past the
		// end, t exceeds 1, and the Lerp calls clamp it to the last snapshot.
		int sampleIndex = Mathf.Min(PrecomputedPath.Length - 2, Mathf.FloorToInt(distance / InterpolationDistance));
		float t = distance / InterpolationDistance - (float)sampleIndex;
		MovementSnapshot fromSnapshot = PrecomputedPath[sampleIndex];
		MovementSnapshot toSnapshot = PrecomputedPath[sampleIndex + 1];
		return new MovementSnapshot
		{
			Position = Vector3.Lerp(fromSnapshot.Position, toSnapshot.Position, t),
			Rotation = Quaternion.Lerp(fromSnapshot.Rotation, toSnapshot.Rotation, t)
		};
	}

	private void OnDrawGizmos()
	{
		if (SimulatedMovementProportionForGizmo.HasValue)
		{
			float distance = SimulatedMovementProportionForGizmo.Value * TotalDistance;
			MovementSnapshot movementSnapshot = InterpolateDistance(distance);
			Mesh sharedMesh = ObjectBeingDriven.GetComponentInChildren<MeshFilter>().sharedMesh;
			Gizmos.DrawMesh(sharedMesh, movementSnapshot.Position, movementSnapshot.Rotation);
		}
	}
}
