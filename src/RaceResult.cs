/*
 * Holds one driver's result in one race, built from values or from a query row. The nullable
 * columns points_awarded, start_grid_pos, replay_guid and retry_count are read with null checks
 * and stay null when the column is NULL. did_forfeit is true only for 1, time columns are narrowed
 * from double to float, and the car code is deserialized from text.
 */
using UnityEngine;

public class RaceResult {
	public RaceResult(int raceId, int raceSequenceNumber, string driverGuid, CarCode carCode, float bestLapTime, float totalRaceTime, bool didForfeit, int? pointsAwarded, int? startGridPos, string replayGuid, int? retryCount, float timeScale) {

		// Zero is rejected as a sequence number; every other value, including a negative one, is
		// accepted.
		if (raceSequenceNumber == 0) {
			throw new System.ArgumentException("RaceResult should have a nonzero race sequence number");
		}

		this.RaceId = raceId;
		this.RaceSequenceNumber = raceSequenceNumber;
		this.DriverGuid = driverGuid;
		this.RaceCarCode = carCode;
		this.BestLapTime = bestLapTime;
		this.TotalRaceTime = totalRaceTime;
		this.DidForfeit = didForfeit;
		this.PointsAwarded = pointsAwarded;
		this.StartGridPos = startGridPos;
		this.ReplayGuid = replayGuid;
		this.RetryCount = retryCount;
        this.TimeScale = timeScale;
	}

	public RaceResult(SQLiteQuery fromRow) 
		: this(fromRow.GetInteger("race_id"), fromRow.GetInteger("race_sequence_number"), fromRow.GetString("driver_guid"), CarCode.Deserialize(fromRow.GetString("race_car_code")), (float)fromRow.GetDouble("best_lap_time_seconds"), (float)fromRow.GetDouble("total_race_time_seconds"), fromRow.GetInteger("did_forfeit") == 1, fromRow.GetIntegerWithNullCheck("points_awarded"), fromRow.GetIntegerWithNullCheck("start_grid_pos"), fromRow.GetStringWithNullCheck("replay_guid"), fromRow.GetIntegerWithNullCheck("retry_count"), (float) fromRow.GetDouble("time_scale"))
		{
	}

	public int RaceId { get; private set; }
	public int RaceSequenceNumber { get; private set; }
	public string DriverGuid { get; private set; }
	public CarCode RaceCarCode { get; private set; }
	public float BestLapTime { get; private set; }
	public float TotalRaceTime { get; private set; }
	public bool DidForfeit { get; private set; }
	public int? PointsAwarded { get; private set; }
	public int? StartGridPos { get; private set; }
	public string ReplayGuid { get; private set; }

	/// <summary>
	/// S002 adds retry_count as a nullable column, so rows that existed when it ran read as null
	/// here.
	/// </summary>
	public int? RetryCount { get; private set; }  // optional

    /// <summary>
    /// S007 adds time_scale with a default of 1, so rows that existed then read 1.
    /// </summary>
    public float TimeScale { get; private set; }
}
