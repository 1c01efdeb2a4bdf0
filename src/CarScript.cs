/*
 * Runs one car's physics and cosmetics on every fixed step. It reads throttle and heading from its
 * controller and turns them into steer angles and drive forces on four WheelScript components. It
 * also adds downforce, drag and airborne levelling torque to the rigidbody. Thrust and engine RPM
 * come from tables that ReapplyParams builds, indexed by gear and whole metres per second; the
 * same tables drive automatic gear changes, the clutch and engine sound. CarController and
 * LapProgressWatcher must be assigned before Start, which builds the wheels, audio, suspension and
 * deformer and then looks up the objects it created. Collision callbacks handle impact sounds,
 * denting, terrain-contact timing and NPC reactions.
 */
using System.Collections.Generic;
using UnityEngine;

public class CarScript : MonoBehaviour {
    public const string CarTag = "Car";
    public const float MetersPerSecToMilesPerHour = 2.2369363f;

    /// <summary>
    /// Seconds without lap progress after which ToggleDirectionArrow shows the arrow.
    /// </summary>
    private const float ShowDirectionArrowWhenNoProgressForDuration = 1.2f;
    private const float ShowDirectionArrowWhenDistanceToRoadExceeds = 50f;
    /// <summary>
    /// Squared so it can be compared directly with
    /// LapProgressWatcher.DistanceSqrToLastAllowedWaypoint: 50 × 50 = 2500.
    /// </summary>
    private const float ShowDirectionArrowWhenDistanceSqrToRoadExceeds = ShowDirectionArrowWhenDistanceToRoadExceeds * ShowDirectionArrowWhenDistanceToRoadExceeds;
    private const float PlayerImpactForceMagnitudeThreshold = 0.2f;
    private const float NpcImpactForceMagnitudeThreshold = 0.45f;
    private const float GearChangeDuration = 0.25f;
    private const float GearChangeMinInterval = 0.8f;
    /// <summary>
    /// Degrees of nose tilt below which ApplyCorrectiveTorquesWhileFlying adds levelling torque.
    /// </summary>
    private const float flyingTargetAngleAboveHorizontal = 1f;
    private const float PrecomputeThrustForSpeedsUpToMph = 250; // About 402kmph. That's a pretty average top speed.
    /// <summary>
    /// Width of both lookup tables: (int)(250 / 2.2369363) = (int)111.76 = 111, so speeds 0 to 110
    /// m/s have entries and anything faster reads the last column.
    /// </summary>
    private const int PrecomputeThrustForSpeedsUpToMetersPerSec = (int)(PrecomputeThrustForSpeedsUpToMph / MetersPerSecToMilesPerHour);

    public GameObject CarFeaturesPrefab;
    [HideInInspector] public ParticleSystem GravelEmitterPrefabOrNull;

    [HideInInspector] public CarRespawner CarRespawner;
    [HideInInspector] public ControllerBase CarController;
    [HideInInspector] public bool PreventSteering; // Disable it so that the player's car is immobilized until the others are ready
    [HideInInspector] public WheelScript wheelFLScript, wheelFRScript, wheelBLScript, wheelBRScript;

    // These help support interchangeable car types
    [HideInInspector] public Transform carTransform;
    [HideInInspector] public Rigidbody carRigidbody;
    [HideInInspector] public string DriverGuid;
    [HideInInspector] public int? StartGridPos;
    [HideInInspector] public bool IsPlayerCar;
    [HideInInspector] public CarTypeConfig CarTypeConfig;    // Perf data 
    [HideInInspector] public CarCode CarCode;
    [HideInInspector] public Meshinator Meshinator;

    private GameObject terrainGameObject;
    private GridPreparer gridPreparer;
    private CollisionSounds collisionSounds;
    private AudioSource gravelScrapeAudioSource, tyreSquealAudioSource, tyresDrivingSlowAudioSource, tyresDrivingFastAudioSource;

    private EngineMixer engineMixer;
    /// <summary>
    /// Added per gear to the RPM proportion in PrecomputeWheelThrustAtSpeed, which shifts each
    /// gear's torque curve. The array is indexed by gear, so CarTypeConfig.GearRatios may have at
    /// most five entries.
    /// </summary>
    private static readonly float[] GearProportionOffsets = new float[] { +0.2f, +0.1f, 0, -0.1f, -0.15f };
    /// <summary>
    /// Wheel RPM per 1 m/s of ground speed, which is 60 divided by the wheel circumference. For a
    /// 0.35 m radius this is 60 / 2.199 ≈ 27.3.
    /// </summary>
    private float wheelRpmPerUnitWheelForwardSpeed;
    /// <summary>
    /// Both tables are filled by ReapplyParams as [gear, truncated m/s]. Thrust is the forward
    /// force of one wheel; RPM is clamped to the config's range and used only for engine audio.
    /// </summary>
    private float[,] wheelThrustByGearAndSpeed, engineRpmByGearAndSpeed;
    private CarFakeSuspension fakeSuspension;
    private bool isAllWheelDrive;

    // Control
    private float currentClutchEngagement = 1f;
    private NpcPlusReplayController npcPlusReplayController;

    private int ghostCarLayer;

    // Cosmetic helpers
    private List<SkidMeshMaker> skidMeshMakers = new List<SkidMeshMaker>();

    private MeshTransparencyManager _transparencyManager;

    /// <summary>
    /// When false, FixedUpdate still sets steering and drive force but adds no downforce or air
    /// resistance.
    /// </summary>
    [HideInInspector] public bool AllowAddingForces = true;
    [HideInInspector] public bool IsOnScreen;
    [HideInInspector] public CarDirectionArrow DirectionArrow;
    [HideInInspector] public LapProgressWatcher LapProgressWatcher;
    [HideInInspector] public float CurrentSteerAngle; // +/- 30 degrees at the front wheels, opposite directions at the back (like a tank)
    [HideInInspector] public float MaxSpeedMetersPerSec;
    [HideInInspector] public float DriveForceMultiplier = 1f;
    /// <summary>
    /// Sum of the four wheels' SkidProportion values, rewritten every fixed step and used to set
    /// the skid audio volumes.
    /// </summary>
    [HideInInspector] public float NumWheelsSkiddingAsProportions;

    private ReplayRecorder replayRecorderInstance;

    /// <summary>
    /// Absolute forward speed along the steered wheel direction, truncated to whole m/s and capped
    /// at 110. It is the speed index into both tables.
    /// </summary>
    private int wheelForwardSpeedAbsRounded; // For optimisation
    private bool isNearVisually;
    private bool isNearAudibly;
    private int currentGearZeroBased;
    private bool isChangingGear;
    private float gearChangeStartTime;
    private float gearChangeEndTime;
    private float nextGearChangeAllowedAfterTime;
    private float previousFrameDriveDirection;
    private float mostRecentDriveDirectionChangeTime;
    /// <summary>
    /// Zero means the chassis is not touching the terrain; otherwise it holds the
    /// TimeExcludingReplays value when contact began.
    /// </summary>
    private float currentChassisGroundCollisionStartTime;
    /// <summary>
    /// Zero means at least one wheel is grounded; otherwise it holds the time when all four left
    /// the ground.
    /// </summary>
    private float hasHadAllWheelsOffGroundSinceTime;

    public float MostRecentDriveDirectionChangeTime {
        get { return mostRecentDriveDirectionChangeTime; }
    }

    /// <summary>
    /// Reads 0 while the chassis is off the terrain object; otherwise it gives the seconds since
    /// OnCollisionEnter first hit it.
    /// </summary>
    public float ChassisGroundContactDuration {
        get { return currentChassisGroundCollisionStartTime == 0 ? 0 : ReplayRecorder.TimeExcludingReplays - currentChassisGroundCollisionStartTime; }
    }

    /// <summary>
    /// Reads 0 while any wheel is grounded, because FixedUpdate clears the start time then.
    /// </summary>
    public float AllWheelsOffGroundDuration {
        get { return hasHadAllWheelsOffGroundSinceTime == 0 ? 0 : ReplayRecorder.TimeExcludingReplays - hasHadAllWheelsOffGroundSinceTime; }
    }

    public bool IsNearVisually {
        get { return isNearVisually; }
        set {
            if (value != isNearVisually) {
                isNearVisually = value;
            }
        }
    }

    /// <summary>
    /// Only a real change re-enables or disables the cosmetic audio sources.
    /// </summary>
    public bool IsNearAudibly {
        get { return isNearAudibly; }
        set {
            if (value != isNearAudibly) {
                isNearAudibly = value;
                EnableOrDisableCosmeticAudio();
            }
        }
    }

    /// <summary>
    /// Built on first access from the MeshRenderers present under the car at that moment, then
    /// cached.
    /// </summary>
    public MeshTransparencyManager TransparencyManager {
        get {
            if (_transparencyManager == null) {
                var meshRenderers = GetComponentsInChildren<MeshRenderer>();
                _transparencyManager = new MeshTransparencyManager(meshRenderers);
            }
            return _transparencyManager;
        }
    }

    /// <summary>
    /// Rebuilds the thrust and RPM tables and MaxSpeedMetersPerSec from CarTypeConfig. It needs
    /// carRigidbody and CarTypeConfig already set, and the context menu can rerun it after the
    /// config is edited.
    /// </summary>
    [ContextMenu("ReapplyParams")]
    public void ReapplyParams() {
        isAllWheelDrive = CarTypeConfig.DriveType == DriveType.AllWheelDrive;
        carRigidbody.centerOfMass = CarTypeConfig.CentreOfMass;

        wheelRpmPerUnitWheelForwardSpeed = 60 / (2 * Mathf.PI * CarTypeConfig.WheelRadius);
        float[] gearRatios = CarTypeConfig.GearRatios;
        wheelThrustByGearAndSpeed = new float[gearRatios.Length, PrecomputeThrustForSpeedsUpToMetersPerSec];
        engineRpmByGearAndSpeed = new float[gearRatios.Length, PrecomputeThrustForSpeedsUpToMetersPerSec];
        for (int gearZeroBased = 0; gearZeroBased < gearRatios.Length; gearZeroBased++) {
            for (int wheelForwardSpeed = 0; wheelForwardSpeed < PrecomputeThrustForSpeedsUpToMetersPerSec; wheelForwardSpeed++) {
                float engineRpm;
                wheelThrustByGearAndSpeed[gearZeroBased, wheelForwardSpeed] = PrecomputeWheelThrustAtSpeed(gearZeroBased, wheelForwardSpeed, out engineRpm);
                engineRpmByGearAndSpeed[gearZeroBased, wheelForwardSpeed] = engineRpm;
            }
        }

        // Estimates top speed by walking up the speeds in top gear until air drag of AirResistance
        // × v² first exceeds the combined thrust of the drive wheels. If drag never wins, the
        // result is 110.
        int maxGearZeroBased = gearRatios.Length - 1;
        float airResistance = CarTypeConfig.AirResistance;
        int numDriveWheels = CarTypeConfig.DriveType == DriveType.FrontWheelDrive ? 2 : 4;
        MaxSpeedMetersPerSec = 0;
        for (int wheelForwardSpeed = 0; wheelForwardSpeed < PrecomputeThrustForSpeedsUpToMetersPerSec; wheelForwardSpeed++) {
            float wheelForwardForceInGear = wheelThrustByGearAndSpeed[maxGearZeroBased, wheelForwardSpeed];
            float totalAcceleration = numDriveWheels * wheelForwardForceInGear; // Assume that masses of 1; this gives us a much higher valid MaxSpeedMetersPerSec than is realistic, but the errors will be consistent and are probably too small to matter
            float deceleration = airResistance * wheelForwardSpeed * wheelForwardSpeed;
            bool deaccelerating = deceleration > totalAcceleration;
            if (deaccelerating) {
                // Speed 0 always passes because drag is zero there. A low-speed crossing reached
                // before any positive speed has passed is skipped instead of ending the search at
                // 0.
                if (MaxSpeedMetersPerSec > 0) {
                    break;
                }
            } else {
                MaxSpeedMetersPerSec = wheelForwardSpeed;
            }
        }
    }

    /// <summary>
    /// Order matters here. CarTypeConfig is read by BuildComponentTree, whose instantiated audio
    /// children are then found by name. ReapplyParams needs carRigidbody. Reading
    /// TransparencyManager forces the renderer scan once the children exist.
    /// </summary>
    private void Start() {
        ghostCarLayer = LayerMask.NameToLayer(GhostCarScript.GhostCarLayerName);
        CarTypeConfig = GetComponent<CarTypeConfig>();
        BuildComponentTree();

        // Wire up references
        carTransform = GetComponent<Transform>();
        carRigidbody = GetComponent<Rigidbody>();
        collisionSounds = GetComponentInChildren<CollisionSounds>();
        gravelScrapeAudioSource = carTransform.FindSelfOrChild("GravelScrape").GetComponent<AudioSource>();
        tyreSquealAudioSource = carTransform.FindSelfOrChild("TyreSqueal").GetComponent<AudioSource>();
        tyresDrivingSlowAudioSource = carTransform.FindSelfOrChild("TyresDrivingSlow").GetComponent<AudioSource>();
        tyresDrivingFastAudioSource = carTransform.FindSelfOrChild("TyresDrivingFast").GetComponent<AudioSource>();
        engineMixer = GetComponentInChildren<EngineMixer>();
        gridPreparer = FindObjectOfType<GridPreparer>();
        replayRecorderInstance = FindObjectOfType<ReplayRecorder>();
        // Requires a SceneSetup in the scene; its terrain is the object that OnCollisionEnter
        // treats as ground contact.
        terrainGameObject = FindObjectOfType<SceneSetup>().Terrain.gameObject;

        // Apply settings
        _transparencyManager = TransparencyManager;
        ReapplyParams();
        EnableOrDisableCosmeticAudio();
        // npcPlusReplayController stays null for any other controller type, so only that type
        // reacts to car collisions.
        if (CarController != null) {
            CarController.Init(this);
            npcPlusReplayController = CarController as NpcPlusReplayController;
        }
        if (LapProgressWatcher != null) {
            LapProgressWatcher.Init();
        }
    }

    /// <summary>
    /// Models engine torque as EngineTorqueScale × (p − p^EngineTorqueExponent), where p is engine
    /// RPM over MaxRPM plus the gear's offset. For an exponent above 1 this peaks below p = 1 and
    /// reaches zero at p = 1, and the result is clamped at 0. Default config, first gear, 10 m/s:
    /// wheel RPM ≈ 272.8, engine RPM ≈ 272.8 × 3 × 3 ≈ 2455, p ≈ 0.327 + 0.2 = 0.527, torque ≈ 5000
    /// × (0.527 − 0.202) ≈ 1627, force ≈ 1627 × 3 / 0.35 ≈ 13,900.
    /// </summary>
    private float PrecomputeWheelThrustAtSpeed(int gearZeroBased, float wheelForwardSpeed, out float engineRpm) {
        var ctc = CarTypeConfig;
        float wheelRpm = wheelForwardSpeed * wheelRpmPerUnitWheelForwardSpeed;
        float gearRatio = ctc.GearRatios[gearZeroBased];
        // Below MinRPM the engine is treated as idling at MinRPM, so thrust at standstill is not
        // zero.
        float totalEngineRpm = Mathf.Max(ctc.MinRPM, wheelRpm * ctc.FinalGearRatio * gearRatio);
        // Only the reported RPM is clamped. p uses the unclamped value, so thrust keeps falling
        // past MaxRPM while the engine sound stays at MaxRPM.
        engineRpm = Mathf.Clamp(totalEngineRpm, CarTypeConfig.MinRPM, CarTypeConfig.MaxRPM);
        float rpmProportionInGear = Mathf.Max(0, totalEngineRpm / ctc.MaxRPM + GearProportionOffsets[gearZeroBased]);
        float engineTorque = ctc.EngineTorqueScale * (rpmProportionInGear - Mathf.Pow(rpmProportionInGear, ctc.EngineTorqueExponent));
        float wheelTorque = engineTorque * gearRatio;
        float wheelForwardForce = wheelTorque / ctc.WheelRadius;
        return Mathf.Max(0, wheelForwardForce);
    }

    /// <summary>
    /// The speed index is computed first because the gear change, the drive force and the engine
    /// sound later in this step all read it.
    /// </summary>
    private void FixedUpdate() {
        float steerAngleRadians = CurrentSteerAngle * Mathf.Deg2Rad;
        // The (-) sign is because some wheels are the mirror image of others. This tripped me up for ~ 15 mins.
        Vector3 carWheelForwardDirectionWorldSpace = carTransform.TransformDirection(new Vector3(Mathf.Sin(steerAngleRadians), 0, Mathf.Cos(steerAngleRadians)));
        // Speed is measured along the negated steered direction, so the table index follows the
        // front wheels' heading rather than the body's.
        float wheelForwardSpeed = Vector3.Dot(carRigidbody.velocity, -carWheelForwardDirectionWorldSpace);
        // Truncation comes before the sign flip: −7.9 m/s becomes −7, then 7.
        wheelForwardSpeedAbsRounded = (int)wheelForwardSpeed;
        if (wheelForwardSpeedAbsRounded < 0) {
            wheelForwardSpeedAbsRounded *= -1;
        }
        if (wheelForwardSpeedAbsRounded >= PrecomputeThrustForSpeedsUpToMetersPerSec) {
            wheelForwardSpeedAbsRounded = PrecomputeThrustForSpeedsUpToMetersPerSec - 1;
        }

        float currentSpeed = carRigidbody.velocity.magnitude;
        bool isAnyDriveWheelOnGround = IsAnyWheelOnGround();
        // Any of the four wheels counts here. The gear-change call below passes only the front
        // pair.
        if (isAnyDriveWheelOnGround) {
            if (hasHadAllWheelsOffGroundSinceTime > 0) {
                hasHadAllWheelsOffGroundSinceTime = 0;
            }
        } else {
            // While airborne, the start time is recorded only once. For the first 0.25 s
            // (GearChangeDuration reused), spin is eased toward zero with a 0.1 s half-life, but
            // only while its squared magnitude exceeds 0.1.
            ApplyCorrectiveTorquesWhileFlying();
            if (hasHadAllWheelsOffGroundSinceTime == 0) {
                hasHadAllWheelsOffGroundSinceTime = ReplayRecorder.TimeExcludingReplays;
            }
            float allWheelsOffGroundDuration = ReplayRecorder.TimeExcludingReplays - hasHadAllWheelsOffGroundSinceTime;
            if (allWheelsOffGroundDuration < GearChangeDuration) {
                // Damp spinning in place while turning just after becoming airborne
                // Allow a small amount to be preserved, to support sensational aerial cart-wheels
                if (carRigidbody.angularVelocity.sqrMagnitude > 0.1f) {
                    carRigidbody.angularVelocity = ExpTween.Next(carRigidbody.angularVelocity, Vector3.zero, Time.fixedDeltaTime, 0.1f);
                }
            }
        }

        // If neither front wheel is grounded, the clutch target drops to 0.6.
        PerformGearChangeIfApplicable(wheelFLScript.IsGrounded || wheelFRScript.IsGrounded);

        // When steering is prevented or there is no controller, the wheels keep CurrentSteerAngle
        // and whatever DriveForce they already had.
        if (!PreventSteering && CarController != null) {
            float desiredDriveDirection = CarController.GetDriveDirection();
            // Any change in throttle value, not only a change of sign, restarts the timestamp.
            if (desiredDriveDirection != previousFrameDriveDirection) {
                previousFrameDriveDirection = desiredDriveDirection;
                mostRecentDriveDirectionChangeTime = ReplayRecorder.TimeExcludingReplays;
            }
            bool isReversing = desiredDriveDirection < 0;

            // Change heading
            float desiredWorldAngle = CarController.GetDesiredWorldAngle(); // 0 to 360, the desired angle that we want our car to point
            // Reversing points the tail at the desired angle, and the steer sign is flipped below
            // to match.
            if (isReversing) {
                desiredWorldAngle += 180;
            }
            float currentWorldAngle = carTransform.localEulerAngles.y; // 0 to 360
            Vector3 localAngularVelocity = carTransform.InverseTransformVector(carRigidbody.angularVelocity);
            float angularSpeed = localAngularVelocity.y;
            // Leads the measured heading by |ω|/5 × ω in degrees, so faster yaw counter-steers
            // earlier. At 1 rad/s this adds 0.2 × 57.3 ≈ 11.5 degrees; at 2 rad/s it adds 45.8.
            float steerCorrectionFactor = Mathf.Abs(angularSpeed / 5); // Adjusts turn speed and prevents oversteer
            currentWorldAngle += steerCorrectionFactor * angularSpeed * Mathf.Rad2Deg;
            // Example: desired 200 and predicted 10 give Repeat(190, 360) − 180 = 10. The offset
            // is zero when the two angles are 180 apart.
            float headingOffsetFromDesired = Mathf.Repeat(desiredWorldAngle - currentWorldAngle, 360) - 180; // -180 to 180
            float steerAngle = Mathf.Clamp(headingOffsetFromDesired, -CarTypeConfig.MaxSteerAngle, CarTypeConfig.MaxSteerAngle);
            // A 2-degree dead zone keeps the wheels from twitching around straight ahead.
            if (Mathf.Abs(steerAngle) < 2) {
                steerAngle = 0;
            }
            CurrentSteerAngle = wheelFLScript.SteerAngle = wheelFRScript.SteerAngle = isReversing ? -steerAngle : steerAngle;

            // Set drive force on the wheels, which reads the value when calculating how to apply forces to chassis
            float wheelForwardForce = wheelThrustByGearAndSpeed[currentGearZeroBased, wheelForwardSpeedAbsRounded];
            // Thrust comes from the table at the current gear and truncated speed. Throttle,
            // clutch and multiplier then scale it linearly, so a half-engaged clutch gives half
            // the force. The wheels read DriveForce when applying their own forces.
            float driveForce = desiredDriveDirection * wheelForwardForce * currentClutchEngagement * DriveForceMultiplier;
            if (isAllWheelDrive) {
                // Divide force by two so that the total drive is the same regardless of whether 2WD or 4WD
                wheelFLScript.DriveForce = wheelBLScript.DriveForce = wheelBRScript.DriveForce = wheelFRScript.DriveForce = driveForce / 2;
            } else {
                // Any drive type other than all-wheel drive pushes only the front pair.
                wheelFLScript.DriveForce = wheelFRScript.DriveForce = driveForce;
            }

            // Apply downforce
            if (AllowAddingForces) {
                // Both forces grow with speed. At 20 m/s, downforce is 20 × 85 = 1700, and drag
                // with AirResistance 0.5 is 0.5 × 20 × 20 = 200, opposite the velocity.
                Vector3 downForce = Vector3.down * currentSpeed * CarTypeConfig.DownForcePerUnitSpeed; // How stuck to the ground it is
                Vector3 airResistance = -CarTypeConfig.AirResistance * carRigidbody.velocity * currentSpeed;
                carRigidbody.AddForce(downForce + airResistance);
            }
        } else {
            wheelFLScript.SteerAngle = wheelFRScript.SteerAngle = CurrentSteerAngle;
            // Don't assume DriveForce is zero here because it might have been set by our NPC driver logic, which previously occupied a alot more of this class
        }

        // Speed is normalised by MaxSpeedMetersPerSec for audio; above that speed the proportion
        // stays at 1.
        float proportionOverallSpeed = Mathf.Clamp01(currentSpeed / MaxSpeedMetersPerSec);
        UpdateEngineSound(proportionOverallSpeed);

        // Noises for skidding
        NumWheelsSkiddingAsProportions = wheelFLScript.SkidProportion + wheelFRScript.SkidProportion + wheelBLScript.SkidProportion + wheelBRScript.SkidProportion;
        if (isNearAudibly) {
            // Gravel volume rises steeply: two fully skidding wheels give a target of 1. The
            // squeal target stays negative below 1.95 skid units; 3 units give 0.35.
            float gravelScrapeVolume = Mathf.Pow(NumWheelsSkiddingAsProportions / 2, 1.5f);
            TweenLoopVolume(gravelScrapeAudioSource, gravelScrapeVolume, 0.05f);
            float tyreSqualeVolume = NumWheelsSkiddingAsProportions / 3 - 0.65f;
            TweenLoopVolume(tyreSquealAudioSource, tyreSqualeVolume, 0.05f);

            if (IsPlayerCar) {
                // The two tyre loops crossfade by speed. At full speed the slow loop gets 0.07 and
                // the fast loop 0.93 × 0.75 of the loop volume. Both are silent when no wheel is
                // on the ground.
                tyresDrivingSlowAudioSource.pitch = Mathf.Lerp(0.9f, 1.2f, Mathf.Pow(proportionOverallSpeed, 0.5f));
                tyresDrivingFastAudioSource.pitch = Mathf.Lerp(0.9f, 1.2f, proportionOverallSpeed * proportionOverallSpeed);
                float tyreLoopVolume = isAnyDriveWheelOnGround ? proportionOverallSpeed * 0.9f * GameManager.GlobalCarAudioVolumeAdjustment : 0;
                float slowLoopProportion = 1 - proportionOverallSpeed * 0.93f;
                tyresDrivingSlowAudioSource.volume = (slowLoopProportion) * tyreLoopVolume;
                tyresDrivingFastAudioSource.volume = (1 - slowLoopProportion) * tyreLoopVolume * 0.75f;
            }
        }

        if (DirectionArrow != null) {
            ToggleDirectionArrow();
        }
    }

    public bool IsAnyWheelOnGround() {
        return wheelFLScript.IsGrounded || wheelFRScript.IsGrounded || wheelBLScript.IsGrounded || wheelBRScript.IsGrounded;
    }

    public bool AreAllWheelsOnGround() {
        return wheelFLScript.IsGrounded && wheelFRScript.IsGrounded && wheelBLScript.IsGrounded && wheelBRScript.IsGrounded;
    }

    /// <summary>
    /// Maps the x Euler angle into −180..180, so 350 reads as −10. Below 1 degree it adds a torque
    /// about the local x axis of LevelFlyingTorquePerUnitSpeed × |forward speed|, e.g. 10 × 20 =
    /// 200 at 20 m/s.
    /// </summary>
    private void ApplyCorrectiveTorquesWhileFlying() {
        // Apply corrective torques to stabilise flight if it's within a margin of the right direction
        float xTiltFromHorizontal = Mathf.Repeat(carTransform.rotation.eulerAngles.x + 180, 360) - 180;
        if (xTiltFromHorizontal < flyingTargetAngleAboveHorizontal) {
            float forwardVelocity = Mathf.Abs(Vector3.Dot(carRigidbody.velocity, carTransform.forward));
            carRigidbody.AddRelativeTorque(CarTypeConfig.LevelFlyingTorquePerUnitSpeed * forwardVelocity, 0, 0);
        }
    }

    /// <summary>
    /// Plays the impact sound only when the car is audible. Dents the mesh only when the car is
    /// visible, not on the ghost-car layer and not during replay playback.
    /// </summary>
    private void OnCollisionEnter(Collision collision) {
        if (isNearAudibly) {
            collisionSounds.PlaySoundForChassisCollision(collision);
        }
        if (isNearVisually && Meshinator != null) {
            bool isGhostCarCollider = gameObject.layer == ghostCarLayer;
            bool isPlaying = replayRecorderInstance != null && replayRecorderInstance.IsPlayingBack;
            if (!isGhostCarCollider && !isPlaying) {
                Meshinator.HandleCollision(collision);
            }
        }
        // Only the first terrain contact sets the start time, so overlapping contacts do not
        // restart it. Any terrain exit clears it in OnCollisionExit.
        if (collision.gameObject == terrainGameObject && currentChassisGroundCollisionStartTime == 0) {
            currentChassisGroundCollisionStartTime = ReplayRecorder.TimeExcludingReplays;
        }
        // Another car is recognised by the Car tag.
        if (npcPlusReplayController != null && collision.gameObject.CompareTag(CarTag)) {
            npcPlusReplayController.HandleCollisionWithCar();
        }
    }

    private void OnCollisionExit(Collision collisionInfo) {
        if (collisionInfo.gameObject == terrainGameObject) {
            currentChassisGroundCollisionStartTime = 0;
        }
    }

    /// <summary>
    /// A NaN volume is treated as 0. The volume then eases toward the target with the given
    /// half-life, and the eased value is scaled by the global car-audio adjustment.
    /// </summary>
    private void TweenLoopVolume(AudioSource audioSource, float targetVolume, float halfLife) {
        audioSource.volume = GameManager.GlobalCarAudioVolumeAdjustment * ExpTween.Next(float.IsNaN(audioSource.volume) ? 0 : audioSource.volume, targetVolume, Time.fixedDeltaTime, halfLife);
    }

    /// <summary>
    /// Hides the arrow instantly when the car may not move. Otherwise it shows the arrow after more
    /// than 1.2 s without lap progress or at more than 50 m from the last allowed waypoint. Reading
    /// LapProgressWatcher means a car with an arrow needs one.
    /// </summary>
    private void ToggleDirectionArrow() {
        bool arrowShouldBeVisible;
        if (PreventSteering || !CarController.IsAllowingMovement()) {
            DirectionArrow.ToggleInstant(false);
        } else {
            float nowTime = ReplayRecorder.TimeExcludingReplays;
            float secondsSinceMadeProgress = nowTime - LapProgressWatcher.TimeWhenLastMadeProgress;
            float distanceSqrToLastAllowedWaypoint = LapProgressWatcher.DistanceSqrToLastAllowedWaypoint;
            bool isHavingDifficulty = (secondsSinceMadeProgress > ShowDirectionArrowWhenNoProgressForDuration)
                || (distanceSqrToLastAllowedWaypoint > ShowDirectionArrowWhenDistanceSqrToRoadExceeds);
            arrowShouldBeVisible = isHavingDifficulty;
            DirectionArrow.Toggle(arrowShouldBeVisible);
        }
    }

    /// <summary>
    /// The skid loops follow audibility; the tyre loops follow player ownership.
    /// </summary>
    private void EnableOrDisableCosmeticAudio() {
        gravelScrapeAudioSource.enabled = isNearAudibly;
        tyreSquealAudioSource.enabled = isNearAudibly;
        tyresDrivingSlowAudioSource.enabled = IsPlayerCar; // We avoid the isNearAudibly hack for skidding audio because if we're in a medium-sized group of cars the player's tyres would go silent
        tyresDrivingFastAudioSource.enabled = IsPlayerCar;
    }

    /// <summary>
    /// Compares thrust at the current truncated speed. A lower gear with more thrust always
    /// triggers a shift; a higher gear with more thrust triggers one only under forward throttle or
    /// on the grid. First gear has no lower neighbour and the top gear no higher one.
    /// </summary>
    private bool DetermineIfShouldChangeGear() {
        float currentWheelForwardForce = wheelThrustByGearAndSpeed[currentGearZeroBased, wheelForwardSpeedAbsRounded];
        if (currentGearZeroBased > 0 && wheelThrustByGearAndSpeed[currentGearZeroBased - 1, wheelForwardSpeedAbsRounded] > currentWheelForwardForce) {
            return true;
        } else if (currentGearZeroBased < CarTypeConfig.GearRatios.Length - 1 && wheelThrustByGearAndSpeed[currentGearZeroBased + 1, wheelForwardSpeedAbsRounded] > currentWheelForwardForce) {
            bool isAccelerating = previousFrameDriveDirection > 0;
            return isAccelerating || PreventSteering; // if PreventSteering is true then the car is on the starting grid, which makes this true anyway
        } else {
            return false;
        }
    }

    /// <summary>
    /// The new gear is chosen only at the end of a shift. During the shift the clutch target falls
    /// linearly from 1 to 0 over 0.25 s, so 0.1 s in gives 0.6. Shift starts are at least 0.8 s
    /// apart. Timing uses Time.time, unlike the TimeExcludingReplays timers.
    /// </summary>
    private void PerformGearChangeIfApplicable(bool isAnyDriveWheelOnGround) {
        float desiredClutchEngagement = isAnyDriveWheelOnGround ? 1 : 0.6f;
        if (isChangingGear) {
            if (Time.time < gearChangeEndTime) {
                desiredClutchEngagement = 1 - (Time.time - gearChangeStartTime) / GearChangeDuration;
            } else {
                currentGearZeroBased = GetOptimalGearChangeForCurrentSpeed();
                isChangingGear = false;
            }
        } else {
            if (Time.time > nextGearChangeAllowedAfterTime && DetermineIfShouldChangeGear()) {
                // Start gear-change
                gearChangeStartTime = Time.time;
                gearChangeEndTime = Time.time + GearChangeDuration;
                nextGearChangeAllowedAfterTime = Time.time + GearChangeMinInterval;
                isChangingGear = true;
            }
        }
        // A half-life of 0.01 s makes the clutch follow its target almost immediately.
        currentClutchEngagement = ExpTween.Next(currentClutchEngagement, desiredClutchEngagement, Time.fixedDeltaTime, 0.01f);
    }

    private void UpdateEngineSound(float proportionOverallSpeed) {
        // Volume runs from 0.05 with the clutch out to 0.45–0.65, by speed, with it in. Clutch 1
        // at half speed gives 0.55 before the global adjustment.
        float engineVolume = Mathf.Lerp(0.05f, Mathf.Lerp(0.45f, 0.65f, proportionOverallSpeed), currentClutchEngagement) * GameManager.GlobalCarAudioVolumeAdjustment;
        float engineRpm = engineRpmByGearAndSpeed[currentGearZeroBased, wheelForwardSpeedAbsRounded];
        engineMixer.SetEngineProperties(engineRpm, currentClutchEngagement, engineVolume);
    }

    /// <summary>
    /// With at least two gears this never returns the current gear. It starts from gear 0 (or gear
    /// 1 when in first) and keeps whichever gear has more thrust, with ties going to the lower
    /// gear. In gear 2 of five, the candidates are 0, 1, 3 and 4.
    /// </summary>
    private int GetOptimalGearChangeForCurrentSpeed() {
        int numGears = CarTypeConfig.GearRatios.Length;
        int bestGear = currentGearZeroBased == 0 ? 1 : 0; // Must always be better than this
        float bestForce = wheelThrustByGearAndSpeed[bestGear, wheelForwardSpeedAbsRounded];
        for (int gear = bestGear + 1; gear < numGears; gear++) { // Not a bug means don't start at zero
            if (gear != currentGearZeroBased) {
                float force = wheelThrustByGearAndSpeed[gear, wheelForwardSpeedAbsRounded];
                if (force > bestForce) {
                    bestForce = force;
                    bestGear = gear;
                }
            }
        }
        return bestGear;
    }

    /// <summary>
    /// Only a joystick-driven car is changed: its on-screen joystick is hidden and a new NPC
    /// controller from GridPreparer takes over. Any other controller is returned unchanged.
    /// </summary>
    public ControllerBase SwitchToNpcController() { // For use at the board and replay start
        var joystickController = CarController as JoystickController;
        if (joystickController != null) {
            joystickController.Joystick.gameObject.SetActive(false);
            joystickController.enabled = false;
            CarController = gridPreparer.CreateNpcControllerForCar(this, LapProgressWatcher);
            CarController.Init(this);
        }
        return CarController;
    }

    /// <summary>
    /// Marks a gear change as already finished. The next fixed step then picks the best gear for
    /// the new speed and allows another shift at once.
    /// </summary>
    public void HandleSimulationDiscontinuity() { // eg at paddock board, replay start/end etc
        if (fakeSuspension != null) {
            fakeSuspension.HandleSimulationDiscontinuity();
        }
        isChangingGear = true;
        gearChangeStartTime = 0;
        gearChangeEndTime = 0;
        nextGearChangeAllowedAfterTime = 0;
    }

    // Add behaviours and stuff
    private void BuildComponentTree() {
        // Needs CarTypeConfig and CarFeaturesPrefab. The respawner is added only when a controller
        // was assigned before Start.
        CreateWheelScripts();
        if (CarController != null) {
            CarRespawner = gameObject.AddComponent<CarRespawner>();
            CarRespawner.CarScript = this;
        }

        // Audio
        var audioSources = Instantiate(CarFeaturesPrefab.transform.FindChild("AudioSources"));
        // The cloned AudioSources child holds the named sources that Start looks up afterwards.
        audioSources.transform.SetParent(transform, false);

        // Misc features
        if (CarTypeConfig.EnableFakeSuspension) {
            fakeSuspension = gameObject.AddComponent<CarFakeSuspension>();
            fakeSuspension.SetStiffness(CarTypeConfig.FakeSuspensionStiffness);
        }

        EnsureHasMeshinatorIfApplicable();
    }

    /// <summary>
    /// Adds a deformer only once, and only for configs that have a deformable mesh, with fixed
    /// impulse and dent limits.
    /// </summary>
    public void EnsureHasMeshinatorIfApplicable() {
        if (Meshinator == null && CarTypeConfig.DeformableMesh != null) {
            Meshinator = gameObject.AddComponent<Meshinator>();
            Meshinator.DeformableMesh = CarTypeConfig.DeformableMesh;
            Meshinator.MinSqrtImpulse = 53;
            Meshinator.MaxSqrtImpulse = 205;
            Meshinator.MinDentRadius = 0.3f;
            Meshinator.MaxDentRadius = 1.2f;
            Meshinator.MaxVertexDisplacementFromOriginal = 0.3f;
            Meshinator.DisplacementScale = 0.8f;
        }
    }

    /// <summary>
    /// Changes only the flag on each skid mesh maker built by CreateWheelScripts.
    /// </summary>
    public void ToggleGravelEmittersIfAttached(bool enabled) {
        // This feature is a bit hacky
        for (int i = 0; i < skidMeshMakers.Count; i++) {
            skidMeshMakers[i].EnableGravelIfAttached = enabled;
        }
    }

    /// <summary>
    /// Adds a WheelScript to each wheel collider in the config, marks the front pair as steering,
    /// and links each wheel to its partner on the same axle.
    /// </summary>
    private void CreateWheelScripts() {
        Transform wheelFLTransform = CarTypeConfig.WheelFL.transform;
        Transform wheelFRTransform = CarTypeConfig.WheelFR.transform;
        Transform wheelBLTransform = CarTypeConfig.WheelBL.transform;
        Transform wheelBRTransform = CarTypeConfig.WheelBR.transform;
        wheelFLScript = wheelFLTransform.gameObject.AddComponent<WheelScript>();
        wheelFRScript = wheelFRTransform.gameObject.AddComponent<WheelScript>();
        wheelBLScript = wheelBLTransform.gameObject.AddComponent<WheelScript>();
        wheelBRScript = wheelBRTransform.gameObject.AddComponent<WheelScript>();
        wheelFLScript.DoesSteer = wheelFRScript.DoesSteer = true;
        wheelFLScript.AxlePartner = wheelFRTransform;
        wheelFRScript.AxlePartner = wheelFLTransform;
        wheelBLScript.AxlePartner = wheelBRTransform;
        wheelBRScript.AxlePartner = wheelBLTransform;

        // Post process and add skids and their particles
        WheelScript[] wheels = new WheelScript[] { wheelFLScript, wheelFRScript, wheelBLScript, wheelBRScript };
        foreach (WheelScript wheel in wheels) {
            // Make wheel steerable but with low friction
            WheelCollider wheelCollider = wheel.GetComponent<WheelCollider>();
            // Zero-stiffness friction curves mean the WheelCollider's built-in friction adds no
            // grip.
            wheelCollider.mass = 1;
            wheelCollider.forwardFriction = new WheelFrictionCurve() {
                stiffness = 0
            };
            wheelCollider.sidewaysFriction = new WheelFrictionCurve() {
                stiffness = 0
            };

            // Add skid emitter
            GameObject skidEmitterObject = new GameObject();
            // Placed 0.15 m below the wheel centre in wheel space. Each maker is kept in
            // skidMeshMakers for ToggleGravelEmittersIfAttached.
            skidEmitterObject.name = "SkidEmitter";
            skidEmitterObject.transform.SetParent(wheel.transform);
            skidEmitterObject.transform.localPosition = new Vector3(0, -0.15f, 0);
            skidEmitterObject.transform.localRotation = Quaternion.identity;
            SkidMeshMaker skidMeshMaker = skidEmitterObject.AddComponent<SkidMeshMaker>();
            skidMeshMaker.MinDistanceBetweenQuads = 0.5f;
            skidMeshMaker.HalfWidth = 0.1f;
            skidMeshMaker.EmitSmokeEveryNFrames = 5;
            skidMeshMakers.Add(skidMeshMaker);

            // Add smoke emitter to the skid mesh maker
            Transform smokeEmitter = Instantiate(CarFeaturesPrefab.transform.FindChild("SmokeEmitter"));
            // Each wheel gets its own smoke clone and optional gravel clone, parented to the wheel
            // with their local transforms kept.
            smokeEmitter.name = "SmokeEmitter";
            smokeEmitter.transform.SetParent(wheel.transform, false);

            // Add gravel "emitter" to the skid mesh maker
            if (GravelEmitterPrefabOrNull != null) {
                ParticleSystem gravelEmitter = Instantiate(GravelEmitterPrefabOrNull);
                gravelEmitter.name = "GravelEmitter";
                gravelEmitter.transform.SetParent(wheel.transform, false);
            }
        }
    }
}
