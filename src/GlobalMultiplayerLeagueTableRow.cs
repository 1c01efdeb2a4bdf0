/*
 * Reads one league-table entry from the current query row: the league guid, a PcDriver built from
 * the same row, and the driver's total points.
 */
using UnityEngine;

public class GlobalMultiplayerLeagueTableRow {
	public GlobalMultiplayerLeagueTableRow(SQLiteQuery fromRow) {
		this.LeagueGuid = fromRow.GetString("league_guid");
		this.Driver = new PcDriver(fromRow);
		this.TotalPoints = fromRow.GetInteger("total_points");
	}

	public string LeagueGuid { get; private set; }
	public PcDriver Driver { get; private set; }
	public int TotalPoints;
}
