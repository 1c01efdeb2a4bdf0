using System.Collections.Generic;

/// <summary>
/// Builds one driver's standing in a multiplayer league by adding up that driver's results.
/// </summary>
public class MultiplayerLeagueTableRow {
	public MultiplayerLeagueTableRow(Driver driver) {
		this.Driver = driver;
		this.RaceResultsByRaceSequenceNumber = new Dictionary<int, RaceResult>();
		this.TotalPoints = null;
		this.TotalTimeOverAllRaces = 0f;

		this.RetryCount = 0;
	}

	public Driver Driver { get; private set; }
	public Dictionary<int, RaceResult> RaceResultsByRaceSequenceNumber { get; private set; }  // indexed by race sequence number

	public int? TotalPoints { get; private set; }  // null if none of this driver's results had any points awarded
	public float TotalTimeOverAllRaces { get; private set; }  // sum of the race times; used to break ties by quicker time
	public int RetryCount { get; private set; }

	/// <summary>
	/// Points come first and total time breaks ties. The time part is always between 0 and 0.9, so
	/// it never outweighs a single point. For example, 10 points and 1000 s gives 10 + 0.9/2 =
	/// 10.45. A driver with no points counts as -1.
	/// </summary>
	public float RankSortOrder {
		get {
			return (this.TotalPoints ?? -1) + 0.9f * 1.0f / (1.0f + (this.TotalTimeOverAllRaces / 1000)) ;
		}
	}

	/// <summary>
	/// Dictionary.Add throws if a result with the same sequence number was already added.
	/// </summary>
	public void AddResult(RaceResult result) {
		this.RaceResultsByRaceSequenceNumber.Add(result.RaceSequenceNumber, result);
		if (result.PointsAwarded != null) {
			// TotalPoints only becomes non-null once a result with points is added.
			this.TotalPoints = (this.TotalPoints ?? 0) + result.PointsAwarded;
		}

		this.TotalTimeOverAllRaces += result.TotalRaceTime;

		// Keeps the highest retry count seen across all results, not the sum. A null count is
		// treated as 0.
		this.RetryCount = System.Math.Max(this.RetryCount, result.RetryCount ?? 0);
	}
}
