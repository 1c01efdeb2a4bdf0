/*
 * Drives rigidbody trucks around a spline on a repeating loop timed from the race clock. Start
 * finds each truck's starting distance along the spline and turns it into a time offset.
 * UpdateAllPositions works out where each truck should be and snaps it there on a discontinuity or
 * a large gap. Otherwise it pulls the truck there with a damped spring, and it repaints a truck
 * whenever that truck starts a new trip. FixedUpdate drives this from the replay recorder's race
 * time, except during replay playback.
 */
using UnityEngine;

[RequireComponent(typeof(DriveAlongSpline))]
public class TrucksManager : MonoBehaviour {
		private const int updateEveryNFixedUpdates     =     3;
		private const float springConst     =     10f;
		private const float instantMovementWhenOffsetSqrExceedsDistance     =     40000f;
		public Transform VehicleInstancesContainer;
		public float Speed;
		private DriveAlongSpline driveAlongSpline;
		private ReplayRecorder replayRecorder;
		private VehicleInstance[] vehicles;
		private float equilibriumSpringLength;
		private int callCount;
		/// <summary>
		/// With springConst 10 this is about -6.32; damping of -2√k times velocity makes the spring
		/// critically damped.
		/// </summary>
		private static float minusTwoTimesSqrtSpringConst = -2f * Mathf.Sqrt(springConst);
		
		private void Start() {
			driveAlongSpline = GetComponent<DriveAlongSpline>();
			Rigidbody[] vehicleBodies = VehicleInstancesContainer.GetComponentsInChildren<Rigidbody>();
			vehicles = new VehicleInstance[vehicleBodies.Length];
			driveAlongSpline.Spline.RefreshImmediately();
			for (int i = 0; i < vehicles.Length; i++) {
				// StartTimeOffset puts each truck at the spline point nearest its scene position
				// at race time zero; RefreshImmediately runs first so those spline lookups are
				// current.
				vehicles[i] = new VehicleInstance{
					Rigidbody = vehicleBodies[i],
					Transform = vehicleBodies[i].transform,
					CarPainter = vehicleBodies[i].GetComponentInChildren<CarPainter>(),
					StartTimeOffset = driveAlongSpline.Spline.TFToDistance(driveAlongSpline.Spline.GetNearestPointTF(vehicleBodies[i].transform.position)) / Speed,
					LastAppliedUpdatesForTripNumber = -1,
					InitialStyleNumber = UnityEngine.Random.Range(0, CarPaintStyle.KnownStyles.Length)
				};
				// Rotation is frozen against physics and gravity is off, so only the velocity set
				// in UpdateAllPositions and the explicit rotation writes move the truck.
				vehicles[i].Rigidbody.constraints = RigidbodyConstraints.FreezeRotation;
				vehicles[i].Rigidbody.useGravity = false;
			}
			// Chosen so the forward term cancels the damping at cruising speed: at velocity
			// Speed·forward, the net acceleration is zero only when the offset is zero. Speed 20
			// gives about 12.65.
			equilibriumSpringLength = 2f * Speed / Mathf.Sqrt(springConst);
			replayRecorder = FindObjectOfType<ReplayRecorder>();
		}

		private void FixedUpdate() {
			if (!replayRecorder.IsPlayingBack) {
				UpdateAllPositions(replayRecorder.TotalRecordingDurationSinceRaceStarted, discontinuity: false);
			}
		}

		public void UpdateAllPositions(float timeSinceRaceStarted, bool discontinuity) {
			callCount++;
			float truckStepDeltaTime = Time.fixedDeltaTime * updateEveryNFixedUpdates;
			float rotationLerpProportion = ExpTween.Proportion(truckStepDeltaTime, 0.1f);
			float totalDistance = driveAlongSpline.TotalDistance;
			for (int i = 0; i < vehicles.Length; i++) {
				// A vehicle is skipped on calls where i + callCount is a multiple of 3, so which
				// vehicles are skipped rotates; a discontinuity processes all of them.
				if (discontinuity || (i + callCount) % updateEveryNFixedUpdates != 0) {
					VehicleInstance vehicleInstance = vehicles[i];
					float vehicleTravelTime = timeSinceRaceStarted + vehicleInstance.StartTimeOffset;
					// Example: a travel time of 120 s at Speed 20 on a 1000-unit loop is 2400
					// units, which is trip 2 and 400 units into it.
					int tripNumber = Mathf.FloorToInt(vehicleTravelTime * Speed / totalDistance);
					if (tripNumber != vehicleInstance.LastAppliedUpdatesForTripNumber) {
						ApplyUpdatesForTripNumber(tripNumber, vehicleInstance);
					}
					Rigidbody rigidbody = vehicleInstance.Rigidbody;
					Transform tx = vehicleInstance.Transform;
					float distanceIntoTrip = vehicleTravelTime * Speed - ((float)tripNumber * totalDistance);
					DriveAlongSpline.MovementSnapshot movementSnapshot = driveAlongSpline.InterpolateDistance(distanceIntoTrip);
					Vector3 offsetToTarget = movementSnapshot.Position - tx.position;
					// A squared offset above 40000 means more than 200 units away, so the truck is
					// placed directly and its velocity cleared.
					if (discontinuity || offsetToTarget.sqrMagnitude > instantMovementWhenOffsetSqrExceedsDistance) {
						tx.position = movementSnapshot.Position;
						tx.rotation = movementSnapshot.Rotation;
						rigidbody.velocity = Vector3.zero;
					} else {
						Vector3 velocity = rigidbody.velocity;
						Vector3 targetForward = movementSnapshot.Rotation * Vector3.forward;
						Vector3 springAcceleration = (offsetToTarget + equilibriumSpringLength * targetForward) * springConst;
						Vector3 dampingAcceleration = velocity * minusTwoTimesSqrtSpringConst;
						Vector3 totalAcceleration = springAcceleration + dampingAcceleration;
						// Only the velocity changes here; physics integrates it into position.
						rigidbody.velocity = velocity + totalAcceleration * truckStepDeltaTime;
					}
					tx.rotation = Quaternion.Lerp(tx.rotation, movementSnapshot.Rotation, rotationLerpProportion);
				}
			}
		}

		private void ApplyUpdatesForTripNumber(int tripNumber, VehicleInstance vehicle) {
			vehicle.LastAppliedUpdatesForTripNumber = tripNumber;
			// The step of 1583 for each trip changes the colour every lap, and the modulo keeps
			// the index within KnownStyles (also for a trip before the race start, which counts
			// below zero).
			int styleIndex = (vehicle.InitialStyleNumber + tripNumber * 1583) % CarPaintStyle.KnownStyles.Length;
			// C# % keeps the sign of the left operand, e.g. -3 % 8 is -3, which this shifts to 5.
			if (styleIndex < 0) styleIndex += CarPaintStyle.KnownStyles.Length;
			vehicle.CarPainter.PaintStyle = CarPaintStyle.KnownStyles[styleIndex];
			vehicle.CarPainter.UpdateMeshColor();
		}

		/// <summary>
		/// This is a class, so the copies taken in UpdateAllPositions and ApplyUpdatesForTripNumber
		/// refer to the array's entries and their changes persist.
		/// </summary>
		private class VehicleInstance {
			public Rigidbody Rigidbody;
			public Transform Transform;
			public CarPainter CarPainter;
			public float StartTimeOffset;
			/// <summary>
			/// Starts at -1, so any other trip number applies a paint style on a vehicle's first
			/// processed step.
			/// </summary>
			public int LastAppliedUpdatesForTripNumber;
			public int InitialStyleNumber;
		}
}
