/*
 * Drives a camera by enabling at most one of six sibling camera behaviours according to
 * CurrentMode, and can pick a new weighted-random mode every few seconds. Start builds a
 * cumulative probability table from the enum and per-mode weights, then fetches and initialises
 * the behaviours and applies the first mode. Update polls on unscaled time every 0.25 s. It may
 * roll a new random mode, and any difference between CurrentMode and the last applied mode
 * (prevMode) triggers ReconfigureCamera. Other code changes the view through SetCameraMode,
 * InterpolateToCameraMode and the begin/stop auto-switching methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Camera positions include moving from behind the car by the player, between angles etc.
/// </summary>
public class CameraSwitcher : MonoBehaviour
{
    /// <summary>
    /// Assigning this directly, or through SetCameraMode without forcing, takes effect on the next
    /// poll in Update, because the poll compares it with prevMode.
    /// </summary>
    public CameraMode CurrentMode;

    public bool EnableAutoModeSwitching;

    public const CameraMode DefaultReplayMode = CameraMode.FollowObjectMidFixed;

    private const float SlowmoRandomPositionScale = 6f;

    /// <summary>
    /// Passed to the follow and tilt-follow behaviours only once, in Start.
    /// </summary>
    [HideInInspector]
    public float PlayerExperienceLevelZeroToOne;

    /// <summary>
    /// Mode most recently applied by ReconfigureCamera. SwitchToNewRandomAngle also uses it to
    /// avoid rolling the same mode twice in a row.
    /// </summary>
    private CameraMode prevMode;
    private FollowObject followObjectBehavior;
    private TiltFollowObject tiltFollowObjectBehavior;
    private MountedOnTarget mountedOnTargetBehavior;
    private OnTrackSpline onTrackSplineBehavior;
    private DollyCam dollyCamBehavior;
    private ScriptedCamera scriptedCameraBehavior;

    private float currentModeEndTime;
    /// <summary>
    /// How long the current random mode lasts, in seconds. ReconfigureCamera passes it to the
    /// trackside spline modes. It stays at 10 until the first random switch sets it to between 4
    /// and 8.
    /// </summary>
    private float currentModeDuration = 10f;
    /// <summary>
    /// Measured in unscaled time, so polling and switching continue while the game's time scale is
    /// changed, for example during slow motion.
    /// </summary>
    private float nextModeSwitchUnscaledTime;

    private float modeSwitchTestInterval = 0.25f;

    /// <summary>
    /// Held in enum order. Each entry stores the running total of normalised weights up to and
    /// including its mode.
    /// </summary>
    private List<CameraModeProbabilityEntry> cameraModeCumulativeProbabilities;

    /// <summary>
    /// Modes not listed weigh 1. With the current 20 enum values the weights sum to 20.
    /// FollowObjectCloseFromFront therefore gets 3/20 = 0.15, DriverView 1.5/20 = 0.075, and each
    /// ordinary mode 0.05. A weight of 0 adds nothing to the running total.
    /// </summary>
    private Dictionary<CameraMode, float> specialCameraModeWeights = new Dictionary<CameraMode, float> {
        { CameraMode.DriverView, 1.5f }, { CameraMode.WingMirrorView, 1.5f }, { CameraMode.FollowObjectCloseFromFront, 3f }, { CameraMode.SlowmoBehind, 0f },
        { CameraMode.None, 0f }, { CameraMode.Scripted, 0f },
    };

    /// <summary>
    /// Enum.GetValues returns these members in ascending numeric order, which sets the order of the
    /// cumulative table. The switch in ReconfigureCamera and the weights table key on these
    /// members.
    /// </summary>
    [Serializable]
    public enum CameraMode
    {
        None = 0,
        FollowObjectCloseFromFront = 10,
        FollowObjectCloseFixed = 11,
        FollowObjectMidRotates = 12,
        FollowObjectMidFixed = 13,    // default
        FollowObjectFarFixed = 14,
        FollowObjectCloseRotates = 15,
        TracksideStatic = 20,
        TracksideSlowLow = 21,
        TracksideSlowHigh = 22,
        TracksideMed = 23,
        TracksideMedReverse = 24,
        TracksideFastHigh = 25,
        DriverView = 30,
        WingMirrorView = 31,
        SlowmoBehind = 40,
        SlowMoInFront = 41,
        SlowMoInFrontTiltUp = 42,
        TiltFollowObject = 60,
        Scripted = 100,
    }

    private struct CameraModeProbabilityEntry
    {
        public float CumulativeProbability;
        public CameraMode CameraMode;
    }

    /// <summary>
    /// Tilt control gets the tilt-following camera; any other control choice gets the mid-distance
    /// rotating follow camera.
    /// </summary>
    public static CameraMode GetDefaultGameplayModeForCurrentController()
    {
        if (ControlMode.CurrentChoice == ControlModeChoice.Tilt)
        {
            return CameraMode.TiltFollowObject;
        }

        return CameraMode.FollowObjectMidRotates;
    }

    // Start is called before the first frame update
    private void Start()
    {
        // The probability table must exist before any automatic switch can roll a mode.
        PrepareProbabilities();

        // The Init calls below and every ReconfigureCamera call use all six behaviours, so each
        // must be attached to this GameObject.
        this.followObjectBehavior = this.GetComponent<FollowObject>();
        this.tiltFollowObjectBehavior = this.GetComponent<TiltFollowObject>();
        this.mountedOnTargetBehavior = this.GetComponent<MountedOnTarget>();
        this.onTrackSplineBehavior = this.GetComponent<OnTrackSpline>();
        this.dollyCamBehavior = this.GetComponent<DollyCam>();
        this.scriptedCameraBehavior = this.GetComponent<ScriptedCamera>();

        this.followObjectBehavior.Init(PlayerExperienceLevelZeroToOne);
        this.tiltFollowObjectBehavior.Init(PlayerExperienceLevelZeroToOne);
        this.onTrackSplineBehavior.Init();

        // The first layout uses a distance multiplier of 5 instead of the 1 used on later
        // reconfigurations, and it snaps rather than interpolates.
        ReconfigureCamera(5f, false);
    }

    // Update is called once per frame
    private void Update()
    {
        if (Time.unscaledTime > nextModeSwitchUnscaledTime)
        {
            // Rescheduling before the check limits the switch test to at most four runs a second,
            // whatever the frame rate.
            nextModeSwitchUnscaledTime = Time.unscaledTime + modeSwitchTestInterval;
            ApplyPossibleAutoModeSwitch();
            // This catches both a random switch made just above and a mode assigned from outside
            // without a forced reset.
            if (CurrentMode != prevMode)
            {
                ReconfigureCamera(1f, false);
            }
        }
    }

    /// <summary>
    /// Without the force flag only the field changes. Update then applies it on its next poll, or
    /// does nothing if it equals prevMode. With the flag the camera is reconfigured at once, which
    /// restarts the behaviour even when the mode is unchanged.
    /// </summary>
    public void SetCameraMode(CameraMode mode, bool forcePositionResetEvenIfModeWasSame)
    {
        this.CurrentMode = mode;
        if (forcePositionResetEvenIfModeWasSame)
        {
            ReconfigureCamera(1f, false);
        }
    }

    /// <summary>
    /// Works like a forced SetCameraMode, except the chosen behaviour is told to interpolate to its
    /// new position instead of snapping.
    /// </summary>
    public void InterpolateToCameraMode(CameraMode mode)
    {
        this.CurrentMode = mode;
        ReconfigureCamera(1f, true);
    }

    /// <summary>
    /// The first random switch happens on the first 0.25 s poll after now plus the delay.
    /// </summary>
    public void BeginAutoModeSwitching(float delayBeforeFirstSwitch)
    {
        EnableAutoModeSwitching = true;
        currentModeEndTime = Time.unscaledTime + delayBeforeFirstSwitch;
    }

    public void StopAutoModeSwitching()
    {
        EnableAutoModeSwitching = false;
    }

    /// <summary>
    /// Runs in two passes: the first sums all weights, and the second stores each mode with its
    /// running normalised total. With the present weights (sum 20), None stays at 0,
    /// FollowObjectCloseFromFront reaches 0.15, FollowObjectCloseFixed 0.2, and the total reaches 1
    /// at TiltFollowObject; Scripted adds nothing after that.
    /// </summary>
    private void PrepareProbabilities()
    {
        cameraModeCumulativeProbabilities = new List<CameraModeProbabilityEntry>();

        var cameraModeValues = (CameraMode[])Enum.GetValues(typeof(CameraMode));
        float denominator = 0f;
        for (int i = 0; i < cameraModeValues.Length; i++)
        {
            var entry = cameraModeValues[i];
            // None and Scripted are enum values too, so they are given weight 0 to keep them out
            // of random selection.
            var weight = specialCameraModeWeights.ContainsKey(entry) ? specialCameraModeWeights[entry] : 1f;
            denominator += weight;
        }

        float currentCumulativeProbability = 0f;
        for (int i = 0; i < cameraModeValues.Length; i++)
        {
            var entry = cameraModeValues[i];
            var weight = specialCameraModeWeights.ContainsKey(entry) ? specialCameraModeWeights[entry] : 1f;
            currentCumulativeProbability += (weight / denominator);
            cameraModeCumulativeProbabilities.Add(new CameraModeProbabilityEntry { CumulativeProbability = currentCumulativeProbability, CameraMode = entry });
        }
    }

    /// <summary>
    /// Returns the first entry whose running total is at least the random value. Each mode
    /// therefore owns an interval as wide as its share, and a zero-weight mode owns an interval of
    /// zero width.
    /// </summary>
    private CameraMode GetWeightedRandomCameraMode()
    {
        float randomValueZeroToOne = Random.Range(0f, 1f);
        for (int i = 0; i < cameraModeCumulativeProbabilities.Count; i++)
        {
            var item = cameraModeCumulativeProbabilities[i];
            if (item.CumulativeProbability >= randomValueZeroToOne)
            {
                return item.CameraMode;
            }
        }

        // Reached only if rounding leaves the final running total below the random value.
        return CameraMode.DriverView; // should never be hit
    }

    private void ApplyPossibleAutoModeSwitch()
    {
        if (EnableAutoModeSwitching && Time.unscaledTime > currentModeEndTime)
        {
            SwitchToNewRandomAngle();
        }
    }

    private void SwitchToNewRandomAngle()
    {
        // The duration is set before the mode is chosen, so trackside modes read this new value
        // when ReconfigureCamera passes currentModeDuration.
        currentModeDuration = Random.Range(4f, 8f);
        currentModeEndTime = Time.unscaledTime + currentModeDuration;
        // Rerolls until the mode differs from the last applied one, so an automatic switch always
        // changes the view.
        do
        {
            CurrentMode = GetWeightedRandomCameraMode();
        } while (CurrentMode == this.prevMode);
    }

    private void ReconfigureCamera(float initialDistanceMultiplier, bool interpolateToNewPosition)
    {
        // Recorded first, so Update's change check treats this mode as applied.
        prevMode = CurrentMode;

        // Every behaviour is disabled first. The matching case below then enables one behaviour,
        // and None leaves all of them disabled.
        this.followObjectBehavior.enabled = false;
        this.tiltFollowObjectBehavior.enabled = false;
        this.mountedOnTargetBehavior.enabled = false;
        this.onTrackSplineBehavior.enabled = false;
        this.dollyCamBehavior.enabled = false;
        this.scriptedCameraBehavior.enabled = false;

        switch (CurrentMode)
        {
            // explicitly list all
            case CameraMode.None:
                break;
            case CameraMode.FollowObjectCloseFromFront:
                this.followObjectBehavior.enabled = true;
                this.followObjectBehavior.SetParams(FollowDistance.Close, true, 0f,
                    initialDistanceMultiplier, interpolateToNewPosition);
                break;
            case CameraMode.FollowObjectCloseFixed:
                this.followObjectBehavior.enabled = true;
                this.followObjectBehavior.SetParams(FollowDistance.Close, false, 45f,
                    initialDistanceMultiplier, interpolateToNewPosition);
                break;
            case CameraMode.FollowObjectCloseRotates:
                this.followObjectBehavior.enabled = true;
                this.followObjectBehavior.SetParams(FollowDistance.CloseToMid, true, 180f,
                    initialDistanceMultiplier, interpolateToNewPosition);
                break;
            case CameraMode.FollowObjectMidRotates:
                this.followObjectBehavior.enabled = true;
                this.followObjectBehavior.SetParams(FollowDistance.Mid, true, 180f,
                    initialDistanceMultiplier, interpolateToNewPosition);
                break;
            case CameraMode.FollowObjectMidFixed:
                this.followObjectBehavior.enabled = true;
                this.followObjectBehavior.SetParams(FollowDistance.Mid, false, 30f,
                    initialDistanceMultiplier, interpolateToNewPosition);
                break;
            case CameraMode.FollowObjectFarFixed:
                this.followObjectBehavior.enabled = true;
                this.followObjectBehavior.SetParams(FollowDistance.Far, false, 90f,
                    initialDistanceMultiplier, interpolateToNewPosition);
                break;
            case CameraMode.TiltFollowObject:
                this.tiltFollowObjectBehavior.enabled = true;
                this.tiltFollowObjectBehavior.SetParams(interpolateToNewPosition);
                break;
            case CameraMode.DriverView:
                this.mountedOnTargetBehavior.CurrentMountPosition = MountedOnTarget.MountPosition.DriverView;
                this.mountedOnTargetBehavior.enabled = true;
                break;
            case CameraMode.WingMirrorView:
                this.mountedOnTargetBehavior.CurrentMountPosition = MountedOnTarget.MountPosition.WingMirror;
                this.mountedOnTargetBehavior.enabled = true;
                break;
            case CameraMode.TracksideStatic:
                this.onTrackSplineBehavior.enabled = true;
                // Each trackside mode passes a pair of numbers (3/10, 12/20, 5/15 or 20/30), a
                // speed setting and the current mode duration.
                this.onTrackSplineBehavior.SetParams(3f, 10f, OnTrackSpline.CameraSpeed.Static, currentModeDuration, interpolateToNewPosition);
                break;
            case CameraMode.TracksideSlowLow:
                this.onTrackSplineBehavior.enabled = true;
                this.onTrackSplineBehavior.SetParams(3f, 10f, OnTrackSpline.CameraSpeed.Slow, currentModeDuration, interpolateToNewPosition);
                break;
            case CameraMode.TracksideSlowHigh:
                this.onTrackSplineBehavior.enabled = true;
                this.onTrackSplineBehavior.SetParams(12f, 20f, OnTrackSpline.CameraSpeed.Slow, currentModeDuration, interpolateToNewPosition);
                break;
            case CameraMode.TracksideMed:
                this.onTrackSplineBehavior.enabled = true;
                this.onTrackSplineBehavior.SetParams(5f, 15f, OnTrackSpline.CameraSpeed.Med, currentModeDuration, interpolateToNewPosition);
                break;
            case CameraMode.TracksideMedReverse:
                this.onTrackSplineBehavior.enabled = true;
                this.onTrackSplineBehavior.SetParams(5f, 15f, OnTrackSpline.CameraSpeed.MedReverse, currentModeDuration, interpolateToNewPosition);
                break;
            case CameraMode.TracksideFastHigh:
                this.onTrackSplineBehavior.enabled = true;
                this.onTrackSplineBehavior.SetParams(20f, 30f, OnTrackSpline.CameraSpeed.Fast, currentModeDuration, interpolateToNewPosition);
                break;
            case CameraMode.SlowmoBehind:
                this.dollyCamBehavior.enabled = true;
                // The start and end points are pushed sideways independently, by up to 6 units
                // either way, so each slow-motion-behind shot gets a different lateral path.
                var startSideRandomisation = Vector3.right * Random.Range(-SlowmoRandomPositionScale, SlowmoRandomPositionScale);
                var endSideRandomisation = Vector3.right * Random.Range(-SlowmoRandomPositionScale, SlowmoRandomPositionScale);
                dollyCamBehavior.SetParams(startSideRandomisation, endSideRandomisation, DollyCam.SlowFollowBehindParams);
                break;
            case CameraMode.SlowMoInFront:
                this.dollyCamBehavior.enabled = true;
                dollyCamBehavior.SetParams(new Vector3(0, 0, 0), new Vector3(0, 0, 0), DollyCam.FastFollowInFrontParams);
                break;
            case CameraMode.SlowMoInFrontTiltUp:
                this.dollyCamBehavior.enabled = true;
                dollyCamBehavior.SetParams(new Vector3(0, 0, 0), new Vector3(0, 0, 0), DollyCam.FastFollowInFrontParamsTiltUpParams);
                break;
            case CameraMode.Scripted:
                this.scriptedCameraBehavior.enabled = true;
                this.scriptedCameraBehavior.ResetCameraPosition();
                break;
        }
    }
}
