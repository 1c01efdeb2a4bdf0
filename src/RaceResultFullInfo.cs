/*
 * Pairs a driver with an optional result: RaceResult is built only when total_race_time_seconds is
 * not NULL, otherwise it stays null.
 */
using UnityEngine;

public class RaceResultFullInfo {
	public Driver Driver;
	
	public RaceResult RaceResult { get; private set; }

	public static RaceResultFullInfo FromRow(SQLiteQuery fromRow) {
		var result = new RaceResultFullInfo();
		result.Driver = Driver.FromCurrentRowDetectingType(fromRow);
		if (!fromRow.IsNULL("total_race_time_seconds")) {
			result.RaceResult = new RaceResult(fromRow);
		}
		return result;
	}
}
