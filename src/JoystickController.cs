using UnityEngine;

public class JoystickController : ControllerBase
{
    public bool IsOfferingRespawn { get; private set; }

    public MovableJoystick Joystick;
    public RespawnButton RespawnButton;
    public Camera Camera;

    public bool AutoRespawn; // (rather than offering the user the chance to press the respawn button)

    private const float AllowStartReversingIfSpeedMphBelow = 5f;
    private const float MetersPerSecToMilesPerHour = 2.2369363f;
    /// <summary>
    /// Threshold for isNotReversing checks, compared to velocity.sqrMagnitude in (m/s)^2: (5 /
    /// 2.2369363)^2 ≈ 2.2352^2 ≈ 4.996. Must be recomputed by hand if either constant above
    /// changes.
    /// </summary>
    private const float AllowStartReversingIfSpeedMphBelowSqr = 4.9961185f; // (AllowStartReversingIfSpeedMphBelow / MetersPerSecToMilesPerHour) squared

    private CarScript carScript;

    // Cached
    private Transform cameraTransform;
    private MirrorCamera cameraMirrorer;
    private Transform carTransform;
    private Rigidbody carRigidBody;
    private Transform frontOfCarAheadOfColliders;
    private Terrain terrain;
    private TiltInput tiltInput;

    /// <summary>
    /// Init must run before any other member; every cached reference below is dereferenced later
    /// without a null check.
    /// </summary>
    public override void Init(CarScript car)
    {
        carScript = car;
        cameraTransform = Camera.GetComponent<Transform>();
        cameraMirrorer = Camera.GetComponent<MirrorCamera>();
        carTransform = car.transform;
        carRigidBody = car.GetComponent<Rigidbody>();
        frontOfCarAheadOfColliders = carTransform.FindSelfOrChild("ProbeDirectlyAhead").transform;
        terrain = FindObjectOfType<SceneSetup>().Terrain;
        tiltInput = FindObjectOfType<TiltInput>();

        var watcher = carScript.GetComponent<LapProgressWatcher>();
        if (watcher != null)
        {
            // After a respawn the player must start off driving forwards, otherwise a stale
            // reverse state would carry over to the new position.
            watcher.OnMovedForRespawn(() => isNotReversing = true);
        }
    }

    /// <summary>
    /// Pedal mode steers from device tilt relative to the camera heading; joystick mode steers
    /// toward the stick direction in camera space. Both return degrees in world yaw, not normalised
    /// to 0..360.
    /// </summary>
    public override float GetDesiredWorldAngle()
    {
        if (Joystick.IsPedal)
        {
            if (carTransform != null)
            {
                var inputAngle = ApplyTiltSteeringResponseCurve(tiltInput.CurrentAngle);
                // While reversing, the car's heading is flipped by 180 and the tilt is mirrored,
                // so tilting the same way still swings the car the same way on screen.
                var worldAngle = cameraTransform.rotation.eulerAngles.y + (isNotReversing ? inputAngle : 180 - inputAngle);
                return worldAngle;
            }
        }
        else
        {
            if (Joystick.CurrentDelta != Vector2.zero)
            {
                // The user has moved the joystick, so we should turn toward the given angle
                var multiplierIfMirroring = cameraMirrorer.enabled ? -1 : 1; // Wrong-handed coordinate system
                // Atan2(-y, x) + 90 maps stick up to 0 degrees, i.e. straight away from the
                // camera; for example stick right (1, 0) gives 0 + 90 = 90.
                var angleInCameraSpace = Mathf.Atan2(-Joystick.CurrentDelta.y, multiplierIfMirroring * Joystick.CurrentDelta.x) * Mathf.Rad2Deg + 90;
                var angleInWorldSpace = angleInCameraSpace + cameraTransform.rotation.eulerAngles.y;
                return angleInWorldSpace;
            }
            if (carTransform != null)
            {
                // User is not demanding a particular direction, so just continue in the same direction as the car
                return carTransform.localEulerAngles.y + 180;
            }
        }
        return 0f;
    }

    /// <summary>
    /// Maps tilt to steering: 60 degrees of tilt gives 150, 30 degrees gives 150 * 0.5^1.5 ≈ 53, so
    /// small tilts steer gently; output is capped to ±180.
    /// </summary>
    private static float ApplyTiltSteeringResponseCurve(float inputAngle)
    {
        var scaledUpCurve = Mathf.Sign(inputAngle) * 150f * Mathf.Pow(Mathf.Abs(inputAngle) / 60f, 1.5f);
        var clamped = Mathf.Clamp(scaledUpCurve, -180, 180);
        return clamped;
    }

    // Same as above, except applied to just an angle instead of through the joystick
    // Used to implement drifting on touch controls, where we pretend a user is turning in a
    // particular direction.
    // angle is as returned by GetDesiredWorldAngle on this instance 
    // result is the expected input to joystickController.Joystick.FireCustomInput((x * multiplier, (y * multiplier))
    public float GetDesiredWorldAngleInverse(float worldAngleDegrees)
    {
        var multiplierIfMirroring = cameraMirrorer.enabled ? -1 : 1; // Wrong-handed coordinate system
                                                                     // No need to convert from screen to world angle - this is a reverse of the above calc
        var angleInCameraSpace = worldAngleDegrees - cameraTransform.rotation.eulerAngles.y;
        var mirroredAngleInCameraSpace = angleInCameraSpace * multiplierIfMirroring;
        return mirroredAngleInCameraSpace;
    }

    // Returns 0 if we just want to turn the wheels (if any), -1 if reversing, 1 if accelerating forwards
    public override float GetDriveDirection()
    {
        if (Joystick.IsPedal)
        {
            var isKeyHeldDown = Joystick.CurrentDelta != Vector2.zero;
            if (isKeyHeldDown)
            {
                isNotReversing = true;
                return 1;
            }

            // Pedal released: stay stopped unless nearly stationary against an obstacle, which
            // flips into reverse for the next call. Once reversing, reverse continues until the
            // pedal is pressed again.
            if (isNotReversing)
            {
                if (carRigidBody.velocity.sqrMagnitude <= AllowStartReversingIfSpeedMphBelowSqr)
                {
                    if (HasObstacleImmediatelyInFront())
                    {
                        isNotReversing = false;
                        return 0;
                    }
                }
                return 0;
            }
            else
            {
                return -1;
            }
        }

        if (Joystick.CurrentDelta == Vector2.zero)
        {
            return 0;
        }

        // Do not let them reverse unless they're going close to 0mph - otherwise it's too easy to reverse while moving too fast
        if (carRigidBody.velocity.sqrMagnitude > AllowStartReversingIfSpeedMphBelowSqr && isNotReversing)
        {
            return 1;
        }

        // Allow reversing only when the car is pointing forwards and there is no ridge directly in front
        var desiredWorldAngle = GetDesiredWorldAngle();
        var currentCarWorldAngle = carTransform.localEulerAngles.y + 180;
        // Angle from car heading to requested heading, wrapped into 0..360, so both sides of the
        // nose can be tested below.
        var absoluteAngleBetweenCarAndPlayerWishDirection = Mathf.Repeat(desiredWorldAngle - currentCarWorldAngle, 360);

        // Cone where we always go forwards: 60 degrees wide, centered directly in front
        if (absoluteAngleBetweenCarAndPlayerWishDirection < 60 || absoluteAngleBetweenCarAndPlayerWishDirection > 300f)
        {
            isNotReversing = true;
        }
        else if (isNotReversing)
        {
            // Reversing only starts when something is directly ahead; it is never started in open
            // space.
            isNotReversing = !HasObstacleImmediatelyInFront();
        }

        return isNotReversing ? 1 : -1;
    }

    const float EnterReverseModeProbeAheadRadius = 1f; // Gap between this and the wheels is EnterReverseModeGapAroundProbe
    const float EnterReverseModeGapAroundProbe = 0.3f;

    private bool isNotReversing = true;

    public override void Reset()
    {
        // No state to clear
    }

    /// <summary>
    /// With AutoRespawn the car is respawned immediately; otherwise the button and
    /// IsOfferingRespawn are toggled only on a change, so repeated calls are cheap.
    /// </summary>
    public override void SetRespawnAvailability(bool isAvailable)
    {
        if (AutoRespawn)
        {
            if (isAvailable)
            {
                carScript.CarRespawner.RespawnNow();
            }
        }
        else
        {
            if (isAvailable != RespawnButton.IsVisible)
            {
                RespawnButton.IsVisible = isAvailable;
                IsOfferingRespawn = isAvailable;
            }
        }
    }

    public override bool IsAllowingMovement()
    {
        return Joystick.EnableMovement;
    }

    /// <summary>
    /// The probe sphere sits behind the front probe point, lifted above the terrain by radius plus
    /// gap, so the ground itself does not register; only colliders within 1 m of that point count
    /// as an obstacle.
    /// </summary>
    private bool HasObstacleImmediatelyInFront()
    {
        var probeCenter = frontOfCarAheadOfColliders.position - carTransform.forward * (EnterReverseModeProbeAheadRadius + EnterReverseModeGapAroundProbe);
        var terrainHeight = terrain.SampleHeight(probeCenter);
        var probeCenterAboveTerrain = new Vector3(probeCenter.x, terrainHeight + (EnterReverseModeProbeAheadRadius + EnterReverseModeGapAroundProbe), probeCenter.z);
        var terrainAheadOverlapsColliders = Physics.CheckSphere(probeCenterAboveTerrain, EnterReverseModeProbeAheadRadius);
        return terrainAheadOverlapsColliders;
    }

}
