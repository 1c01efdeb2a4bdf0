using UnityEngine;

[RequireComponent(typeof(Camera))]
public class CarShowroomCamera : MonoBehaviour
{
	public enum Mode { Orbit, PanAlongBoundingBox }
	private const float TWO_PI = 2f * Mathf.PI;

	public float OrbitSpeedRadsPerSec = 1;
	public float OrbitHeight = 0.3f;
	public float OrbitLookAtHeight = -0.3f;
	public float OrbitDistance = 0.35f;
	public float OrbitLookOffset = 1;
    public float PanSpeedPreferred = 0.5f;
    public float PanTimeMin = 2.5f;
    public float PanTimeMax = 5.5f;
	public float PanDistanceFromCar = 1.4f;

    public float TweenRotationHalflife = 0.4f;

	public CarScript Target;
	public bool ChangeTargetColorOnReset = true;

	public Mode MovementMode;
	public bool AllowRandomRotationModeChanges = true;
	/// <summary>
	/// PanAlongBoundingBox is listed twice, so a random pick chooses it about two times in three.
	/// </summary>
	private System.Collections.Generic.List<Mode> knownMovementModes = new System.Collections.Generic.List<Mode>
	{
		Mode.Orbit,
		Mode.PanAlongBoundingBox,
		Mode.PanAlongBoundingBox
	};
	private Mode? prevMovementMode;
	public float TiltX, TiltY;
	private Quaternion PreTiltRotation
	{
		get 
		{
			// Until a rotation has been set, this falls back to the transform's current rotation,
			// so the first Slerp starts from wherever the camera already faces.
			return preTiltRotation_val ?? this.transform.rotation;
		}
		set
		{ 
			// Ordering of rotations is important: we want to preserve the TiltY in the final Y, because
			// that'll give us nice behaviour when we reach the top/bottom of the orbit. This is not the 
			// default though because that'll give a roll effect, which makes the car model itself tilt
			// which is unsightly.
			this.preTiltRotation_val = value;	
			// The stored value is the untilted rotation; the tilt is reapplied on every set, so
			// TiltX and TiltY never accumulate frame over frame.
			this.transform.rotation = value;
			this.thisTransform.Rotate(Vector3.up, this.TiltX);
			this.thisTransform.Rotate(Vector3.right, this.TiltY);
		}
	}

	public Color BackgroundColorWhenClearingScreen;
	public bool ClearScreenBeforeRender;

	private Quaternion? preTiltRotation_val;

	private Transform thisTransform;
	private Rigidbody targetRigidbody;
	private Bounds targetBounds;
	private CarPainter targetPainter;

	float orbitAngle;
	float orbitRadius;

	Vector3 panStart;
	Vector3 panEnd;
	bool resetTweeningOnNextFrame;
	float resetMotionAfterUnscaledTime;
	float panCurrentDistance, panTotalDistance;
	float panSpeed;


	void Start()
	{
		this.thisTransform = this.transform;
		UpdateTarget(Target);
	}

	public void UpdateTarget(CarScript target)
	{
		this.Target = target;
		targetRigidbody = Target.GetComponent<Rigidbody>();
		targetPainter = Target.GetComponent<CarPainter>();
		targetPainter.RenderCamera = this.GetComponent<Camera>();

		// Get bounds of all colliders on the car:
		targetBounds = new Bounds();
		foreach (var col in targetRigidbody.GetComponentsInChildren<Collider>())
		{
			// An empty Bounds marks the first collider, so the box starts from it and does not
			// also take in the world origin.
			if (targetBounds == new Bounds())
				targetBounds = col.bounds;
			else
				targetBounds.Encapsulate(col.bounds);
		}
	}

	/// <summary>
	/// Picks two points on one vertical side face of the bounds box, each at or above minY and at
	/// least minSeparation apart, when ten tries allow.
	/// </summary>
	private void GetTwoRandomPointsOnVerticalSideOfBoundingBox(
		float minY, 
		float minSeparation, 
		out Vector3 pt1,
		out Vector3 pt2
	)
	{
		// Get a random direction on a plane running parallel to a facing direction of the car.
		// Normalise to same length vector to make the maths easier.
		Vector3 dir1 = new Vector3(
			(UnityEngine.Random.Range(0, 2) * 2 - 1), // -1 or 1
			0,
			(UnityEngine.Random.Range(0, 2) * 2 - 1) // -1 or 1
		);
		// dir2 flips exactly one axis of dir1, so both corners lie on the same side face, such as
		// (1,0,1) and (-1,0,1).
		Vector3 dir2;
		if (UnityEngine.Random.Range(0, 2) == 0)
			dir2 = new Vector3(-dir1.x, 0, dir1.z);
		else
			dir2 = new Vector3(dir1.x, 0, -dir1.z);
		
		// Now scale this direction to the size of the car's bounding box, to get the full set of coords
		Vector3 dirFromCenter1 = Vector3.Scale(dir1, targetBounds.extents);
		Vector3 dirFromCenter2 = Vector3.Scale(dir2, targetBounds.extents);
		// Convert that to actual points in world space
		Vector3 linePt1 = targetBounds.center + dirFromCenter1;
		Vector3 linePt2 = targetBounds.center + dirFromCenter2;

		// Now randomly choose points along the parallel edges, with models y factored in
		// This is the "far" edge; we'll iterate a few times trying to find points which
		// are above our min Y
		const int MAX_TRIES = 10;
		// After ten tries the last point is kept even if it is below minY or too close.
		int attemptCount = 0;
		do
		{
			pt1 = Vector3.Lerp(linePt1, linePt2, UnityEngine.Random.Range(0f, 1f))
				+ (UnityEngine.Random.Range(0f, 1f) * new Vector3(0, targetBounds.extents.y, 0)); // random height relative to model size
			attemptCount++;
		} while (pt1.y < minY && attemptCount < MAX_TRIES);

		attemptCount = 0;
		do
		{
			pt2 = Vector3.Lerp(linePt1, linePt2, UnityEngine.Random.Range(0f, 1f))
				+ (UnityEngine.Random.Range(0f, 1f) * new Vector3(0, targetBounds.extents.y, 0)); // random height relative to model size
			attemptCount++;
		} while ((pt2.y < minY || (pt2 - pt1).magnitude < minSeparation) && attemptCount < MAX_TRIES);
	}

	private Vector3 MoveAwayFromTarget(Vector3 pt, float dist)
	{
		// A point at the bounds center has no direction, so the point is returned unmoved.
		var awayDirection = (pt - targetBounds.center).normalized;
		return pt + (awayDirection * dist);
	}

	private void ResetMotion()
	{
		if (AllowRandomRotationModeChanges)
			MovementMode = NumericUtils.SelectRandomItem(knownMovementModes);

		switch (MovementMode)
		{
			case Mode.Orbit:
				this.orbitAngle = UnityEngine.Random.Range(0, TWO_PI);

				// Radius is the horizontal half-diagonal plus OrbitDistance, so the camera stays
				// outside every corner; with extents 1 and 2 and distance 0.35 it is about 2.59.
				this.orbitRadius = OrbitDistance + Mathf.Sqrt(
					(
						targetBounds.extents.x * targetBounds.extents.x
						+ targetBounds.extents.z * targetBounds.extents.z
					)
				);

				// An orbit runs for a random 4 to 6 seconds of unscaled time before the next
				// reset.
				resetMotionAfterUnscaledTime = Time.unscaledTime + Mathf.Lerp(4, 6, UnityEngine.Random.Range(0, 1f));
				break;
			case Mode.PanAlongBoundingBox:

				// Loop several times to get two points which are not too close to the car, or
				// dip below the bottom of the car
				const int MAX_PT_TRIES = 10;
				int attemptCount = 0;
				do
				{
					GetTwoRandomPointsOnVerticalSideOfBoundingBox(.05f, .75f, out this.panStart, out this.panEnd);

					attemptCount++;
					if (attemptCount >= MAX_PT_TRIES)
						break; // Just go with this; the calculation above has probably been wonky somehow
				}
				while (((panStart - this.transform.position).magnitude < 5f));

				// Push further away from the car
				this.panStart = MoveAwayFromTarget(panStart, PanDistanceFromCar);
				this.panEnd = MoveAwayFromTarget(panEnd, PanDistanceFromCar);

				this.panCurrentDistance = 0;
				this.panTotalDistance = (panEnd - panStart).magnitude;

				// Speed normally:
				var proposedPanTime = this.panTotalDistance / PanSpeedPreferred;
				if (proposedPanTime < PanTimeMin)
				{
					this.panSpeed = this.panTotalDistance / PanTimeMin;
				}
				else if (proposedPanTime > PanTimeMax)
				{
					this.panSpeed = this.panTotalDistance / PanTimeMax;
				}
				else
				{
					// Happy with it as is!
					this.panSpeed = this.PanSpeedPreferred;
				}
				// An 8 second fallback; a pan normally ends sooner through reaching
				// panTotalDistance.
				resetMotionAfterUnscaledTime = Time.unscaledTime + 8;
				break;
			default:
				break;
		}

		this.prevMovementMode = MovementMode;
		// The next pan frame snaps straight to its rotation instead of easing from the previous
		// motion's rotation.
		this.resetTweeningOnNextFrame = true;
		ChangeCarColor();
	}

	void Update()
	{
		// Resets on the first frame, when MovementMode is changed externally, and when the
		// deadline passes.
		if (!prevMovementMode.HasValue || prevMovementMode.Value != MovementMode || Time.unscaledTime > resetMotionAfterUnscaledTime)
		{
			ResetMotion();
		}

		switch (MovementMode)
		{
			case Mode.Orbit:
				orbitAngle += Time.unscaledDeltaTime * OrbitSpeedRadsPerSec;
				thisTransform.position = targetBounds.center + new Vector3(
					Mathf.Cos(orbitAngle) * orbitRadius, 
					OrbitHeight, 
					Mathf.Sin(orbitAngle) * orbitRadius
				);
				PreTiltRotation = GetLookRotation(
					targetBounds.center 
					+ (Vector3.up * OrbitLookAtHeight) // Stabilise rotation horizontally: allows tilting, and also allows height orbit
					+ Vector3.forward * Mathf.Sin(orbitAngle) * OrbitLookOffset // Make rotation look more natural - skim the corner a little
				);
				break;
			case Mode.PanAlongBoundingBox:
				panCurrentDistance += Time.unscaledDeltaTime * panSpeed;
				if (panCurrentDistance >= panTotalDistance)
				{
					// Zero makes the next Update reset the motion; SmoothStep clamps so the camera
					// holds at panEnd for this frame.
					resetMotionAfterUnscaledTime = 0f;
				}

				// Position the camera along a line at a set height, parallel to one of the car's wheelbase sides, with a little
				// bit of randomness on the Y axis
				thisTransform.position = Vector3.Lerp(
					panStart,
					panEnd,
					Mathf.SmoothStep(0f, 1f, panCurrentDistance / panTotalDistance)
				);

				// Point the camera at the middle of the car's bounding box
				var newRotation = GetLookRotationForBounds(targetBounds);
				// The resetting frame snaps; later frames ease by half-life so the aim follows the
				// moving camera smoothly.
				if (resetTweeningOnNextFrame)
				{
					resetTweeningOnNextFrame = false;
					this.PreTiltRotation = newRotation;
				}
				else
				{
					this.PreTiltRotation = Quaternion.Slerp(
						PreTiltRotation, 
						newRotation, 
						ExpTween.Proportion(Time.unscaledDeltaTime, TweenRotationHalflife)
					); 
				}
				break;
			default:
				break;
		}
	}

	private void OnPreRender()
	{
		if (ClearScreenBeforeRender)
			GL.Clear(true, true, BackgroundColorWhenClearingScreen);
	}

	private void ChangeCarColor()
	{
		if (ChangeTargetColorOnReset && targetPainter != null)
		{
			targetPainter.PaintStyle = CarPaintStyle.GetRandomStyle();
			targetPainter.UpdateMeshColor();
		}
	}

	private Quaternion GetLookRotation(Vector3 lookAt)
	{
		return Quaternion.LookRotation(lookAt - thisTransform.position);
	}

	/// <summary>
	/// Aims at the middle of the angular spread of all eight box corners, so the whole car is
	/// framed rather than just its center.
	/// </summary>
	private Quaternion GetLookRotationForBounds(
		Bounds bounds
	)
	{
		// Get rotation bounds to each of the corners of the bounding box
		//
		// Initial camera angle is locked to X or Y axis; we're assuming that rotation is small in all cases, so
		// it shouldn't overlap the nominal zero
		float rotXMin = 0f;
		float rotXMax = 0f;
		float rotYMin = 0f;
		float rotYMax = 0f;
		var camPos = this.transform.position;
		bool isFirst = true;
		for (int xMult = -1; xMult <= 1; xMult += 2)
		{
			for (int yMult = -1; yMult <= 1; yMult += 2)
			{
				for (int zMult = -1; zMult <= 1; zMult += 2)
				{
					// Which point are we testing for?
					Vector3 boundsPoint = bounds.center + Vector3.Scale(bounds.extents, new Vector3(xMult, yMult, zMult));

					var rot = Quaternion.LookRotation(
						boundsPoint - camPos
					);
					// Euler angles are 0 to 360, so min and max are tracked with wraparound in
					// ExpandRotationBounds.
					var angles = rot.eulerAngles;

					ExpandRotationBounds(ref rotXMin, ref rotXMax, isFirst, angles.x);
					ExpandRotationBounds(ref rotYMin, ref rotYMax, isFirst, angles.y);
					isFirst = false;
				}
			}
		}

		// Now look at the center of the image, between the two rotations
		var midX = Mathf.LerpAngle(rotXMin, rotXMax, 0.5f);
		var midY = Mathf.LerpAngle(rotYMin, rotYMax, 0.5f);
		
		return Quaternion.Euler(midX, midY, 0f);
	}

	/// <summary>
	/// Widens the range [currentMin, currentMax] to include newValue, measuring distances modulo
	/// 360 so ranges spanning 0 degrees work.
	/// </summary>
	private static void ExpandRotationBounds(
		ref float currentMin, 
		ref float currentMax, 
		bool isFirst, 
		float newValue
	)
	{
		if (isFirst)
		{
			currentMin = currentMax = newValue;
			return;
		}

		// Compute how much to the left, and to the right, the candidate item is compared to
		// the current bounds
		//            min                max
		//             |------------------|
		// | newValue                       <-- left (or sometimes right)
		//                              new value | <-- right (or sometimes left)
		float leftDelta = NormaliseDegreesToWithinPlusOrMinus180(currentMin - newValue);
		float rightDelta = NormaliseDegreesToWithinPlusOrMinus180(newValue - currentMax);

		if (leftDelta > 0)
		{
			if (rightDelta > 0)
			{
				// It's on both sides...we've gone around the top/bottom of the axis. Choose the largest
				// amount to expand in; this will preserve the initial rotation bounds
				if (leftDelta < rightDelta)
					currentMin = newValue;
				else
					currentMax = newValue;
			}
			else
			{
				// It's to the left
				currentMin = newValue;
			}
		}
		else
		{
			if (rightDelta > 0)
			{
				// It's to the right
				currentMax = newValue;
			}
			else
			{
				// Either fall-through, or leftDelta == 0, or it's 
				// within the bounds already and we don't need to do anything.
			}
		}
	}

	private static float NormaliseDegreesToWithinPlusOrMinus180(float angleDegrees)
	{
		// Maps to [-180, 180); for example 350 becomes -10 and 180 becomes -180.
		angleDegrees = Mathf.Repeat(angleDegrees, 360f);
		return angleDegrees < 180 ? angleDegrees : angleDegrees - 360f;
	}
}
