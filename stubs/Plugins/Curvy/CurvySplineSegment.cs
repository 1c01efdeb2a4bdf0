// Stand-in for the Curvy splines plugin's CurvySplineSegment: a control point of a CurvySpline, placed by its transform.
using UnityEngine;

public class CurvySplineSegment : MonoBehaviour
{
	/// World position of the control point. The spline sees a move at its next RefreshImmediately.
	public Vector3 Position
	{
		get { return transform.position; }
		set { transform.position = value; }
	}
}
