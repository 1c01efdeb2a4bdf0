/*
 * Fakes suspension on the car's body-meshes container. Each fixed step turns the rigidbody's
 * velocity change into local acceleration and shifts load between four springs ordered FL, FR, BL,
 * BR. It then integrates them and turns compression differences into pitch and roll. Start derives
 * per-wheel mass, wheel spacing and equilibrium compression. When the car stops being near
 * visually, the springs relax for one second; then the container is reset and simulation pauses
 * until the car is near again.
 */
using UnityEngine;

[RequireComponent(typeof(CarScript))]
public class CarFakeSuspension : MonoBehaviour {
  // Config
  public float SpringLength = 0.4f;
  public float SpringForceCoefficient = 40000.0f;
  public float SpringForceDamping = 2500.0f;
  public float LateralMovementMultiplier = 0.5f;

  // Constants
  private const int NumWheels = 4;
  private const float CentreOfMassHeight = 0.5f;  // Crudely just centred above the car's midpoint
  private static readonly Quaternion DefaultRotation = Quaternion.AngleAxis(0.0f, Vector3.forward);
  private const float FadeOutDurationWhenNoLongerNearVisually = 1.0f;

  // Data  
  private CarScript carScript;
  private Transform carTransform;
  private Rigidbody carRigidbody;

  private Vector3 origBodyMeshesContainerLocalPos;
  private Transform bodyMeshesContainerTransform;

  // Derived params used to calculate all the stuff
  private float massPerWheel;
  private Vector4 weightAtRest_FL_FR_BL_BR;
  private Vector3 wheelbase;
  private Vector3 weightShiftCoefficients;
  private Vector4 equilibriumCompressions;

  // Runtime properties;  discontinuitySmoothingAmount is relative to fixed deltaTime
  private Vector3 prevRigidbodyVelocity;
  private Vector3 rigidbodySmoothedLocalAcceleration;
  private Vector4 currentSpringCompressions;
  private Vector4 currentSpringTipVelocities;
  private float discontinuitySmoothingAmount;
  private bool wasNearVisuallyOnLastUpdate;
  private float fadeOutEffectUntilTime = 0.0f;

  private void Start() {
    this.carScript = GetComponent<CarScript>();
    this.carTransform = this.carScript.carTransform;
    this.carRigidbody = this.carScript.carRigidbody;
    this.bodyMeshesContainerTransform = this.carScript.CarTypeConfig.BodyMeshesContainer;

    // Mass 1200 with gravity -9.81 gives 300 per wheel and a static load of 2943 on each spring.
    this.massPerWheel = this.carRigidbody.mass / NumWheels;
    this.weightAtRest_FL_FR_BL_BR = -Physics.gravity.y * this.massPerWheel * Vector4.one;

    // x is the left-right spacing of the front wheels and z the front-back spacing of the left
    // wheels, in car space.
    this.wheelbase = new Vector3(
      Mathf.Abs(this.carTransform.InverseTransformPoint(this.carScript.wheelFRScript.transform.position).x - this.carTransform.InverseTransformPoint(this.carScript.wheelFLScript.transform.position).x),
      0.0f,
      Mathf.Abs(this.carTransform.InverseTransformPoint(this.carScript.wheelFLScript.transform.position).z - this.carTransform.InverseTransformPoint(this.carScript.wheelBLScript.transform.position).z));

    // Compression where k·c carries a quarter of the weight, capped at SpringLength; 1200 kg with
    // k 40000 gives about 0.074.
    float equilibriumCompression = Mathf.Min(this.SpringLength, -Physics.gravity.y * this.carRigidbody.mass / (NumWheels * this.SpringForceCoefficient));
    this.equilibriumCompressions = Vector4.one * equilibriumCompression;
    this.currentSpringCompressions = this.equilibriumCompressions;

    this.origBodyMeshesContainerLocalPos = this.bodyMeshesContainerTransform.localPosition;
    this.weightShiftCoefficients = 0.25f * this.carRigidbody.mass * new Vector3(1.0f / this.wheelbase.x * LateralMovementMultiplier, 0.0f, 1.0f / this.wheelbase.z);
  }

  /// <summary>
  /// Mathf.Lerp clamps stiffness to 0..1; equilibrium compressions and other values from Start are
  /// not recomputed.
  /// </summary>
  public void SetStiffness(float stiffness) {  // 0 to 1
    this.SpringLength = Mathf.Lerp(0.55f, 0.15f, stiffness);
    this.SpringForceCoefficient = Mathf.Lerp(25000.0f, 65000.0f, stiffness);
    this.SpringForceDamping = Mathf.Lerp(2000.0f, 3500.0f, stiffness);
  }

  private void FixedUpdate() {
    // On leaving, the first tick starts a one-second fade and keeps simulating. After the fade
    // ends the container is restored, and while fadeOutEffectUntilTime is zero nothing runs.
    if (!this.carScript.IsNearVisually) {
      if (this.wasNearVisuallyOnLastUpdate) {
        this.wasNearVisuallyOnLastUpdate = false;
        this.fadeOutEffectUntilTime = Time.time + FadeOutDurationWhenNoLongerNearVisually;
      } else if (this.fadeOutEffectUntilTime == 0.0f) {
        return;
      } else if (Time.time > this.fadeOutEffectUntilTime) {
        this.fadeOutEffectUntilTime = 0.0f;
        this.bodyMeshesContainerTransform.localPosition = this.origBodyMeshesContainerLocalPos;
        this.bodyMeshesContainerTransform.localRotation = DefaultRotation;
        return;
      }
    } else if (!this.wasNearVisuallyOnLastUpdate) {
      this.wasNearVisuallyOnLastUpdate = true;
      this.fadeOutEffectUntilTime = 0.0f;
      this.HandleSimulationDiscontinuity();
    }

    // Work out the local-space acceleration of the rigidbody
    var rigidbodyCurrentVelocity = this.carRigidbody.velocity;
    // Negated, so it points the way inertia pushes the body; prevRigidbodyVelocity is stale after
    // a pause.
    var localAcceleration = -transform.InverseTransformVector((rigidbodyCurrentVelocity - prevRigidbodyVelocity) / Time.fixedDeltaTime);
    this.prevRigidbodyVelocity = rigidbodyCurrentVelocity;

    // Apply smoothing to acceleration value if necessary
    if (this.discontinuitySmoothingAmount <= 0.0f) {
      this.rigidbodySmoothedLocalAcceleration = localAcceleration;
    } else {
      this.rigidbodySmoothedLocalAcceleration = ExpTween.Next(this.rigidbodySmoothedLocalAcceleration, localAcceleration, Time.fixedDeltaTime, this.discontinuitySmoothingAmount);
      this.discontinuitySmoothingAmount -= Time.fixedDeltaTime;
    }

    if (!this.carScript.IsAnyWheelOnGround() || this.fadeOutEffectUntilTime > 0.0f) {
      // In this first mode, when no wheels are on the ground, simply allow the compressions to go toward their equilibrium value over a (short?) timespan
      this.currentSpringTipVelocities = Vector4.zero;
      this.currentSpringCompressions = ExpTween.Next(this.currentSpringCompressions, this.equilibriumCompressions, Time.fixedDeltaTime, 1.0f);
    } else {
      // Calculate spring compressions
      var freeBodyDiagramForces = Vector3.Scale(this.weightShiftCoefficients, this.rigidbodySmoothedLocalAcceleration);
      var gravityForcesPerWheel_FL_FR_BL_BR = this.weightAtRest_FL_FR_BL_BR + new Vector4(-freeBodyDiagramForces.z + freeBodyDiagramForces.x, -freeBodyDiagramForces.z - freeBodyDiagramForces.x, freeBodyDiagramForces.z + freeBodyDiagramForces.x, freeBodyDiagramForces.z - freeBodyDiagramForces.x);

      // Velocity is updated first and then moves compression, so positive tip velocity lengthens
      // the spring; at equilibrium with no velocity the net force is zero.
      var forcesFromSpringsPerWheel = this.currentSpringCompressions * this.SpringForceCoefficient - this.currentSpringTipVelocities * this.SpringForceDamping;

      var netForcesPerWheel = forcesFromSpringsPerWheel - gravityForcesPerWheel_FL_FR_BL_BR;

      var accelerationsPerWheel = netForcesPerWheel / this.massPerWheel;
      this.currentSpringTipVelocities += accelerationsPerWheel * Time.fixedDeltaTime;
      this.currentSpringCompressions -= this.currentSpringTipVelocities * Time.fixedDeltaTime;

      // Clamp between 0 and suspension max length (vars are named spring but strictly speaking it's a suspension not a spring)
      if (Mathf.Abs(this.currentSpringCompressions.x) > this.SpringLength) {
        this.currentSpringCompressions.x = this.SpringLength * Mathf.Sign(this.currentSpringCompressions.x);
        this.currentSpringTipVelocities.x = 0.0f;
      }

      if (Mathf.Abs(this.currentSpringCompressions.y) > this.SpringLength) {
        this.currentSpringCompressions.y = this.SpringLength * Mathf.Sign(this.currentSpringCompressions.y);
        this.currentSpringTipVelocities.y = 0.0f;
      }

      if (Mathf.Abs(this.currentSpringCompressions.z) > this.SpringLength) {
        this.currentSpringCompressions.z = this.SpringLength * Mathf.Sign(this.currentSpringCompressions.z);
        this.currentSpringTipVelocities.z = 0.0f;
      }

      if (Mathf.Abs(this.currentSpringCompressions.w) > this.SpringLength) {
        this.currentSpringCompressions.w = this.SpringLength * Mathf.Sign(this.currentSpringCompressions.w);
        this.currentSpringTipVelocities.w = 0.0f;
      }
    }

    // Turn per-wheel spring data into an overall preferred rotation angle
    var weightShiftVector = new Vector3((this.currentSpringCompressions.x + this.currentSpringCompressions.z - this.currentSpringCompressions.y - this.currentSpringCompressions.w) / 2.0f, 0f, (this.currentSpringCompressions.z + this.currentSpringCompressions.w - this.currentSpringCompressions.x - this.currentSpringCompressions.y) / 2.0f);
    this.bodyMeshesContainerTransform.localRotation = Quaternion.Euler((Mathf.Atan2(weightShiftVector.z, this.wheelbase.z) * Mathf.Rad2Deg), 0.0f, -1.0f * Mathf.Atan2(weightShiftVector.x, this.wheelbase.x) * Mathf.Rad2Deg);
  }

  /// <summary>
  /// Starts the two-second acceleration smoothing and stops spring motion so a state jump does not
  /// kick the body.
  /// </summary>
  public void HandleSimulationDiscontinuity() {
    this.discontinuitySmoothingAmount = 2.0f;
    this.currentSpringTipVelocities = Vector4.zero;
  }
}
