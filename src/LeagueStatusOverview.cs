/*
 * Summarises a league's race progress from one query row.
 */
using UnityEngine;

public class LeagueStatusOverview {
	public LeagueStatusOverview(SQLiteQuery fromRow) {
		this.LeagueGuid      = fromRow.GetString("league_guid");
		this.TotalRaces      = fromRow.GetInteger("total_races");
		this.NumCompletedRaces = fromRow.GetInteger("num_completed_races");
		this.NumRemainingRaces = fromRow.GetInteger("num_remaining_races");
		// NextRace is built only when next_race_race_id is not NULL; otherwise it stays null.
		if (!fromRow.IsNULL("next_race_race_id")) {
			// The "next_race_" prefix makes RaceWithLeagueType read columns such as
			// next_race_race_id and next_race_league_type from this same row.
			this.NextRace = new RaceWithLeagueType(fromRow, "next_race_");
		}
	}

	public string LeagueGuid { get; private set; }	

	public int TotalRaces { get; private set; }
	public int NumCompletedRaces { get; private set; }
	public int NumRemainingRaces { get; private set; }

	public RaceWithLeagueType NextRace { get; private set; }	
}
