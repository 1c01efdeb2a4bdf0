/*
 * Every 125 ms, re-sorts all CarScript instances, ghosts included, by distance from the player
 * car. Each car is then flagged as on screen, near audibly and near visually. Init must run first:
 * it caches the player transform, the camera and the car array, then schedules RefreshAll. Because
 * the sort uses a static comparison, the player transform is parked in a static field only for the
 * sort. Inactive cars sort after active ones.
 */
using System;
using UnityEngine;

public class MonitorNearestCars : MonoBehaviour {

	private const float AlwaysConsiderOnScreenWhenWithinDistToCamera = 20;
	private const float AlwaysConsiderOnScreenWhenWithinDistToCameraSqr = AlwaysConsiderOnScreenWhenWithinDistToCamera * AlwaysConsiderOnScreenWhenWithinDistToCamera;
	private const float UpdateIntervalMs = 125;
	private const int MaxCarsConsideredCloseVisually = 3;
	private const int MaxCarsConsideredCloseAudibly = 3;
	private const float MaxDistanceForBeingCloseAudibly = 80;
	private const float MaxDistanceForBeingCloseAudiblySqr = MaxDistanceForBeingCloseAudibly * MaxDistanceForBeingCloseAudibly;
	private const float MaxDistanceForBeingCloseVisually = 100;
	
	private Transform compareDistancesTo;
	private static Transform compareDistancesToStatic;
	private CarScript[] carsByDistanceIncludingGhosts;
	private Comparison<CarScript> compareByDistance;
	private Camera mainCamera;
	private Transform mainCameraTransform;

	public CarScript[] CarsByDistanceIncludingGhosts { get { return carsByDistanceIncludingGhosts; } }

	public void Init() {

		SceneSetup setup = (SceneSetup)FindObjectOfType(typeof(SceneSetup));
		compareByDistance = CompareCarsByDistance;
		compareDistancesTo = setup.PlayerCar.GetComponent<Transform>();
		carsByDistanceIncludingGhosts = (CarScript[])FindObjectsOfType(typeof(CarScript));
		mainCamera = Camera.main;
		mainCameraTransform = mainCamera.transform;

		this.ScheduleRepeating ("RefreshAll", UpdateIntervalMs / 1000);
	}

	private void RefreshAll() {
		
		compareDistancesToStatic = compareDistancesTo;
		
		Array.Sort (carsByDistanceIncludingGhosts, compareByDistance);
		
		compareDistancesToStatic = null;
		
		// Mark which ones are close visually
		int remainingCloseVisuallySlots = MaxCarsConsideredCloseVisually;
		// Audible closeness stops at the first car beyond 80 m or at the fourth car, whichever
		// comes first, and every later car is marked not audible. For example, sorted distances 0,
		// 30, 50, 60 m leave the first three audible and the fourth cut by the count limit.
		bool checkingAudibleClosenessNextItem = true;
		bool playerCarIsAudiblyClose = true;
		Vector3 playerCarPosition = compareDistancesTo.position;
		for (int i = 0; i < carsByDistanceIncludingGhosts.Length; i++) {

			float sqrDistance;
			CarScript car = carsByDistanceIncludingGhosts[i];
			
			if (checkingAudibleClosenessNextItem) {
				if (i >= MaxCarsConsideredCloseAudibly) {
					car.IsNearAudibly = false;
					checkingAudibleClosenessNextItem = false;
				} else {
					sqrDistance = (car.carTransform.position - playerCarPosition).sqrMagnitude;
					bool isAudiblyClose = sqrDistance < MaxDistanceForBeingCloseAudiblySqr;
					car.IsNearAudibly = isAudiblyClose;

					if (!isAudiblyClose) {
						checkingAudibleClosenessNextItem = false;
					}
				}
			} else {
				car.IsNearAudibly = false;
			}
			
			car.IsOnScreen = car.IsPlayerCar || IsOnScreen(car.carTransform.position);
			
			// Only the first three cars in distance order that count as on screen are near
			// visually; the player car always counts and, at distance zero, normally sorts first.
			if (remainingCloseVisuallySlots > 0 && (car.IsPlayerCar || car.IsOnScreen)) {
				car.IsNearVisually = true;
				remainingCloseVisuallySlots--;
			} else {
				car.IsNearVisually = false;
			}
		}
	}

	private bool IsOnScreen(Vector3 worldPosition) {
		float sqrDistToCamera = (mainCameraTransform.position - worldPosition).sqrMagnitude;
		// Cars within 20 m of the camera count as on screen even outside the viewport, e.g. just
		// behind it.
		if (sqrDistToCamera < AlwaysConsiderOnScreenWhenWithinDistToCameraSqr) {
			return true;
		}

		Vector3 viewportPosition = mainCamera.WorldToViewportPoint(worldPosition);
		// Viewport x and y must lie strictly inside 0..1 and depth z between -5 and 100.
		return viewportPosition.x > 0 && viewportPosition.x < 1 && viewportPosition.y > 0 && viewportPosition.y < 1 && viewportPosition.z > -5 && viewportPosition.z < MaxDistanceForBeingCloseVisually ;
	}

	private static int CompareCarsByDistance(CarScript a, CarScript b) {
		// Active cars sort before inactive ones; two inactive cars fall through to the distance
		// comparison.
		if (!a.gameObject.activeSelf && b.gameObject.activeSelf) {
			return 1;
		}
		if (!b.gameObject.activeSelf && a.gameObject.activeSelf) {
			return -1;
		}
		
		Vector3 compareTo = compareDistancesToStatic.position;
		float sqrDisA = (a.carTransform.position - compareTo).sqrMagnitude;
		float sqrDisB = (b.carTransform.position - compareTo).sqrMagnitude;
		return sqrDisA < sqrDisB ? -1 : (sqrDisA > sqrDisB ? 1 : 0);
	}
}
