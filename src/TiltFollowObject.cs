using UnityEngine;

[RequireComponent(typeof(TiltInput))]
public class TiltFollowObject : MonoBehaviour {
  private const float SlowTweeningOnModeSwitchDuration = 1.5f;

  // Configurable params
  public float TiltRotationAroundLookaheadDistance = 2.5f;
  public float AngleFromVertical = 72.0f;
  public float TiltDownAngle = -12.5f;  // Negative tilts the camera so it's looking more at the car and less at the horizon
  public float minDistanceAboveTerrain = 2.0f;
  public float ShakeAmount = 0.0002f;  // Smaller value means a subtler bumpiness effect
  public float ShakeApplyHalflife = 0.025f;
  public float ShakeRecoverySpeed = 40.0f;

  // Private fields
  private Camera thisCamera;
  private Transform cameraTransform;
  private TransformInterpolator cameraInterpolator;

  private Transform targetObject;
  private Rigidbody targetObjectRigidbody;
  private TiltInput tiltInput;
  private CarScript targetCar;

  private float playerExperienceLevelZeroToOne;

  private float minCameraDistance;
  private float maxCameraDistance;
  private float smoothedCameraDistance;
  private float smoothedAngleAgainstYAxis;
  private float smoothedAngleAgainstXAxis;
  private Vector3 previousCameraPosition;
  private Terrain terrain;
  private float currentVerticalOffsetToStayAboveTerrain;
  private Vector3 previousTargetObjectVelocity;
  private Vector3 currentTargetObjectAcceleration;
  private float currentCameraBumpTarget;
  private float currentCameraBumpAmount;
  private float slowTweeningTimeLeft;
  private float slowTweeningTotalTime;
  private Vector3 slowTweeningStartPos;
  private Quaternion slowTweeningStartRot;
  private bool isTransitioningDuringRespawn = false;

  private void Awake() {
    this.tiltInput = GetComponent<TiltInput>();
  }

  private void OnEnable() {
    this.tiltInput.enabled = true;
  }

  private void OnDisable() {
    this.tiltInput.enabled = false;
  }

  /// <summary>
  /// Must be called before the first Update or FixedUpdate, since every reference used there is set
  /// here; expects a SceneSetup in the scene.
  /// </summary>
  public void Init(float playerExperienceLevelZeroToOne) {
    this.playerExperienceLevelZeroToOne = playerExperienceLevelZeroToOne;

    var sceneSetup = FindObjectOfType<SceneSetup>();
    this.thisCamera = GetComponent<Camera>();
    this.cameraTransform = this.thisCamera.transform;
    this.cameraInterpolator = new TransformInterpolator(GetComponent<Transform>());
    this.targetCar = sceneSetup.PlayerCar;
    this.targetObject = this.targetCar.transform;
    this.targetObjectRigidbody = this.targetObject.GetComponent<Rigidbody>();
    this.terrain = sceneSetup.Terrain;

    var lapProgWatcher = this.targetCar.GetComponent<LapProgressWatcher>();
    if (lapProgWatcher != null) {
      lapProgWatcher.OnMovedForRespawn(() => { this.isTransitioningDuringRespawn = true; });
    }
  }

  /// <summary>
  /// Resets distances and cancels any slow tween; with interpolation on, the next 1.5 seconds blend
  /// from the current pose.
  /// </summary>
  public void SetParams(bool interpolateToNewPosition) {
    this.AngleFromVertical = Mathf.Lerp(69.0f, 74.0f, this.playerExperienceLevelZeroToOne);
    this.TiltDownAngle = Mathf.Lerp(-11.0f, -14.0f, this.playerExperienceLevelZeroToOne);
    this.minDistanceAboveTerrain = 2.8f;
    this.minCameraDistance = 9.0f;
    this.maxCameraDistance = 10.0f;
    this.smoothedCameraDistance = this.maxCameraDistance;
    this.slowTweeningTimeLeft = 0.0f;
    if (interpolateToNewPosition) {
      // This snaps to interpolate from wherever the camera currently is
      this.cameraInterpolator.position = transform.position;
      this.cameraInterpolator.rotation = transform.rotation;
      // Called right after the assignment so the previous and current snapshots both equal the
      // current pose, leaving nothing stale to lerp from.
      this.cameraInterpolator.OnFixedUpdate();  // Sets the current reported position values that will be lerped between

      this.slowTweeningTimeLeft = this.slowTweeningTotalTime = SlowTweeningOnModeSwitchDuration;
      this.slowTweeningStartPos = transform.position;
      this.slowTweeningStartRot = transform.rotation;
    }
  }

  private void Update() {
    // With time scale zero FixedUpdate stops running, so the camera is positioned here on unscaled
    // time and snapped without interpolation.
    if (Time.timeScale == 0.0f) {
      UpdateCameraPosition(Time.unscaledDeltaTime);
      this.cameraInterpolator.OnUpdate(interpolateFixedPositions: false);
    } else {
      // It's important for the camera positioning to interpolate on display frames
      this.cameraInterpolator.OnUpdate(interpolateFixedPositions: true);
    }

    // Runs after interpolation has written the transform each frame, so the tilt rotation is
    // applied on top and never fed back into the interpolator.
    RotateCameraToCompensateForDeviceTilt();
  }

  private void FixedUpdate() {
    UpdateCameraPosition(Time.fixedDeltaTime);

    var targetObjectCurrentVelocity = this.targetObjectRigidbody.velocity;
    var deltaVelocity = targetObjectCurrentVelocity - this.previousTargetObjectVelocity;
    this.currentTargetObjectAcceleration = deltaVelocity / Time.fixedDeltaTime;
    deltaVelocity.y *= 1.5f;
    var deltaSpeedSqr = Vector3.SqrMagnitude(deltaVelocity);
    // Bump strength grows with the square of the change in velocity (vertical change weighted
    // 1.5x) and with speed capped at 50, so a jolt at high speed shakes hardest; the target is
    // then capped at 10.
    this.currentCameraBumpTarget += deltaSpeedSqr * ShakeAmount * Mathf.Clamp(targetObjectCurrentVelocity.magnitude, 0.0f, 50.0f) / Time.fixedDeltaTime;
    if (this.currentCameraBumpTarget > 10.0f) {
      this.currentCameraBumpTarget = 10.0f;
    }
    this.previousTargetObjectVelocity = targetObjectCurrentVelocity;

    // Skips the tween and the extra rotation once both values have settled below 0.01, so a
    // resting camera gets no residual roll.
    if (this.currentCameraBumpAmount > 0.01f || this.currentCameraBumpTarget > 0.01f) {
      this.currentCameraBumpAmount = ExpTween.Next(this.currentCameraBumpAmount, this.currentCameraBumpTarget, Time.fixedDeltaTime, ShakeApplyHalflife);
      this.currentCameraBumpTarget -= ShakeRecoverySpeed * Time.fixedDeltaTime;
      if (this.currentCameraBumpTarget < 0.0f) {
        this.currentCameraBumpTarget = 0.0f;
      }
      // Applied to the interpolator after UpdateCameraPosition has assigned a fresh rotation, so
      // the shake never accumulates across steps.
      this.cameraInterpolator.Rotate(Vector3.right, this.currentCameraBumpAmount);
    }

    // Must run last in the step so the interpolator records the final position and rotation, shake
    // included.
    this.cameraInterpolator.OnFixedUpdate();
  }

  private void UpdateCameraPosition(float cameraDeltaTime) {

    // --------
    // SELECT CAMERA POSITION. SMOOTH OUT SKIDDING BEHAVIOUR.
    // --------
    var velocity = this.targetObjectRigidbody.velocity;
    var angleBasedOnObjectVelocity = Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;

    // Dynamically work out where to pan round the target, and how quickly, so that the camera swings out behind the car only when the car is skidding sideways
    float angleOfReference;
    {
      const float fixedOffset = 180.0f;
      angleOfReference = fixedOffset + this.targetObject.rotation.eulerAngles.y;
    }

    // Wraps the velocity heading minus the reference into -180..180, e.g. 350 becomes -10.
    var differenceFromReferenceAngle = Mathf.Repeat(angleBasedOnObjectVelocity - angleOfReference, 360.0f);
    if (differenceFromReferenceAngle > 180.0f) {
      differenceFromReferenceAngle -= 360.0f;
    }
    // Slip is 0 up to 10 degrees off the reference and 1 from 30 degrees, giving a swing time from
    // 0.04 to 0.2 seconds.
    var slip = Mathf.InverseLerp(10.0f, 30.0f, Mathf.Abs(differenceFromReferenceAngle));
    var lerpTime = Mathf.Lerp(0.04f, 0.2f, slip);

    var desiredAngleAgainstYAxis = angleOfReference;

    this.smoothedAngleAgainstYAxis = Mathf.LerpAngle(this.smoothedAngleAgainstYAxis, desiredAngleAgainstYAxis, ExpTween.Proportion(cameraDeltaTime, lerpTime));

    // --------
    // SELECT HEIGHT. AVOID INTERSECTION WITH TERRAIN.
    // --------
    var cameraVelocity = cameraDeltaTime > 0.0f ? (this.cameraInterpolator.position - this.previousCameraPosition) / cameraDeltaTime : Vector3.zero;
    // Looks half a second ahead so the camera starts rising before it reaches a slope.
    var predictedCameraPosition = this.cameraInterpolator.position + cameraVelocity * 0.5f;
    // Only pushes upward, never down, and at most 100 units.
    var currentVerticalOffsetToStayAboveTerrainTarget = Mathf.Clamp(this.terrain.SampleHeight(predictedCameraPosition) + this.minDistanceAboveTerrain - predictedCameraPosition.y, 0.0f, 100.0f);
    this.currentVerticalOffsetToStayAboveTerrain = ExpTween.Next(this.currentVerticalOffsetToStayAboveTerrain, currentVerticalOffsetToStayAboveTerrainTarget, cameraDeltaTime, 0.4f);

    // --------
    // SELECT ROTATION AGAINST X AXIS
    // --------
    // Part one: setup values needed for other parts
    var objSpeed = velocity.magnitude;
    // Speed 0 to 60 maps to 0.01..1; below 0.2 (speed 12) the velocity direction is too
    // unreliable, so the car's own pitch is used instead.
    var speedAngleLerpCoeff = Mathf.Clamp(objSpeed / 60.0f, 0.01f, 1.0f);

    // Part two: Make the camera look down a little when the player is above ground zero, so the car is coming away from the direction of the camera
    float angleFromCarsYZero;
    var normalizedObjectVelocity = velocity.normalized;
    if (speedAngleLerpCoeff < 0.2f) {
      var angles = this.targetObject.eulerAngles;
      angleFromCarsYZero = angles.x;
    } else {
      var dotProd = Vector3.Dot(normalizedObjectVelocity, Vector3.up);
      // Angle of the velocity above the horizontal: straight up gives 90, level gives 0.
      angleFromCarsYZero = 90.0f - Mathf.Acos(dotProd) * Mathf.Rad2Deg;
    }
    this.smoothedAngleAgainstXAxis = Mathf.LerpAngle(this.smoothedAngleAgainstXAxis, angleFromCarsYZero, ExpTween.Proportion(cameraDeltaTime, 0.2f));
    var totalRotationAgainstXAxis = this.smoothedAngleAgainstXAxis + this.AngleFromVertical;

    // --------
    // SELECT DISTANCE. MOVE BACK WHEN VELOCITY AND THEREFORE ACCELERATION INCREASES.
    // --------
    var targetDistance = Mathf.Lerp(this.minCameraDistance, this.maxCameraDistance, speedAngleLerpCoeff) * Mathf.Lerp(0.9f, 1.1f, this.currentTargetObjectAcceleration.magnitude / 30.0f);
    this.smoothedCameraDistance = ExpTween.Next(this.smoothedCameraDistance, targetDistance, cameraDeltaTime, 0.2f);

    // --------
    // APPLY ROTATIONS ABOUT OFFSET, AND PANNING ROUND TARGET
    // --------
    var directionFromTarget = new Vector3(0f, Mathf.Cos(totalRotationAgainstXAxis * Mathf.Deg2Rad), -Mathf.Sin(totalRotationAgainstXAxis * Mathf.Deg2Rad));
    directionFromTarget = Quaternion.AngleAxis(this.smoothedAngleAgainstYAxis, Vector3.up) * directionFromTarget;

    // Stored before the new position is written so the next call can derive camera velocity.
    this.previousCameraPosition = this.cameraInterpolator.position;
    var cameraPos = this.targetObject.position + directionFromTarget * this.smoothedCameraDistance + Vector3.up * this.currentVerticalOffsetToStayAboveTerrain;
    var cameraRot = Quaternion.LookRotation(-directionFromTarget) * Quaternion.AngleAxis(this.TiltDownAngle, Vector3.right);

    if (this.isTransitioningDuringRespawn) {
      // When respawning we want the camera to move crisply between points, so we interpolate gradually with a short fixed half-life
      this.cameraInterpolator.position = Vector3.Lerp(this.cameraInterpolator.position, cameraPos, ExpTween.Proportion(cameraDeltaTime, 0.15f));
      this.cameraInterpolator.rotation = Quaternion.Slerp(this.cameraInterpolator.rotation, cameraRot, ExpTween.Proportion(cameraDeltaTime, 0.15f));

      // The respawn tween ends once no respawn phase is active, then hands over to a 0.3 second
      // slow tween from where the camera is.
      if ((this.targetCar.CarRespawner == null || this.targetCar.CarRespawner.CurrentRespawnPhase == CarRespawner.RespawnPhase.None)) {
        this.slowTweeningStartPos = this.cameraInterpolator.position;
        this.slowTweeningStartRot = this.cameraInterpolator.rotation;
        this.slowTweeningTimeLeft = this.slowTweeningTotalTime = 0.3f;
        this.isTransitioningDuringRespawn = false;
      }
    } else if (this.slowTweeningTimeLeft <= 0.0f) {
      // Assign these transform values directly - they will be interpolated later
      this.cameraInterpolator.position = cameraPos;
      this.cameraInterpolator.rotation = cameraRot;
    } else {
      // For a number of seconds after switching mode or tutorial state, we want to tween the camera slowly to its new position and rotation
      this.slowTweeningTimeLeft -= cameraDeltaTime;
      // Goes from 0 to 1 as time runs out; may slightly exceed 1 on the last step, as it is not
      // clamped.
      var t = 1.0f - (this.slowTweeningTimeLeft / this.slowTweeningTotalTime);
      this.cameraInterpolator.position = Vector3.Lerp(this.slowTweeningStartPos, cameraPos, t);
      this.cameraInterpolator.rotation = Quaternion.Slerp(this.slowTweeningStartRot, cameraRot, t);
    }
  }

  private void RotateCameraToCompensateForDeviceTilt() {
    // Rotates about the camera ray through a point ahead of the car, so that point stays fixed on
    // screen while the horizon counter-tilts.
    var lookAheadVector = this.targetObject.position + this.cameraTransform.forward * this.TiltRotationAroundLookaheadDistance;
    var lookAheadPoint = this.thisCamera.WorldToViewportPoint(lookAheadVector);
    var lookAheadRay = this.thisCamera.ViewportPointToRay(lookAheadPoint);
    float rotationAngle = -this.tiltInput.CurrentAngle;
    if (this.slowTweeningTimeLeft > 0.0f) {
      // World has just loaded or mode has just changed -  gradually fade in the rotation effect from 0
      var t = 1.0f - (this.slowTweeningTimeLeft / this.slowTweeningTotalTime);
      // Fades the tilt in together with the slow tween, so switching modes doesn't jerk the view.
      rotationAngle *= t;
    }
    this.cameraTransform.RotateAround(lookAheadRay.origin, lookAheadRay.direction, rotationAngle);
  }

}
