/*
 * Moves the camera each frame toward a point that slides from a start offset to an end offset
 * around the player car, turns it to look at the car with an extra rotation added, and lifts it
 * above the terrain. SetParams stores the offsets and a MovementParams preset, restarts the travel
 * clock and rolls a random extra rotation. Update then eases positions, halflives and rotation
 * toward those values instead of jumping. Start locates the player car through SceneSetup and
 * finds the scene's Terrain.
 */
using UnityEngine;

/// <summary>
/// Moves camera relative to current player position with same rotation as player. Example move direction: lateral, right to left or left to right,
/// such as dolly shot of close-up on actors during lateral movement.
/// Start/end positions are eased between (values are not changed instantaneously to update immediately, so this camera is relatively slow to feel).
/// </summary>
public class DollyCam : MonoBehaviour
{
    /// <summary>
    /// Slightly slower rotations (larger halflives) than FastFollowInFrontParams
    /// </summary>
    public static readonly MovementParams SlowFollowBehindParams = new MovementParams
    {
        ForwardTravelHalflife = 0.7f,
        RotationTravelHalflife = 0.7f,
        LateralTravelHalfLife = 6f,
        RotationAwayFromTargetProportion = 0.25f,
        RotationAgainstX = 0,
        TargetPosOffset = new Vector3(0f, 0.4f, -4f),
    };

    /// <summary>
    /// Slightly faster rotations (smaller halflives) than SlowFollowBehindParams
    /// </summary>
    public static readonly MovementParams FastFollowInFrontParams = new MovementParams
    {
        ForwardTravelHalflife = 0.25f,
        RotationTravelHalflife = 0.25f,
        LateralTravelHalfLife = 1f,
        RotationAwayFromTargetProportion = 0f,
        RotationAgainstX = -9,
        TargetPosOffset = new Vector3(-2.5f, 1.5f, 6f),
    };

    /// <summary>
    /// A variant of FastFollowInFrontParams that tilts the camera a further 4.5 degrees and uses a
    /// 0.6 rotation halflife. The static constructor fills it in.
    /// </summary>
    public static readonly MovementParams FastFollowInFrontParamsTiltUpParams;

    static DollyCam()
    {
        // MovementParams is a struct, so this assignment copies it and the edits below leave
        // FastFollowInFrontParams unchanged. Static field initialisers run before this body, so
        // the source value is already set.
        FastFollowInFrontParamsTiltUpParams = FastFollowInFrontParams;
        FastFollowInFrontParamsTiltUpParams.RotationAgainstX = FastFollowInFrontParams.RotationAgainstX + 4.5f;
        FastFollowInFrontParamsTiltUpParams.RotationTravelHalflife = 0.6f;
    }

    public struct MovementParams
    {
        public float ForwardTravelHalflife;
        public float RotationTravelHalflife;
        public float LateralTravelHalfLife;
        public float RotationAwayFromTargetProportion;
        public float RotationAgainstX;
        public Vector3 TargetPosOffset;
    }

    /// <summary>
    /// A 180 degree turn about the up axis maps an offset (x, y, z) to (-x, y, -z) before it is
    /// placed in the car's local space.
    /// </summary>
    private static Quaternion FixedRotation = Quaternion.AngleAxis(180f, Vector3.up);
    private Vector3 startPosRelative;
    private Vector3 endPosRelative;
    private MovementParams currentMovementParams;
    private float travelStartUnscaledTime;

    /// <summary>
    /// Height added on top of the eased position. Update removes it before each lerp, so the lift
    /// does not build up across frames.
    /// </summary>
    private float stayAboveTerrainOffset;
    private Vector3 prevCameraPos;

    /// <summary>
    /// Extra rotation applied after looking at the car. Update slerps the current value toward the
    /// desired one.
    /// </summary>
    private Quaternion desiredRotationAwayFromTarget;
    private Quaternion currentRotationAwayFromTarget;

    private Vector3 currentStartPos;
    private Vector3 currentEndPos;

    private float currentForwardTravelHalflife;
    private float currentRotationTravelHalflife;

    private Transform cameraTransform;
    private Transform targetObject;
    private Terrain terrain;
    private float cameraFov;

    private void Start()
    {
        this.cameraTransform = this.GetComponent<Transform>();
        this.cameraFov = this.GetComponent<Camera>().fieldOfView;
        this.targetObject = FindObjectOfType<SceneSetup>().PlayerCar.transform;
        terrain = FindObjectOfType<Terrain>();

        stayAboveTerrainOffset = 0f;
        prevCameraPos = cameraTransform.position;
    }

    public void SetParams(Vector3 startPosRelative, Vector3 endPosRelative,
        MovementParams movementParams)
    {
        this.startPosRelative = startPosRelative;
        this.endPosRelative = endPosRelative;
        this.currentMovementParams = movementParams;

        this.travelStartUnscaledTime = Time.unscaledTime;
        float normalisedRotationFactor = currentMovementParams.RotationAwayFromTargetProportion;
        // Integer Random.Range excludes the maximum, so it returns 0 or 1, which maps to -1 or +1
        // and picks a side. For example, with a proportion of 0.25 and a 60 degree field of view
        // the yaw is ±15 degrees.
        float yAngleAway = (Random.Range(0, 2) * 2 - 1) * normalisedRotationFactor * this.cameraFov;        // make negative 50% of time
        // Integer range -40..39 scaled by the same proportion. The fast presets have proportion 0,
        // so their pitch is exactly RotationAgainstX (-9, or -4.5 for the tilt-up copy).
        float xAngleAway = Random.Range(-40, 40) * normalisedRotationFactor + currentMovementParams.RotationAgainstX;
        this.desiredRotationAwayFromTarget
            = Quaternion.AngleAxis(yAngleAway, Vector3.up) * Quaternion.AngleAxis(xAngleAway, Vector3.right);
    }

    private void Update()
    {
        float deltaTime = Time.unscaledDeltaTime;
        // Frames shorter than 5 ms or longer than 150 ms are skipped entirely, so a hitch or pause
        // cannot throw the camera in one huge step.
        if (deltaTime < 0.005f || deltaTime > 0.15f)
        {
            return;
        }

        var startPos = currentMovementParams.TargetPosOffset + this.startPosRelative;
        var endPos = currentMovementParams.TargetPosOffset + this.endPosRelative;
        // The start and end points and both halflives are eased themselves, so a new SetParams
        // blends in rather than snapping.
        this.currentStartPos = ExpTween.Next(this.currentStartPos, startPos, deltaTime, 0.25f);
        this.currentEndPos = ExpTween.Next(this.currentEndPos, endPos, deltaTime, 0.25f);
        this.currentForwardTravelHalflife = ExpTween.Next(currentForwardTravelHalflife, currentMovementParams.ForwardTravelHalflife, deltaTime, 0.25f);
        this.currentRotationTravelHalflife = ExpTween.Next(currentRotationTravelHalflife, currentMovementParams.RotationTravelHalflife, deltaTime, 0.25f);

        var startPosAbs = GetAbsolute(this.currentStartPos);
        var endPosAbs = GetAbsolute(this.currentEndPos);

        float travelTime = Time.unscaledTime - this.travelStartUnscaledTime;
        // The blend from start point to end point comes from the time since SetParams and
        // LateralTravelHalfLife; the same ratio also drives the away-rotation slerp below.
        float lateralMoveRatio = ExpTween.Proportion(travelTime, currentMovementParams.LateralTravelHalfLife);

        var desiredPosition = Vector3.Lerp(startPosAbs, endPosAbs, lateralMoveRatio);
        this.currentRotationAwayFromTarget = Quaternion.Slerp(this.currentRotationAwayFromTarget,
            desiredRotationAwayFromTarget, lateralMoveRatio);
        // Looks from the camera's position before this frame's move, including last frame's
        // terrain lift, then applies the away rotation.
        var desiredRotation = Quaternion.LookRotation(targetObject.position - this.cameraTransform.position) * currentRotationAwayFromTarget;

        float forwardMoveRatio = ExpTween.Proportion(deltaTime, currentForwardTravelHalflife);
        float rotationMoveRatio = ExpTween.Proportion(deltaTime, currentRotationTravelHalflife);

        this.cameraTransform.position -= Vector3.up * stayAboveTerrainOffset;
        this.cameraTransform.position = Vector3.Lerp(this.cameraTransform.position, desiredPosition, forwardMoveRatio);
        this.cameraTransform.rotation = Quaternion.Slerp(this.cameraTransform.rotation, desiredRotation, rotationMoveRatio);

        // This position and prevCameraPos are both taken before the terrain lift is added back, so
        // the lift does not count as movement.
        var velocity = (this.cameraTransform.position - prevCameraPos) / deltaTime;
        prevCameraPos = cameraTransform.position;

        // more information of where the camera is going, and less hooking under terrain because of our own lerp
        float lookaheadSeconds = 0.2f;
        var furtherPos = this.cameraTransform.position + velocity * lookaheadSeconds;

        // Positive when the point 0.2 s ahead would sit less than TargetPosOffset.y above the
        // ground. Example: ground at 10, offset y 0.4 and predicted y 9.9 give 0.5, which is
        // tripled to a 1.5 lift target. When the camera is higher than that, the target is 0.
        float idealYOffsetAboveTerrain = terrain.SampleHeight(furtherPos) + currentMovementParams.TargetPosOffset.y - furtherPos.y;
        float outputOffset = Mathf.Max(0f, idealYOffsetAboveTerrain * 3f);
        stayAboveTerrainOffset = ExpTween.Next(stayAboveTerrainOffset, outputOffset, deltaTime, 0.5f);
        this.cameraTransform.position += Vector3.up * stayAboveTerrainOffset;
    }

    private Vector3 GetAbsolute(Vector3 relativePosition)
    {
        return targetObject.TransformPoint(FixedRotation * relativePosition);
    }

    public Vector3 GetCurrentTargetWorldPos()
    {
        // Uses only the raw end offset, without TargetPosOffset or any easing.
        return GetAbsolute(this.endPosRelative);
    }

    public void UpdateTargetObject(Transform newTargetObject)
    {
        // Only the target changes; the eased offsets and rotation carry on from their current
        // values.
        this.targetObject = newTargetObject;
    }
}
