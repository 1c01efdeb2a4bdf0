using System.Linq;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Does the raising and resetting of cars up when people go off track and need to respawn.
/// 
/// (The actual client-server sending and respawning is in <see cref="AgentController"/>).
/// </summary>
public class CarRespawner : MonoBehaviour
{
    // Amount of time the whole shield-raising-and-lowering animation takes.
    private const float RespawnAnimationDuration = 1.5f;
    private const float RespawnRaiseHeight = 10;

    // The time spent raising vs. lowering, which can't be exactly half and half, as the car needs to be moved
    // when it's off the screen to avoid artifacts with particles.
    private const float ProportionOfRespawnAnimationSpentRaising = 0.1f;

    public CarScript CarScript;

    private Rigidbody carRigidbody;
    private Transform carTransform;
    private WheelScript[] wheelScripts;
    private LapProgressWatcher lapProgressWatcher;
    private ReplayRecorder replayRecorder;

    public List<RespawnLogEntry> RespawnLog = new List<RespawnLogEntry>(50); // most cars never respawn so this doesn't need to be big

    private float currentRespawnStartTime;
    private float currentRespawnRaisingStartHeight;
    internal RespawnPhase CurrentRespawnPhase;
    private List<AttachedRigidbody> attachedRigidbodies;

    /// <summary>
    /// Teleport car to the "nearest" place it went over the finish line (which might not be behind it)
    /// </summary>
    public void RespawnNow()
    {
        // Ignored mid-respawn and during replay playback, so repeated requests cannot restart the
        // animation.
        if (CurrentRespawnPhase == RespawnPhase.None && !replayRecorder.IsPlayingBack)
        {
            RespawnLog.Add(new RespawnLogEntry { FromPosition = carTransform.position });

            currentRespawnStartTime = ReplayRecorder.TimeExcludingReplays;
            currentRespawnRaisingStartHeight = carTransform.position.y;

            // Phase is switched last so the recorded state is only changed once the start time and
            // height are set.
            SetRespawnPhase(RespawnPhase.Raising); // do this last so that the replayer doesn't need to handle this (as we can actually change recorded state in frames afterwards)
        }
    }

    public RespawnerState GetCurrentRespawnerStateAndStopRespawning()
    {
        var state = new RespawnerState { phase = CurrentRespawnPhase };
        // Resetting to None restores gravity and full opacity before the state is handed back.
        SetRespawnPhase(RespawnPhase.None);

        return state;
    }

    public void RestoreRespawnerState(RespawnerState state)
    {
        // Only the phase is restored; start time and height are kept from the current respawn.
        SetRespawnPhase(state.phase);
    }

    private void Start()
    {
        if (CarScript.CarController == null)
        {
            throw new System.InvalidOperationException("Can't have a CarRespawner on a car that has no controller (e.g., a ghost car)");
        }
        carRigidbody = CarScript.GetComponent<Rigidbody>();
        carTransform = CarScript.GetComponent<Transform>();
        lapProgressWatcher = CarScript.GetComponent<LapProgressWatcher>();
        wheelScripts = CarScript.GetComponentsInChildren<WheelScript>();
        replayRecorder = FindObjectOfType<ReplayRecorder>();

        // On some cars the attached rigidbodies (i.e. the hub and steering axle) wouldn't secure well on the rigidbody in use and for some
        // reason would remain at the old spot. Let's remember and restore their relative position during respawning.
        var joints = carRigidbody.GetComponentsInChildren<Joint>(includeInactive: true);
        // Cars without joints leave attachedRigidbodies null, which skips the restore step each
        // frame.
        if (joints.Length > 0)
        {
            attachedRigidbodies = new List<AttachedRigidbody>();
            for (int i = 0; i < joints.Length; i++)
            {
                attachedRigidbodies.Add(new AttachedRigidbody(joints[i]));
            }
        }
    }

    private void Update()
    {
        if (CurrentRespawnPhase == RespawnPhase.None)
        {
            // Disables itself once idle; SetRespawnPhase re-enables it when a respawn begins.
            enabled = false;
        }
        else
        {
            RaiseOrLowerForRespawn(Time.deltaTime);
        }
    }
    
    private void RaiseOrLowerForRespawn(float deltaTime)
    {
        float timeSinceStart = ReplayRecorder.TimeExcludingReplays - currentRespawnStartTime;
        // Raising lasts 1.5 * 0.1 = 0.15 s; lowering takes the remaining 1.35 s.
        float raisingDuration = RespawnAnimationDuration * ProportionOfRespawnAnimationSpentRaising;
        switch (CurrentRespawnPhase)
        {
            case RespawnPhase.Raising:
                // 0 at respawn start, reaching 1 after 0.15 s; clamped, so a long frame jumps
                // straight to the move.
                float shieldFraction = Mathf.InverseLerp(0, raisingDuration, timeSinceStart);
                if (shieldFraction >= 1f)
                {
                    // Don't allow other car scripts to fixed update with the old wheel positions
                    for (int i = 0; i < wheelScripts.Length; i++)
                    {
                        // Wheels must be told before the car moves so no script runs a physics
                        // step with stale wheel positions.
                        wheelScripts[i].WillRespawnNow();
                    }
                    
                    lapProgressWatcher.MoveCarToRespawnPoint();

                    // Height is re-read after the move, so lowering ends at the respawn point's
                    // height, not the old one.
                    currentRespawnRaisingStartHeight = carTransform.position.y; // reupdate the height for the lowering step, to take account of it moving to the new spot
                    // Starts the new spot already raised by the full 10 units, matching where
                    // lowering begins.
                    carRigidbody.position += Vector3.up*RespawnRaiseHeight;
                    carRigidbody.velocity = Vector3.zero; // Reset the motion we gained from being knocked up, so we don't go flying once the car is positioned
                    carRigidbody.angularVelocity = Vector3.zero; // see above
                    CurrentRespawnPhase = RespawnPhase.Lowering;
                }
                else
                {
                    // Raise off the ground
                    var newPosition = carTransform.position;
                    newPosition.y = currentRespawnRaisingStartHeight + Mathf.Lerp(0, RespawnRaiseHeight, shieldFraction);
                    carTransform.position = newPosition;
                    CarScript.TransparencyManager.SetAlpha(1 - shieldFraction); // no particles will be outside this frame
                }
                break;

            case RespawnPhase.Lowering:
                // Time runs from 0.15 s to 1.5 s; at 1.5 s the phase ends and gravity returns.
                var lowerFraction = Mathf.InverseLerp(raisingDuration, RespawnAnimationDuration, timeSinceStart);
                if (lowerFraction >= 1)
                {
                    SetRespawnPhase(RespawnPhase.None);
                }
                else
                {
                    // Lower back to the ground
                    var newPosition = carTransform.position;
                    newPosition.y = currentRespawnRaisingStartHeight + Mathf.Lerp(RespawnRaiseHeight, 0f, lowerFraction);
                    carTransform.position = newPosition;
                    // Fades back in as it lowers, mirroring the fade-out while raising.
                    CarScript.TransparencyManager.SetAlpha(lowerFraction);
                }
                break;
        }
        // Note: the car does need to finish on the race track so we don't fall off the world.
        // If you do respawn during this animation it's okay - the replays won't be messed up because we record this too.

        // This is a band-aid fix to poopy silly Unity that was broken by the PhysX 3.3 upgrade in 2017.4
        if (attachedRigidbodies != null)
        {
            // Runs every animated frame, in both phases, keeping jointed bodies locked to the car.
            ResetAttachedRigidbodiesPositions();
        }
    }

    private void ResetAttachedRigidbodiesPositions()
    {
        for (int i = 0; i < attachedRigidbodies.Count; i++)
        {
            attachedRigidbodies[i].RestoreRelativeLocationIfStillAttached();
        }
    }

    private void SetRespawnPhase(RespawnPhase phase)
    {
        CurrentRespawnPhase = phase;
        if (phase == RespawnPhase.None)
        {
            carRigidbody.useGravity = true;
            CarScript.TransparencyManager.SetAlpha(1);
        }
        else
        {
            // Gravity is off while the animation positions the car directly.
            carRigidbody.useGravity = false;

            // This makes the car shield move from car to field without the causing the car to clip into terrain...
            CarScript.CarController.SetRespawnAvailability(false);

            // Vertical speed is dropped while horizontal speed is kept.
            carRigidbody.velocity = new Vector3(carRigidbody.velocity.x, 0, carRigidbody.velocity.z); // Removes any velocity caused by spring catching up after respawn

            enabled = true;
        }
    }

    public enum RespawnPhase
    {
        None,
        Raising,
        Lowering,
        // Other names callers use for None: the car is not respawning.
        Idle = None,
        FlyingPeacefully = None
    }

    public struct RespawnerState
    {
        public RespawnPhase phase;
    }

    public struct RespawnLogEntry
    {
        public Vector3 FromPosition;
    }

    private class AttachedRigidbody
    {
        /// <summary>
        /// Because we use this during respawning, it means the client can't see that you're out of position.
        /// </summary>
        private Joint joint;

        /// <summary>
        /// The car rigidbody
        /// </summary>
        private Transform parentTransform;

        private Transform childTransform;
        private Rigidbody childRigidbody;
        private Vector3 origRelativePosition;
        private Quaternion origRelativeRotation;

        public AttachedRigidbody(Joint joint)
        {
            this.joint = joint;
            // Parent is the rigidbody on the joint's own object; the connected body is the one
            // repositioned.
            parentTransform = joint.GetComponent<Rigidbody>().transform;
            childRigidbody = joint.connectedBody;
            childTransform = childRigidbody.transform;
            // Captured once at Start, so the pose relative to the car at that time is what gets
            // restored.
            origRelativePosition = parentTransform.InverseTransformPoint(childTransform.position);
            origRelativeRotation = Quaternion.Inverse(parentTransform.rotation)*childTransform.rotation;
        }

        public void RestoreRelativeLocationIfStillAttached()
        {
            // Unity's overloaded null check is also true for a destroyed joint, so removed parts
            // are skipped.
            if (joint != null) // Because `joint` is a UnityEngine.Object, null will only catch it if it's actually been destroyed/nulled-out, not if it's just out of scope.
            {
                // Velocities are cleared before moving so the teleport does not leave built-up
                // speed behind.
                childRigidbody.velocity = Vector3.zero; // Remove build up of huge velocity in this body which comes from PhysX 3.3 constraint error handling, which is the caused by the artifical move during respawning which doesn't take into account attached bodies - also the drive train has changed so you can't use it to rush the start (12th Jan 2018)
                childRigidbody.angularVelocity = Vector3.zero;
                childTransform.position = parentTransform.TransformPoint(origRelativePosition);
                childTransform.rotation = parentTransform.rotation*origRelativeRotation;
            }
        }
    }
}
