/*
 * After Init, scales the car's drive force every 0.2 s from the minimum to the maximum multiplier
 * as total race progress grows.
 */
using UnityEngine;

public class PlayerSpeedAdjuster : MonoBehaviour {

	private CarScript car;
	public float MinDriveForceMultiplier = 0.5f;
	public float MaxDriveForceMultiplier = 1;
	public float ReachFullSpeedByProgressProportion = 0.85f;

	private int numLaps;

	public void Init(CarScript car) {

		this.car = car;
		this.numLaps = ((SceneSetup)FindObjectOfType(typeof(SceneSetup))).NumLapsInRace;

		this.ScheduleRepeating ("UpdateSpeed", 0.20f);
	}

	private void UpdateSpeed() {
		float raceProgressProportion = car.LapProgressWatcher.TotalRaceProgress / numLaps;
		// E.g. 3 laps, progress 1.275: proportion 0.425, InverseLerp gives 0.5, multiplier 0.75.
		float progressProportion = Mathf.InverseLerp (0f, ReachFullSpeedByProgressProportion, raceProgressProportion);
		car.DriveForceMultiplier = Mathf.Lerp (MinDriveForceMultiplier, MaxDriveForceMultiplier, progressProportion);
	}
}
