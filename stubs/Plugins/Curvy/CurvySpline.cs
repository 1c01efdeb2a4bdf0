// Stand-in for the Curvy splines plugin's CurvySpline: a path through its child control points, along straight segments.
using System.Collections.Generic;
using UnityEngine;

/// The control points are the child transforms in sibling order (each given a CurvySplineSegment if it
/// has none). A closed spline also joins the last point back to the first. TF runs from 0 at the first
/// point to 1 at the end of the path, in proportion to distance.
public class CurvySpline : MonoBehaviour
{
	public bool Closed;

	List<CurvySplineSegment> controlPoints;
	Vector3[] points;      // path vertices: the control points, plus the first again when closed
	float[] distances;     // distance along the path at each vertex

	public List<CurvySplineSegment> ControlPoints
	{
		get { EnsureBuilt(); return controlPoints; }
	}

	public int ControlPointCount
	{
		get { return ControlPoints.Count; }
	}

	public float Length
	{
		get { EnsureBuilt(); return distances.Length == 0 ? 0f : distances[distances.Length - 1]; }
	}

	/// Re-reads the control points and their positions. The arguments are the plugin's options for
	/// meshes, colliders and markers, which this stand-in does not build.
	public void RefreshImmediately(bool applyColliders = true, bool refreshControlMarkersToo = true, bool ignoreStackFrames = false,
		bool waitUntilBaked = false, bool favourReuseOfOldMeshIfAvailable = true)
	{
		controlPoints = new List<CurvySplineSegment>();
		for (int i = 0; i < transform.childCount; i++) {
			var child = transform.GetChild(i);
			var segment = child.GetComponent<CurvySplineSegment>();
			controlPoints.Add(segment != null ? segment : child.gameObject.AddComponent<CurvySplineSegment>());
		}
		bool loop = Closed && controlPoints.Count > 1;
		points = new Vector3[controlPoints.Count + (loop ? 1 : 0)];
		distances = new float[points.Length];
		for (int i = 0; i < points.Length; i++) {
			points[i] = controlPoints[i % controlPoints.Count].Position;
			distances[i] = i == 0 ? 0f : distances[i - 1] + Vector3.Distance(points[i - 1], points[i]);
		}
	}

	public float TFToDistance(float tf)
	{
		return tf * Length;
	}

	/// TF of the point on the path nearest to position.
	public float GetNearestPointTF(Vector3 position)
	{
		EnsureBuilt();
		if (Length <= 0f) return 0f;
		float bestDistanceAlong = 0f, bestSqr = float.MaxValue;
		for (int i = 0; i + 1 < points.Length; i++) {
			Vector3 segment = points[i + 1] - points[i];
			float segmentLength = distances[i + 1] - distances[i];
			float t = segmentLength > 0f ? Mathf.Clamp01(Vector3.Dot(position - points[i], segment) / (segmentLength * segmentLength)) : 0f;
			float sqr = (points[i] + segment * t - position).sqrMagnitude;
			if (sqr < bestSqr) {
				bestSqr = sqr;
				bestDistanceAlong = distances[i] + t * segmentLength;
			}
		}
		return bestDistanceAlong / Length;
	}

	/// Point at distance along the path: wrapped round a closed spline, clamped to the ends of an open one.
	public Vector3 InterpolateByDistance(float distance)
	{
		float t;
		int i = FindSegment(distance, out t);
		if (i < 0) return points.Length == 0 ? transform.position : points[0];
		return Vector3.Lerp(points[i], points[i + 1], t);
	}

	/// Unit direction of the path at distance along it.
	public Vector3 GetTangentByDistance(float distance)
	{
		float t;
		int i = FindSegment(distance, out t);
		return i < 0 ? Vector3.zero : (points[i + 1] - points[i]).normalized;
	}

	void EnsureBuilt()
	{
		if (points == null) RefreshImmediately();
	}

	/// Index of the segment holding distance (-1 if the path has no segment) and the fraction along it.
	int FindSegment(float distance, out float t)
	{
		EnsureBuilt();
		t = 0f;
		if (points.Length < 2) return -1;
		float length = Length;
		distance = Closed && length > 0f ? Mathf.Repeat(distance, length) : Mathf.Clamp(distance, 0f, length);
		int i = 0;
		while (i < points.Length - 2 && distances[i + 1] <= distance) i++;
		float segmentLength = distances[i + 1] - distances[i];
		t = segmentLength > 0f ? (distance - distances[i]) / segmentLength : 0f;
		return i;
	}
}
