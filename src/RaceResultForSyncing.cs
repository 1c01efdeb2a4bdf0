/*
 * Extends RaceResult with the league guid, track code and lap count from the same row, plus the
 * global multiplayer level, which stays null when gm_level is NULL.
 */
using UnityEngine;

public class RaceResultForSyncing : RaceResult {
	public RaceResultForSyncing(SQLiteQuery fromRow) : base (fromRow) {
		this.LeagueGuid = fromRow.GetString("league_guid");
		this.TrackCode = fromRow.GetString("track_code");
		this.NumLaps = fromRow.GetInteger("num_laps");
		this.GlobalMultiplayerLevel = fromRow.GetIntegerWithNullCheck("gm_level");
	}

	public string LeagueGuid { get; private set; }
	public string TrackCode { get; private set; }
	public int NumLaps { get; private set; }
	public int? GlobalMultiplayerLevel { get; private set; }
}
