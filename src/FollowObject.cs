/*
 * Drives a chase camera that trails the player car. Init looks up the car, its rigidbody, its lap
 * watcher and the terrain, then applies a default preset through SetParams. Each FixedUpdate works
 * out a target pose in UpdateCameraPosition, adds a pitch shake built from the car's change in
 * velocity, and commits the result to a TransformInterpolator that Update uses between fixed
 * steps. While time is stopped or the replay timeline is being scrubbed, Update calls
 * UpdateCameraPosition itself with unscaled time. Init must run before SetParams, because
 * SetParams reads the target's rotation and uses the interpolator.
 */
using UnityEngine;

public class FollowObject : MonoBehaviour
{
	/// <summary>
	/// Length in seconds of the eased rotation blend that SetParams starts when asked to
	/// interpolate; UpdateCameraPosition counts it down.
	/// </summary>
	private const float SlowRotationTweeningTime = 1.5f;

	/// <summary>
	/// Degrees between straight up and the camera's offset from the car: 0 puts the camera overhead
	/// and 90 level with the car. The current slope angle is added to it each update.
	/// </summary>
	public float angleFromVertical = 65f;

	/// <summary>
	/// Extra pitch in degrees about the camera's local right axis, applied after it is aimed at the
	/// car. Each SetParams preset overwrites it.
	/// </summary>
	public float tiltDownAngle = -5f;

	/// <summary>
	/// Scales the squared change in velocity per fixed step into the shake target.
	/// </summary>
	public float ShakeAmount = 0.0002f;

	public float ShakeApplyHalflife = 0.05f;

	/// <summary>
	/// Amount per second that drains from the shake target, which is never allowed below 0.
	/// </summary>
	public float ShakeRecoverySpeed = 0.1f;

	/// <summary>
	/// The distance eases between minDistance and maxDistance by speed, and reaches maxDistance at
	/// a speed of 60.
	/// </summary>
	public float minDistance = 8f;

	public float maxDistance = 16f;

	/// <summary>
	/// Clearance kept above the terrain, sampled where the camera is predicted to be half a second
	/// ahead.
	/// </summary>
	public float minDistanceAboveTerrain = 2f;

	/// <summary>
	/// Half-life used for position easing. It is eased between 0.313 and 0.347 depending on how
	/// hard the car brakes.
	/// </summary>
	private float currentInterpolationHalfLife = 0.3f;

	private float playerExperienceLevelZeroToOne;

	private TransformInterpolator cameraInterpolator;

	private Transform targetObject;

	private Rigidbody targetObjectRigidbody;

	private LapProgressWatcher targetLapProgressWatcher;

	private Vector3 previousTargetObjectVelocity;

	/// <summary>
	/// Camera position before the last eased move. It is used to estimate camera velocity for the
	/// terrain look-ahead.
	/// </summary>
	private Vector3 previousCameraPosition;

	private Vector3 currentTargetObjectAcceleration;

	private float currentCameraBumpTarget;

	private float currentCameraBumpAmount;

	private float currentCameraSlopeAngle;

	private float currentCameraDistance;

	/// <summary>
	/// When set, the next UpdateCameraPosition places the camera exactly instead of easing it. It
	/// is cleared again after that one use.
	/// </summary>
	private bool disableTweeningForNextUpdate;

	private bool enableRotationWithTarget;

	private float targetRotationAngle;

	/// <summary>
	/// Negated cosine of targetRotationAngle: 180° gives +1 and 0° gives -1. This flips the sign of
	/// the slope correction when the camera sits in front of the car.
	/// </summary>
	private float cosOfTargetRotationAngle;

	private float slowRotationTweeningTimeLeft;

	private Quaternion slowRotationTweeningStartRot;

	private Terrain terrain;

	private float currentVerticalOffsetToStayAboveTerrain;

	private ReplayRecorder replayRecorder;

	/// <summary>
	/// Camera yaw around world up in degrees. It is wrapped into [0, 360) on every update that
	/// rotates with the target.
	/// </summary>
	public float RotationAngle { get; private set; }

	public void Init(float playerExperienceLevelZeroToOne)
	{
		cameraInterpolator = new TransformInterpolator(base.GetComponent<Transform>());
		currentCameraDistance = minDistance;
		SceneSetup sceneSetup = Object.FindObjectOfType<SceneSetup>();
		replayRecorder = Object.FindObjectOfType<ReplayRecorder>();
		targetObject = sceneSetup.PlayerCar.transform;
		targetLapProgressWatcher = sceneSetup.PlayerCar.LapProgressWatcher;
		targetObjectRigidbody = targetObject.GetComponent<Rigidbody>();
		terrain = sceneSetup.Terrain;
		this.playerExperienceLevelZeroToOne = playerExperienceLevelZeroToOne;
		// Default preset: mid distance, 180° (directly behind the car), with a snap into place on
		// the first update.
		SetParams(FollowDistance.Mid, rotateWithTarget: true, 180f, 1f, interpolateToNewPosition: false);
	}

	public void SetParams(FollowDistance dist, bool rotateWithTarget, float rotateToAngle, float initialDistanceMultiplier, bool interpolateToNewPosition)
	{
		enableRotationWithTarget = rotateWithTarget;
		switch (dist)
		{
		case FollowDistance.Close:
			minDistance = 5f;
			maxDistance = 9f;
			minDistanceAboveTerrain = 1.5f;
			angleFromVertical = 79f;
			tiltDownAngle = 5f;
			break;
		case FollowDistance.CloseToMid:
			minDistance = 7f;
			maxDistance = 11f;
			minDistanceAboveTerrain = 2f;
			angleFromVertical = 73f;
			tiltDownAngle = 0f;
			break;
		case FollowDistance.Mid:
			minDistance = 8f;
			maxDistance = 11f;
			// Mid preset values depend on experience level. With rotation at level 0 it uses 69°
			// and a -11° tilt; at level 1 it uses 74° and -14°.
			minDistanceAboveTerrain = (rotateWithTarget ? 2.8f : 3.5f);
			angleFromVertical = (rotateWithTarget ? Mathf.Lerp(69f, 74f, playerExperienceLevelZeroToOne) : 75f);
			tiltDownAngle = (rotateWithTarget ? Mathf.Lerp(-11f, -14f, playerExperienceLevelZeroToOne) : 0f);
			break;
		case FollowDistance.Far:
			minDistance = 16f;
			maxDistance = 40f;
			minDistanceAboveTerrain = 15f;
			angleFromVertical = 73f;
			tiltDownAngle = 3f;
			break;
		}
		targetRotationAngle = rotateToAngle;
		// Example: rotateToAngle 180 gives cos = -1, so the stored value is +1 and the slope
		// follows the car's climb. With 0 the stored value is -1 and the slope is inverted.
		cosOfTargetRotationAngle = -1f * Mathf.Cos(targetRotationAngle * Mathf.Deg2Rad);
		RotationAngle = targetRotationAngle + targetObject.rotation.eulerAngles.y;
		// The distance starts from a multiple of minDistance and then eases toward the speed-based
		// distance. For example, Mid with a multiplier of 1.5 starts at 12.
		currentCameraDistance = minDistance * initialDistanceMultiplier;
		disableTweeningForNextUpdate = !interpolateToNewPosition;
		if (interpolateToNewPosition)
		{
			// Seeds the interpolator with the camera's current pose so the blend starts from where
			// the camera is now, not from a stale state.
			cameraInterpolator.position = base.transform.position;
			cameraInterpolator.rotation = base.transform.rotation;
			cameraInterpolator.OnFixedUpdate();
			slowRotationTweeningTimeLeft = SlowRotationTweeningTime;
			slowRotationTweeningStartRot = base.transform.rotation;
		}
	}

	private void Update()
	{
		// Fixed steps stop when timeScale is 0, so in that case, and during scrubbing, the pose is
		// computed here and shown without fixed-step interpolation.
		if (Time.timeScale == 0f || (replayRecorder != null && replayRecorder.IsScrubbingTimeline))
		{
			UpdateCameraPosition(Time.unscaledDeltaTime);
			cameraInterpolator.OnUpdate(interpolateFixedPositions: false);
		}
		else
		{
			cameraInterpolator.OnUpdate(interpolateFixedPositions: true);
		}
	}

	private void FixedUpdate()
	{
		UpdateCameraPosition(Time.fixedDeltaTime);
		Vector3 velocity = targetObjectRigidbody.velocity;
		Vector3 velocityChange = velocity - previousTargetObjectVelocity;
		// Stored for UpdateCameraPosition, which uses its forward component to detect braking.
		currentTargetObjectAcceleration = velocityChange / Time.fixedDeltaTime;
		// Vertical jolts are weighted 1.5× more than horizontal ones before squaring.
		velocityChange.y *= 1.5f;
		float velocityChangeSqrMagnitude = velocityChange.sqrMagnitude;
		// Example: a 1 m/s change at 30 m/s with a 0.02 s step adds 1 × 0.0002 × 30 / 0.02 = 0.3.
		// Speeds above 50 count as 50, and the total is capped at 10.
		currentCameraBumpTarget += velocityChangeSqrMagnitude * ShakeAmount * Mathf.Clamp(velocity.magnitude, 0f, 50f) / Time.fixedDeltaTime;
		if (currentCameraBumpTarget > 10f)
		{
			currentCameraBumpTarget = 10f;
		}
		previousTargetObjectVelocity = velocity;
		// Skips the shake work once both the amount and the target have settled below 0.01.
		if (currentCameraBumpAmount > 0.01f || currentCameraBumpTarget > 0.01f)
		{
			currentCameraBumpAmount = ExpTween.Next(currentCameraBumpAmount, currentCameraBumpTarget, Time.fixedDeltaTime, ShakeApplyHalflife);
			currentCameraBumpTarget -= ShakeRecoverySpeed * Time.fixedDeltaTime;
			if (currentCameraBumpTarget < 0f)
			{
				currentCameraBumpTarget = 0f;
			}
			cameraInterpolator.Rotate(Vector3.right, currentCameraBumpAmount);
		}
		cameraInterpolator.OnFixedUpdate();
	}

	private void UpdateCameraPosition(float cameraDeltaTime)
	{
		bool isScrubbingTimeline = replayRecorder != null && replayRecorder.IsScrubbingTimeline;
		if (isScrubbingTimeline)
		{
			disableTweeningForNextUpdate = true;
		}
		// A snapping update uses zero velocity, so distance, lead offset and slope take their
		// stationary values.
		Vector3 targetVelocity = (!disableTweeningForNextUpdate) ? targetObjectRigidbody.velocity : Vector3.zero;
		float targetSpeed = targetVelocity.magnitude;
		// Example: 30 m/s gives a factor of 0.5, so the Mid preset aims for 9.5 units. The 0.01
		// floor keeps 0.42 / speedFactor finite below.
		float speedFactor = Mathf.Clamp(targetSpeed / 60f, 0.01f, 1f);
		float desiredDistance = Mathf.Lerp(minDistance, maxDistance, speedFactor);
		currentCameraDistance = ExpTween.Next(currentCameraDistance, desiredDistance, cameraDeltaTime, 0.25f);
		if (enableRotationWithTarget)
		{
			float desiredRotationAngle;
			if (targetLapProgressWatcher == null)
			{
				desiredRotationAngle = 180f + targetObject.rotation.eulerAngles.y;
			}
			else
			{
				// Blends from the direction of the next checkpoint toward the direction behind the
				// car. The weight is (1 − turn factor) × speedFactor × 2.2, clamped by LerpAngle.
				// At a factor of about 0.46 or more with little spin, the camera sits fully behind
				// the car. Spinning at 6 rad/s or faster weights it fully to the checkpoint.
				float angleToTargetCheckpoint = -targetLapProgressWatcher.GetAngleToTargetCheckpoint();
				float angleBehindTarget = 180f + targetObject.rotation.eulerAngles.y;
				Vector3 angularVelocity = targetObjectRigidbody.angularVelocity;
				float turnRateFactor = Mathf.InverseLerp(3.5f, 6f, angularVelocity.magnitude);
				desiredRotationAngle = Mathf.LerpAngle(angleToTargetCheckpoint, angleBehindTarget, (1f - turnRateFactor) * speedFactor * 2.2f) + 180f - targetRotationAngle;
			}
			// Rotation-follow half-life is min(0.42 / speedFactor, 1). For example, speedFactor
			// 0.5 gives 0.84 s, and any factor up to 0.42 gives 1 s.
			RotationAngle = Mathf.LerpAngle(RotationAngle, desiredRotationAngle, ExpTween.Proportion(cameraDeltaTime, Mathf.Min(0.42f / speedFactor, 1f)));
			RotationAngle = Mathf.Repeat(RotationAngle, 360f);
		}
		// Camera velocity comes from the last two positions, and is zero when no time has passed.
		Vector3 cameraVelocity = (!(cameraDeltaTime > 0f)) ? Vector3.zero : ((cameraInterpolator.position - previousCameraPosition) / cameraDeltaTime);
		Vector3 predictedCameraPosition = cameraInterpolator.position + cameraVelocity * 0.5f;
		// The clamp to [0, 100] means the terrain check only ever lifts the camera, by at most
		// 100.
		float desiredVerticalOffset = Mathf.Clamp(terrain.SampleHeight(predictedCameraPosition) + minDistanceAboveTerrain - predictedCameraPosition.y, 0f, 100f);
		currentVerticalOffsetToStayAboveTerrain = ExpTween.Next(currentVerticalOffsetToStayAboveTerrain, desiredVerticalOffset, cameraDeltaTime, 0.4f);
		float desiredSlopeAngle;
		// Below a speed of 12 (factor 0.2) the slope copies the car's pitch. Above it, the slope
		// comes from the vertical part of the velocity direction, scaled by the radians-to-degrees
		// factor. For example, a dot of 0.1 gives about 5.7°.
		if (speedFactor < 0.2f)
		{
			desiredSlopeAngle = targetObject.eulerAngles.x;
		}
		else
		{
			Vector3 velocityDirection = targetVelocity.normalized;
			desiredSlopeAngle = Vector3.Dot(velocityDirection, Vector3.up) * 57.29578f * cosOfTargetRotationAngle;
		}
		currentCameraSlopeAngle = Mathf.LerpAngle(currentCameraSlopeAngle, desiredSlopeAngle, ExpTween.Proportion(cameraDeltaTime, 0.4f));
		float cameraAngle = currentCameraSlopeAngle + angleFromVertical;
		// Unit offset from the car: up by the cosine and back along -Z by the sine of cameraAngle,
		// then yawed by RotationAngle.
		Vector3 cameraDirection = new Vector3(0f, Mathf.Cos(cameraAngle * Mathf.Deg2Rad), (0f - Mathf.Sin(cameraAngle * Mathf.Deg2Rad)));
		cameraDirection = Quaternion.AngleAxis(RotationAngle, Vector3.up) * cameraDirection;
		// Looks back along the offset toward the car, then adds the tilt.
		Quaternion desiredRotation = Quaternion.LookRotation(-cameraDirection) * Quaternion.AngleAxis(tiltDownAngle, Vector3.right);
		if (slowRotationTweeningTimeLeft > 0f)
		{
			slowRotationTweeningTimeLeft -= cameraDeltaTime;
			// SmoothStep eases the blend from the saved rotation to the live target over 1.5 s.
			cameraInterpolator.rotation = Quaternion.Slerp(slowRotationTweeningStartRot, desiredRotation, Mathf.SmoothStep(0f, 1f, 1f - slowRotationTweeningTimeLeft / SlowRotationTweeningTime));
		}
		else
		{
			cameraInterpolator.rotation = desiredRotation;
		}
		float tweenProportion = ExpTween.Proportion(Time.fixedDeltaTime, 0.33f);
		// Leads the target along its velocity. The lead grows as the per-step tween proportion
		// shrinks, and is dropped while time is stopped.
		Vector3 leadOffset = targetVelocity * Time.fixedDeltaTime * (1.05f / tweenProportion - 1f);
		Vector3 appliedLeadOffset = (!(Time.timeScale == 0f)) ? leadOffset : Vector3.zero;
		Vector3 desiredPosition = targetObject.position + appliedLeadOffset + cameraDirection * currentCameraDistance + currentVerticalOffsetToStayAboveTerrain * Vector3.up;
		if (disableTweeningForNextUpdate)
		{
			// Setting both positions together makes the next velocity estimate zero.
			cameraInterpolator.position = (previousCameraPosition = desiredPosition);
			// While scrubbing, the terrain offset keeps easing instead of jumping.
			if (!isScrubbingTimeline)
			{
				currentVerticalOffsetToStayAboveTerrain = desiredVerticalOffset;
			}
			cameraInterpolator.OnUpdate(interpolateFixedPositions: false);
			disableTweeningForNextUpdate = false;
		}
		else
		{
			// Only braking harder than 5 m/s² along the car's forward axis counts. Lerp clamps at
			// 6 m/s² and above, giving a half-life of 0.347.
			float deceleration = Mathf.Max(0f, (0f - Vector3.Dot(targetObject.forward, currentTargetObjectAcceleration)) - 5f);
			float desiredHalfLife = Mathf.Lerp(0.313f, 0.347f, deceleration);
			currentInterpolationHalfLife = ExpTween.Next(currentInterpolationHalfLife, desiredHalfLife, cameraDeltaTime, 0.1f);
			// Saved before the eased move so the next update can derive camera velocity.
			previousCameraPosition = cameraInterpolator.position;
			cameraInterpolator.position = ExpTween.Next(cameraInterpolator.position, desiredPosition, cameraDeltaTime, currentInterpolationHalfLife);
		}
	}
}
