/*
 * Holds one league-standings entry: a driver with points and total time. It is built either from
 * the current query row, where the driver type is detected from the row and the time is narrowed
 * from double, or directly from values.
 */
using UnityEngine;

public class SinglePlayerLeagueRow {

	public SinglePlayerLeagueRow(SQLiteQuery fromCurrentRow) {
		this.Driver = Driver.FromCurrentRowDetectingType(fromCurrentRow);
		this.Points = fromCurrentRow.GetInteger("points");
		this.TimeOverAllRaces = (float)fromCurrentRow.GetDouble("time_over_all_races_in_league");
	}

	public SinglePlayerLeagueRow(Driver driver, int points, float timeOverAllRaces) {
		this.Driver = driver;
		this.Points = points;
		this.TimeOverAllRaces = timeOverAllRaces;
	}
	
	public Driver Driver { get; private set; }
	public int Points { get; private set; }
	public float TimeOverAllRaces { get; private set; }
}
