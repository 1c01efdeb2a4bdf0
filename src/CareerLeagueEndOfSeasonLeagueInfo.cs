/*
 * Holds one league's GUID and code read from a row, plus a Drivers list that starts empty for
 * other code to fill.
 */
using System.Collections.Generic;
using LinqUtils;

public class CareerLeagueEndOfSeasonLeagueInfo {
	public CareerLeagueEndOfSeasonLeagueInfo(SQLiteQuery fromRow) {
		LeagueGuid = fromRow.GetString("league_guid");
		LeagueCode = fromRow.GetString("league_code");
		Drivers = new List<CareerLeagueEndOfSeasonDriverInfo>();
	}

	public string LeagueGuid { get; private set; }
	public string LeagueCode { get; private set; }
	public List<CareerLeagueEndOfSeasonDriverInfo> Drivers { get; set; }
}
