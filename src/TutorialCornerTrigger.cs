/*
 * Marks a tutorial corner. After Init, if WarningMessage is set, it checks every 0.3 s and fires
 * the warning callback once. That happens when the player car is near the track, moving fast, and
 * on a straight path that passes inside the trigger sphere within WarnAtTMinusSeconds. Entering
 * and leaving the sphere separately sets the static CurrentEagerSteeringGuidanceTrigger.
 * GetSteeringGuidanceMessageOrNull hands out SteeringMessage once, when the steering angle goes
 * far enough in the configured direction.
 */
using UnityEngine;

[RequireComponent(typeof(SphereCollider))]
public class TutorialCornerTrigger : MonoBehaviour {
	private const float OnlyTriggerWhenWithinDistanceFromTrack = 12f;
	private const float OnlyTriggerWhenPlayerVelocityExceeds = 26.8224f;
	/// <summary>
	/// The squared values, 12² and 26.8224², are the ones compared, so no square root is taken.
	/// </summary>
	private const float OnlyTriggerWhenWithinDistanceFromTrackSqr = 144f;
	private const float OnlyTriggerWhenPlayerVelocitySqrExceeds = 719.4411f;
	public string WarningMessage;
	public float WarnAtTMinusSeconds = 3f;
	public bool IsEagerSteeringGuidanceZone;
	public float SteeringMessageMinDirectedAngle;
	public string SteeringMessage;
	private Vector2 selfPosition2D;
	private Transform playerCarTransform;
	private Rigidbody playerCarRigidbody;
	private LapProgressWatcher playerLapProgressWatcher;
	public static TutorialCornerTrigger CurrentEagerSteeringGuidanceTrigger { get; private set; }

	private bool hasWarned;
	private float triggerRadius;
	private System.Action<string> onWarningCallback;

	public void Init(CarScript playerCar, System.Action<string> onWarningCallback) {
		this.selfPosition2D = new Vector2(transform.position.x, transform.position.z);
		this.playerCarTransform = playerCar.transform;
		this.playerCarRigidbody = playerCar.GetComponent<Rigidbody>();
		this.playerLapProgressWatcher = playerCar.LapProgressWatcher;
		this.onWarningCallback = onWarningCallback;
		this.triggerRadius = GetComponent<SphereCollider>().radius;
		if (!string.IsNullOrEmpty(this.WarningMessage)) {
			this.ScheduleRepeating("IssueWarningIfApproaching", 0.3f);
		}
	}

	public string GetSteeringGuidanceMessageOrNull(float deltaAngle) {
		if (!string.IsNullOrEmpty(this.SteeringMessage)) {
			// The sign of SteeringMessageMinDirectedAngle picks the direction: with -30, a
			// deltaAngle of -35 matches and -20 does not; with 0 nothing matches.
			bool matchesSteeringDirection = this.SteeringMessageMinDirectedAngle < 0f && deltaAngle <= this.SteeringMessageMinDirectedAngle || 
					 this.SteeringMessageMinDirectedAngle > 0f && deltaAngle >= this.SteeringMessageMinDirectedAngle;
			if (matchesSteeringDirection) {
				string message = this.SteeringMessage;
				// Cleared so the message is returned at most once.
				this.SteeringMessage = null;
				return message;
			}
		}
		return null;
	}
		
	private void OnTriggerEnter(Collider other) {
		if (other.attachedRigidbody == this.playerCarRigidbody) {
			CurrentEagerSteeringGuidanceTrigger = this;
		}
	}

	private void OnTriggerExit(Collider other) {
		if (other.attachedRigidbody == this.playerCarRigidbody) {
			CurrentEagerSteeringGuidanceTrigger = null;
		}
	}

	private void IssueWarningIfApproaching() {
		// hasWarned makes the warning one-shot; the distance check uses the lap watcher's last
		// allowed waypoint, not this trigger.
		bool isNearTrackAndFast = !this.hasWarned && 
				 this.playerLapProgressWatcher.DistanceSqrToLastAllowedWaypoint < OnlyTriggerWhenWithinDistanceFromTrackSqr && 
				 this.playerCarRigidbody.velocity.sqrMagnitude > OnlyTriggerWhenPlayerVelocitySqrExceeds;
		if (isNearTrackAndFast) {
			Vector2 carPosition2D = new Vector2(this.playerCarTransform.position.x, this.playerCarTransform.position.z);
			Vector2 velocity = new Vector2(this.playerCarRigidbody.velocity.x, this.playerCarRigidbody.velocity.z);
			float timeOfMinDist;
			// Works in the x–z plane, treats the current velocity as a straight-line path, and
			// also returns the time at which the closest approach occurs.
			float distance = NumericUtils.MinDistFromTrajectoryToPoint(carPosition2D, velocity, this.selfPosition2D, out timeOfMinDist);
			if (
                distance < this.triggerRadius && 
				timeOfMinDist > 0f && 
				timeOfMinDist < this.WarnAtTMinusSeconds
            ) {
				this.hasWarned = true;
				this.onWarningCallback.Invoke(this.WarningMessage);
			}
		}
	}
}
