/*
 * Drives one wheel on top of a WheelCollider. Each physics step it applies sideways friction,
 * drive force, standstill friction and anti-roll force to the car's Rigidbody, derives skid
 * proportion and spin rate, and plays a sound on landing. Each frame it spins and steers the wheel
 * mesh while the car is on screen. During replay scrubbing it adds no forces and estimates spin
 * from how far the wheel moved.
 */
using System;
using UnityEngine;

public class WheelScript : MonoBehaviour
{
	private const float TinyValue = 0.0001f;
	private const float MeshSteerExaggeration = 2f; // Turns it look more realistic, as the car turns a lot faster than in real life
	private const float MeshSteerSmoothingHalflife = 0.05f;
	private const float MaxMeshSteerAngle = 30f;
	private const float MaxRotationalSpeed = 1620;

	public bool DoesSteer;
	public Transform AxlePartner;
	[HideInInspector] public float SteerAngle;
	[HideInInspector] public float DriveForce;
	internal Transform wheelTransform;

	private CarScript carScript;
	private MeshFilter wheelMesh;
	private CarTypeConfig carTypeConfig;
	private Rigidbody carBody;
	private Transform wheelMeshTransform;
	private WheelSide Side;
	private WheelScript axlePartnerWheelScript;
	private SkidMeshMaker skidEmitter;
	private CollisionSounds collisionSounds;
	private float rotationalVelocity;
	private float wheelCircumferenceOver360;
	private float meshRotationAngle;
	private float meshSteerAngle;
	private WheelCollider wheelCollider;
	private float wheelMeshZRotation;
	private ReplayRecorder replayRecorder;
	private Vector3 previousPositionDuringScrubbing;

	public bool IsGrounded { get; private set; }
	public float SkidProportion { get; private set; }

	public void WillRespawnNow () {
		// Don't allow skid emission for one frame, so that the ignoring of transform position changes doesn't account
		// for the movement when calculating how fast we should be moving
		skidEmitter.Emit = false;
	}

	public Vector3 GetCurrentGroundContactWorldPosition()
	{
		return wheelMeshTransform.position - wheelTransform.up * carTypeConfig.WheelRadius;
	}

	private void Start()
	{
		wheelMesh = GetComponentInChildren<MeshFilter>();
		wheelMeshTransform = wheelMesh.transform;
		wheelMeshZRotation = wheelMeshTransform.localRotation.eulerAngles.z;
		carTypeConfig = transform.GetComponentInClosest <CarTypeConfig>();
		replayRecorder = (ReplayRecorder)FindObjectOfType(typeof(ReplayRecorder));
		wheelCollider = GetComponent <WheelCollider>();
		wheelCollider.motorTorque = TinyValue; // Prevents the inspector saying the Wheel isn't doing anything useful
		wheelTransform = transform;
		carScript = wheelTransform.GetComponentInClosest<CarScript>();
		carBody = wheelTransform.GetComponentInClosest<Rigidbody>();
		skidEmitter = GetComponentInChildren <SkidMeshMaker>();
		collisionSounds = carScript.GetComponentInChildren<CollisionSounds>();
		// Metres per degree of rotation; e.g. radius 0.35 gives about 0.0061, so 10 m/s is about
		// 1637 deg/s, clamped to 1620.
		wheelCircumferenceOver360 = 2 * Mathf.PI * carTypeConfig.WheelRadius / 360;
		// A wheel whose local x is below its partner's is labelled Right, otherwise Left.
		Side = wheelTransform.localPosition.x < AxlePartner.localPosition.x ?
			WheelSide.Right : WheelSide.Left;
		axlePartnerWheelScript = AxlePartner.GetComponent <WheelScript>();
	}

	private void Update()
	{
		if (carScript.IsOnScreen) {
			meshRotationAngle -= rotationalVelocity * Time.deltaTime;
			// Target steer is doubled and clamped to ±30°, then eased toward with a 0.05 s
			// half-life; SteerAngle 20 aims at 30.
			meshSteerAngle = ExpTween.Next (meshSteerAngle, Mathf.Clamp (SteerAngle * MeshSteerExaggeration, -MaxMeshSteerAngle, MaxMeshSteerAngle), Time.deltaTime, MeshSteerSmoothingHalflife);
			wheelMeshTransform.localRotation = Quaternion.Euler (meshRotationAngle, meshSteerAngle, wheelMeshZRotation);
		}
	}

	private void FixedUpdate()
	{
		bool wasGroundedLastFrame = this.IsGrounded;
		this.IsGrounded = wheelCollider.isGrounded;

		WheelHit wheelHit;
		// The landing sound plays only on the step the wheel goes from airborne to grounded, and
		// only if a ground hit is returned.
		if (!wasGroundedLastFrame && this.IsGrounded && wheelCollider.GetGroundHit (out wheelHit)) {
			collisionSounds.PlaySoundForWheelCollision(wheelHit);
		}

		ApplyDriveForceAndFriction();
		skidEmitter.Emit = carScript.IsNearVisually && (SkidProportion > 0);
		bool doesNotSteer = Mathf.Abs(SteerAngle) < TinyValue;
		wheelCollider.steerAngle = doesNotSteer ? 0 : SteerAngle;
	}

	private void ApplyDriveForceAndFriction()
	{
		if (IsGrounded)
		{
			Vector3 wheelRight;
			if (DoesSteer) {
				// Local right (1,0,0) is rotated about local up by SteerAngle; forward is then
				// perpendicular to it and to wheel up.
				float steerAngleRads = SteerAngle * Mathf.Deg2Rad;
				wheelRight = wheelTransform.TransformDirection (new Vector3(Mathf.Cos(steerAngleRads), 0, -Mathf.Sin(steerAngleRads)));
			} else {
				wheelRight = wheelTransform.right;
			}

			Vector3 wheelForward = -Vector3.Cross (wheelRight, wheelTransform.up);
			ApplyLateralFriction (wheelForward, wheelRight);
			// Standstill friction applies only when no drive force is requested and the car allows
			// adding forces.
			if (this.DriveForce != 0) {
				carBody.AddForceAtPosition (wheelForward * this.DriveForce, wheelTransform.position);
			} else if (carScript.AllowAddingForces) {
				ApplyStandstillFriction ();
			}
		} else {
			// rotationalVelocity keeps its last value while airborne.
			this.SkidProportion = 0;
		}
	}

	private void ApplyLateralFriction(Vector3 wheelForward, Vector3 wheelRight)
	{
		if (replayRecorder != null && replayRecorder.IsScrubbingTimeline) {
			// When scrubbing the timeline, set rotationalVelocity based on distance travelled vs time passed (assumes scrubbing is done in FixedDeltaTimes)
			Vector3 estimatedMetersPerSecondVelocity = (wheelTransform.position - previousPositionDuringScrubbing) / replayRecorder.ScrubbingFixedDeltaTime;
			float forwardVelocity = Vector3.Dot (wheelForward, estimatedMetersPerSecondVelocity);
			rotationalVelocity = Mathf.Clamp (forwardVelocity / wheelCircumferenceOver360, -MaxRotationalSpeed, MaxRotationalSpeed);
			previousPositionDuringScrubbing = wheelTransform.position;
			SkidProportion = 0;
		} else {
			Vector3 pointVelocity = carBody.GetPointVelocity (wheelTransform.position);
			float forwardVelocity = Vector3.Dot (wheelForward, pointVelocity);
			float sidewaysVelocity = Vector3.Dot (wheelRight, pointVelocity);
			float sidewaysFrictionForce = sidewaysVelocity * carTypeConfig.WheelLateralFrictionForcePerUnitSpeed;
			float sidewaysFrictionForceClamped = Mathf.Clamp (sidewaysFrictionForce, -carTypeConfig.WheelMaxLateralFrictionForce, carTypeConfig.WheelMaxLateralFrictionForce);
			bool allowAddingForces = carScript.AllowAddingForces;
			if (allowAddingForces) {
				carBody.AddForceAtPosition (-wheelRight * sidewaysFrictionForceClamped, wheelTransform.position);
			}
			// Skid is the uncapped friction's excess over the cap, relative to it: cap 1000,
			// uncapped 1500 gives 0.5; 2000 or more gives 1.
			SkidProportion = Mathf.Clamp01 ((sidewaysFrictionForce - sidewaysFrictionForceClamped) / sidewaysFrictionForceClamped);
			rotationalVelocity = Mathf.Clamp (forwardVelocity / wheelCircumferenceOver360, -MaxRotationalSpeed, MaxRotationalSpeed);

			// Apply any anti-roll force
			if (allowAddingForces && axlePartnerWheelScript.IsGrounded) {
				// Pushes the partner down along its up axis when the friction sign matches this
				// side: positive for Left, negative for Right.
				if ((Side == WheelSide.Left && sidewaysFrictionForceClamped > 0) || 
					(Side == WheelSide.Right && sidewaysFrictionForceClamped < 0))
				{ 
					carBody.AddForceAtPosition (-AxlePartner.up * Math.Abs(sidewaysFrictionForceClamped) * carTypeConfig.WheelAntiRollProportion, AxlePartner.position);
				}
			}
		}
	}

	// Without this, the car rolls down slopes even while you hold the pedal to the metal
	private void ApplyStandstillFriction()
	{
		Vector3 pointVelocity = carBody.GetPointVelocity (wheelTransform.position);
		Vector3 velocityOnGroundPlane = Vector3.ProjectOnPlane (pointVelocity, wheelTransform.up);
		// A fixed-size force opposes in-plane velocity whatever the speed; zero velocity
		// normalises to zero, giving no force.
		Vector3 friction = -carTypeConfig.WheelStandstillFrictionForce * velocityOnGroundPlane.normalized;

		if (carScript.PreventSteering) {
			// If we're stopping the car just to show its name, apply a little extra friction to counteract any slopes
			friction *= 10;
		}

		carBody.AddForceAtPosition(friction, wheelTransform.position);
	}
}
