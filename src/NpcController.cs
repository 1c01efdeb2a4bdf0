using UnityEngine;

/// <summary>
/// Computer opponent that follows a racing line with a near and a far lookahead waypoint, starts
/// drifts on sharp turns and scales its speed to stay a set fraction of a lap from the player.
/// </summary>
public class NpcController : ControllerBase
{
    public enum NpcDrivingMode
    {
        Race,
        JustGoAroundTrack
    }

    private const float
        MaxSpeedAdjustmentProportion = 0.4f; // 0.4 means an opponent that is 1 lap ahead goes 40% slower, and one a lap behind goes 40% faster

    private const float nearLookaheadDistance = 16f; // Trailing point to avoid sudden changes in direction
    private const float farLookaheadDistance = 80f; // Finds points to prepare planning drifts
    private const float lookaheadDistanceAfterReset = 16f; // Can't get too close - it stops predicting when waypoints are going to cause drifting

    private const float nearLookaheadDistanceSqr = nearLookaheadDistance * nearLookaheadDistance;
    private const float farLookaheadDistanceSqr = farLookaheadDistance * farLookaheadDistance;

    /// <summary>
    /// About 120 m squared (119.7^2) between near and far targets; beyond this the targets are
    /// re-seeded near the car.
    /// </summary>
    private const float resetIfLookaheadDistanceSqrExceeds =
        14336f; // NpcOvertakers tend to get confused going towards the centre of circular tracks if they end up this far behind.

    public RacingLineSet RacingLines;
    public LapProgressWatcher PlayerCar;

    public float SkillVsOtherNpcsInThisRace; // Determines the maximum speed for this NPC

    public float SkillVsPlayer; // 0 = keep distance from player to match exactly

    // 0 would not lose control. 1 would, each turn, deliberately lose control if only 1 lap ahead of the player (losing control but not losing much/any time in the case of NPCs not quite as fast and the player managing to stay in front.
    public float ProbabilityOfDeliberatelyLosingControl;

    [HideInInspector] public NpcDrivingMode DrivingMode;

    // Cached
    private LapProgressWatcher lapProgressWatcher;
    private RankAndLapReadouts rankAndLapReadouts;
    private RacingLine currentRacingLine;
    private int nearTargetIndex;
    private int farTargetIndex;

    private bool attemptingDrift;
    private bool hasSkiddedDuringCurrentDrift;
    private Transform carTransform;
    private CarScript carScript;
    private Rigidbody carRigidbody;
    private bool isFadingInSpeedAdjustment = true;
    private Vector2 collisionAvoidancePositionDelta;

    // Setup
    private float maxSpeed;
    private float desiredLapsAheadOfPlayer;
    private float startDriftsIfDriftCriterionIsAbove;
    private float stopDriftsIfAngleIsBelow;
    private float driftOversteerAmount;

    // Cached
    private float numLapsAheadOfTarget;
    private bool hasConsideredDeliberatelyLosingControlOnThisTurn;
    private float deliberatelyLoseControlUntilTime;

    private RaceStartManager raceStartManagerOrNull;
    private float reactionTimeDelayWhenRaceStarts;
    private bool hasNotYetRealisedRaceHasStarted = true;

    public override void Init(CarScript car)
    {
        currentRacingLine = RacingLines.ChooseRandomRacingLine();
        carScript = car;
        carTransform = car.transform;
        carRigidbody = car.GetComponent<Rigidbody>();
        lapProgressWatcher = car.LapProgressWatcher;
        rankAndLapReadouts = FindObjectOfType<RankAndLapReadouts>();

        maxSpeed = Mathf.Lerp(0.85f, 1.15f, SkillVsOtherNpcsInThisRace);
        // Positive skill aims up to 0.15 laps ahead of the player, negative up to 0.2 laps behind;
        // for example SkillVsPlayer = -1 targets 0.2 laps behind.
        desiredLapsAheadOfPlayer = SkillVsPlayer > 0 ?
            0.15f * SkillVsPlayer : 0.2f * SkillVsPlayer;
        // NpcOvertakers have an aggressive style, so it's nice that they never get too far ahead/behind. But, NpcWanderers can be a bit more leisurely, so we'd rather they not try to catch the player up until they're at least half a lap ahead, or just over half a lap behind.
        startDriftsIfDriftCriterionIsAbove = EstimateDriftStartCriterion(car);
        stopDriftsIfAngleIsBelow = 11;
        driftOversteerAmount = 0.2f;

        // Picks the starting waypoints; needs currentRacingLine and carTransform, so it must
        // follow their assignment.
        Reset();

        // Collision avoidance is only scheduled when rank readouts exist, since
        // UpdateCollisionAvoidance reads them without a null check.
        if (rankAndLapReadouts != null)
        {
            // Bandaid solution - unity space physx-powered simulation is not particularly amenable to AI prediction, turns out. So, the NpcOvertakers don't do a particularly great job.
            // They try to shortcut to get ahead of the player car, which can result in them crashing into it, but they end up where they expect
            this.ScheduleRepeating("UpdateCollisionAvoidance", 0.2f); 
        }

        lapProgressWatcher.OnMovedForRespawn(Reset);

        raceStartManagerOrNull = FindObjectOfType<RaceStartManager>();
        if (raceStartManagerOrNull != null)
        {
            // Mean reaction delay falls from 0.4 s at SkillVsPlayer = -1 to 0.1 s at 1, with 0.08
            // s spread.
            var meanReactionDelaySeconds = Mathf.Lerp(MaxSpeedAdjustmentProportion, 0.1f, (SkillVsPlayer + 1) / 2);
            reactionTimeDelayWhenRaceStarts = NumericUtils.ThreadUnsafeRandomNormallyDistributed(meanReactionDelaySeconds, 0.08f); // > 0.2f seems not to break anything, but yields unrealistically uniform starts
            hasNotYetRealisedRaceHasStarted = true;
        }
        else
        {
            hasNotYetRealisedRaceHasStarted = false;
        }
    }

    private static float EstimateDriftStartCriterion(CarScript car)
    {
        // Ratio of lateral friction force to body mass; the quadratic below is smallest (1000)
        // when the ratio is 8.
        var wheelMass =
            car.CarTypeConfig.WheelMaxLateralFrictionForce /
            car.GetComponent<Rigidbody>().mass; // Lateral friction force currently equals total wheel mass
        var wheelMassSqr = wheelMass * wheelMass;
        var criterion = 50 * wheelMassSqr - 800 * wheelMass + 4200; // Tuned to yield the desired NPC behaviour
        return criterion;
    }

    // Returns 0 if we just want to turn the wheels (if any), -1 if reversing, 1 if accelerating forwards
    public override float GetDriveDirection()
    {
        if (hasNotYetRealisedRaceHasStarted)
        {
            if (raceStartManagerOrNull.RaceHasStarted)
            {
                var timeSinceRaceStart = ReplayRecorder.TimeExcludingReplays - raceStartManagerOrNull.RaceStartTimestamp;
                if (timeSinceRaceStart > reactionTimeDelayWhenRaceStarts) // Allow human reaction time
                {
                    hasNotYetRealisedRaceHasStarted = false;
                }
            }
            return 0;
        }

        var lapsAheadOfPlayer = lapProgressWatcher.TotalRaceProgress - PlayerCar.TotalRaceProgress;

        numLapsAheadOfTarget = lapsAheadOfPlayer - desiredLapsAheadOfPlayer;

        // The adjustment saturates at 0.05 laps from target; for example 0.025 laps ahead gives
        // 0.5 * 0.4 = 0.2, so speed is 80% of maxSpeed.
        var targetSpeedAdjustmentProportion =
            Mathf.Clamp(numLapsAheadOfTarget * 20, -1f, 1f) * MaxSpeedAdjustmentProportion;

        if (isFadingInSpeedAdjustment)
        {
            targetSpeedAdjustmentProportion = GetFadedSpeedAdjustmentProportion(targetSpeedAdjustmentProportion);
        }

        var actualSpeed = maxSpeed * (1 - targetSpeedAdjustmentProportion);

        return actualSpeed;
    }

    /// <summary>
    /// Suppresses catch-up for the first 3 s after the start, then ramps it in linearly over 12 s;
    /// once almost complete the fade is switched off for good.
    /// </summary>
    private float GetFadedSpeedAdjustmentProportion(float targetSpeedAdjustmentProportion)
    {
        // Starts at 0 and fades in to desired speed in the first 15 seconds
        var raceStartManager = lapProgressWatcher.RaceStartManager;
        if (raceStartManager != null && raceStartManager.RaceHasStarted)
        {
            var timeSinceRaceStart = ReplayRecorder.TimeExcludingReplays -
                                     raceStartManager.RaceStartTimestamp;
            var slowdownPeriodSeconds = 12f;
            var lerpValue = (timeSinceRaceStart - 3f) / slowdownPeriodSeconds;
            var lerpValueClamped = Mathf.Clamp01(lerpValue);
            if (lerpValueClamped >= 0.99f)
            {
                isFadingInSpeedAdjustment = false;
            }
            return targetSpeedAdjustmentProportion * lerpValueClamped;
        }
        return targetSpeedAdjustmentProportion;
    }

    public override void Reset()
    {
        SeekNearbyWaypoint();
    }

    public override float GetDesiredWorldAngle()
    {
        var position = carTransform.position;
        var positionInPlane = new Vector2(position.x, position.z);
        // Widens waypoint acceptance with speed but never below 20% of the base radius; at about
        // 55 m/s the full radius applies.
        var proportionalSpeed = Mathf.Max(0.2f, carRigidbody.velocity.sqrMagnitude / 3000f);
        var carWorldAngle = Mathf.Atan2(carRigidbody.velocity.x, carRigidbody.velocity.z) * Mathf.Rad2Deg;
        float worldAnglePriorToCorrectionIfAtSlaloms;

        var waypoints = currentRacingLine.Waypoints;
        Vector2 currentNearTarget = waypoints[nearTargetIndex] + collisionAvoidancePositionDelta;
        Vector2 deltaToNear = currentNearTarget - positionInPlane;
        var nearTargetWorldAngle = Mathf.Atan2(deltaToNear.x, deltaToNear.y) * Mathf.Rad2Deg;
        // Targets stop advancing at MaxNpcTargetWaypointIndex, which keeps the car from running
        // ahead of the waypoint limit the watcher sets.
        if (deltaToNear.sqrMagnitude < nearLookaheadDistanceSqr * proportionalSpeed &&
            nearTargetIndex != lapProgressWatcher.MaxNpcTargetWaypointIndex)
        {
            nearTargetIndex = (nearTargetIndex + 1) % currentRacingLine.NumWaypoints;
        }

        var currentFarTarget = waypoints[farTargetIndex] + collisionAvoidancePositionDelta;
        var deltaToFocus = currentFarTarget - positionInPlane;
        var focusTargetWorldAngle = Mathf.Atan2(deltaToFocus.x, deltaToFocus.y) * Mathf.Rad2Deg;
        if (deltaToFocus.sqrMagnitude < farLookaheadDistanceSqr * proportionalSpeed &&
            farTargetIndex != lapProgressWatcher.MaxNpcTargetWaypointIndex)
        {
            farTargetIndex = (farTargetIndex + 1) % currentRacingLine.NumWaypoints;
        }

        if (attemptingDrift)
        {
            // Signed shortest turn from current velocity heading to the far target, in -180..180.
            var distanceFromDesiredDrift = SubtractAngle(focusTargetWorldAngle, carWorldAngle);

            if (hasSkiddedDuringCurrentDrift)
            {
                // If intentionally steering back to drive, reduce to previous level
                worldAnglePriorToCorrectionIfAtSlaloms =
                    focusTargetWorldAngle - driftOversteerAmount * distanceFromDesiredDrift;
            }
            else
            {
                worldAnglePriorToCorrectionIfAtSlaloms =
                    focusTargetWorldAngle + driftOversteerAmount * distanceFromDesiredDrift;

                // More than 3.5 wheels' worth of skid counts as a drift actually started; the
                // steering then switches from overshooting to easing back.
                if (carScript.NumWheelsSkiddingAsProportions > 3.5f)
                {
                    // Once it has started skidding, we can start oversteering in to reach the next corner
                    hasSkiddedDuringCurrentDrift = true;
                }
            }

            // Once heading is within 11 degrees of the far target the drift ends and the near
            // target jumps forward, so the car does not steer back toward waypoints it passed.
            if (Mathf.Abs(distanceFromDesiredDrift) < stopDriftsIfAngleIsBelow)
            {
                // Now focus on the far target
                nearTargetIndex = farTargetIndex;
                attemptingDrift = false;
                hasSkiddedDuringCurrentDrift = false;
                hasConsideredDeliberatelyLosingControlOnThisTurn = false;
            }

            if (attemptingDrift && ProbabilityOfDeliberatelyLosingControl > 0 && !hasConsideredDeliberatelyLosingControlOnThisTurn)
            {
                hasConsideredDeliberatelyLosingControlOnThisTurn = true;

                // Deliberate loss of control is only rolled once per turn and only while ahead of
                // the target lead, so it never costs a trailing opponent.
                if (numLapsAheadOfTarget > 0)
                {
                    var diceRoll = Random.Range(0f, 1f);
                    if (diceRoll < ProbabilityOfDeliberatelyLosingControl)
                    {
                        deliberatelyLoseControlUntilTime = ReplayRecorder.TimeExcludingReplays + 1;
                    }
                }
            }
        }
        else
        {
            worldAnglePriorToCorrectionIfAtSlaloms = nearTargetWorldAngle;
            var distanceFromDesiredDrift = SubtractAngle(focusTargetWorldAngle, nearTargetWorldAngle);
            // If aiming to reach the target quite directly, keep this up, but once predicted drift angle
            // is at least the following (which happens at speed and amount forming the criterion startDriftsIfDriftCriterionIsAbove, we allow
            // the loop to exit this if block and start steering in a way that will drift
            var driftCriterionActual = Mathf.Abs(distanceFromDesiredDrift) * carRigidbody.velocity.magnitude;
            if (driftCriterionActual > startDriftsIfDriftCriterionIsAbove)
            {
                attemptingDrift = true;
            }
        }

        // Sometimes the NpcOvertakers don't optimally follow the racing line, and then get ahead of themselves, slowing down and off-roading towards the inside of even round tracks.
        // Why dunno, when everything seems like such a perfect radius... ?
        // & resetting that way gives the feel of something exciting happening all the time, and doesn't break anything.
        if ((currentFarTarget - currentNearTarget).sqrMagnitude > resetIfLookaheadDistanceSqrExceeds)
        {
            SeekNearbyWaypoint();
        }

        // If NPC losing control on this turn
        if (deliberatelyLoseControlUntilTime != 0)
        {
            // Steers 90 degrees off for one second toward the turn side, then clears the timer; 0
            // means no wipeout is pending.
            if (deliberatelyLoseControlUntilTime > ReplayRecorder.TimeExcludingReplays)
            {
                var distanceFromDeliberateWipeOut =
                    SubtractAngle(focusTargetWorldAngle, carWorldAngle);
                worldAnglePriorToCorrectionIfAtSlaloms +=
                    90 * Mathf.Sign(distanceFromDeliberateWipeOut); // Going sideways at start will certainly put them into a wipeout, hopefully with some possibility of controlled recovery thereafter
            }
            else
            {
                deliberatelyLoseControlUntilTime = 0;
            }
        }

        return worldAnglePriorToCorrectionIfAtSlaloms;
    }

    public override bool IsAllowingMovement()
    {
        return true;
    }

    /// <summary>
    /// For example end 10, start 350 gives 20; end 350, start 10 gives -20.
    /// </summary>
    private static float SubtractAngle(float end, float start) // Where start + return = end [MODULO 360]
    {
        var modulo360 = Mathf.Repeat(end - start, 360);
        return modulo360 > 180 ? modulo360 - 360 : modulo360;
    }

    private void SeekNearbyWaypoint()
    {
        var closestPointIndex = currentRacingLine.FindClosestWaypoint(carTransform.position);
        // Each waypoint is 4 m apart, so this skips 4 waypoints (16 m) ahead of the closest,
        // wrapping past the end of the line.
        var lookaheadIndex = (closestPointIndex + Mathf.FloorToInt(lookaheadDistanceAfterReset / 4f)) %
                             currentRacingLine.NumWaypoints;

        SeekWaypoint(lookaheadIndex);
    }

    private void SeekWaypoint(int index)
    {
        nearTargetIndex = farTargetIndex = index;
    }

    public override void SetRespawnAvailability(bool isAvailable)
    {
        if (isAvailable)
        {
            if (DrivingMode == NpcDrivingMode.JustGoAroundTrack)
            {
                var speedSqr = carRigidbody.velocity.sqrMagnitude;
                // 4 is in (m/s)^2, i.e. below 2 m/s.
                if (speedSqr > 4)
                {
                    // Don't respawn until stopped, since otherwise it'll just look really unnatural if they're available for respawn and they aren't yet slowing
                    // Hardly ever matters anyway
                    return; // bail
                }
            }
            carScript.CarRespawner.RespawnNow();
        }
    }

    private void UpdateCollisionAvoidance()
    {
        collisionAvoidancePositionDelta = Vector2.zero;

        var currentRank = lapProgressWatcher.CurrentRankZeroBased;
        var carsSortedByRank = rankAndLapReadouts.AllCarsSortedByRank;
        if (currentRank < carsSortedByRank.Length)
        {
            var carBefore = currentRank > 0 ? carsSortedByRank[currentRank - 1] : null;
            // carAfter is always null here, so only the car ranked immediately ahead is ever
            // considered.
            var carAfter = null as LapProgressWatcher;

            if (carBefore == null)
            {
                if (carAfter == null)
                {
                    return;
                }
                collisionAvoidancePositionDelta = GetCollisionAvoidancePositionDelta(carAfter, lapProgressWatcher, false);
                return;
            }

            if (carAfter == null)
            {
                collisionAvoidancePositionDelta = GetCollisionAvoidancePositionDelta(lapProgressWatcher, carBefore, true);
                return;
            }

            var sqrDistanceFromBefore = (carTransform.position - carBefore.carTransform.position).sqrMagnitude;
            var sqrDistanceFromAfter = (carTransform.position - carAfter.carTransform.position).sqrMagnitude;
            if (sqrDistanceFromBefore < sqrDistanceFromAfter)
            {
                collisionAvoidancePositionDelta = GetCollisionAvoidancePositionDelta(lapProgressWatcher, carBefore, true);
            }
            else
            {
                collisionAvoidancePositionDelta = GetCollisionAvoidancePositionDelta(carAfter, lapProgressWatcher, false);
            }
        }
    }

    /// <summary>
    /// Predicts the time of closest approach from relative velocity, with the own velocity boosted
    /// by 1.2 as if overtaking. If within 10 s the cars come within 20 m, returns a waypoint
    /// offset: a fixed 5 m away from the other car, or 1.5 times the gap.
    /// </summary>
    private static Vector2 GetCollisionAvoidancePositionDelta(LapProgressWatcher selfCar, LapProgressWatcher carToOvertake, bool aimToAvoid)
    {
        var timeAdjustment = 1.2f;
        var carVelocity = selfCar.CarRigidbody.velocity * timeAdjustment;
        var otherCarVelocity = carToOvertake.CarRigidbody.velocity;

        var relativeVelocity = carVelocity - otherCarVelocity;
        var relativePosition = carToOvertake.carTransform.position - selfCar.carTransform.position;

        var sqrMagnitude = relativeVelocity.sqrMagnitude;
        if (sqrMagnitude > 0.01f)
        {
            // Projection of relative position onto relative velocity, in seconds; the 0.01 guard
            // above avoids dividing by near zero.
            float time = Vector3.Dot(relativeVelocity, relativePosition) / sqrMagnitude;
            if (time > 0 && time < 10)
            {
                var hitPosition = selfCar.carTransform.position + selfCar.CarRigidbody.velocity * time;
                var otherHitPosition = carToOvertake.carTransform.position + carToOvertake.CarRigidbody.velocity * time;

                var hitDelta = hitPosition - otherHitPosition;

                var distanceSqr = hitDelta.sqrMagnitude;
                if (distanceSqr < 20 * 20)
                {
                    var hitDeltaXZ = new Vector2(hitDelta.x, hitDelta.z);
                    if (aimToAvoid)
                    {
                        var avoidOffsetMetres = 5;
                        return hitDeltaXZ.normalized * avoidOffsetMetres;
                    }
                    else
                    {
                        var gapMultiplier = 1.5f;
                        return hitDeltaXZ * gapMultiplier;
                    }
                }
            }
        }
        return Vector2.zero;
    }
}
