/*
 * Adds nullable num_races_with_current_car_before_offer, so existing rows hold NULL, which
 * GlobalMultiplayerLeagueSummary reads as a null int.
 */
using UnityEngine;

public class S005_Offers : ISchemaMigration {
	public int SchemaVersion {  get { return 5; }  }

	public void MigrateUp(SQLiteDBConnection conn) {
		GameDb.ExecuteStatementsSequentiallyBySplittingOnBlankLines(conn, 

	@"
ALTER TABLE global_multiplayer_league ADD COLUMN num_races_with_current_car_before_offer INTEGER;
");
	}
}
