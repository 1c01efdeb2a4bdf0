using UnityEngine;

public class S001_NextRaceCanddiate : ISchemaMigration {
	public int SchemaVersion {  get { return 1; }  }

	/// <summary>
	/// The new column defaults to 1, so every existing row starts as a candidate. The update then
	/// clears the flag on every race that has already started or finished, which leaves only
	/// not_started races as candidates.
	/// </summary>
	public void MigrateUp(SQLiteDBConnection conn) {
		// add a candidate flag column (defaulting to 1) to the race table
		conn.Query("ALTER TABLE race ADD COLUMN " +
				   "next_race_candidate INTEGER DEFAULT 1 NOT NULL CHECK (next_race_candidate IN (0, 1))").ExecVoid();

		// mark all races that are NOT "not_started" status races as NOT being the candidate next race
		conn.Query("UPDATE race SET next_race_candidate = 0 WHERE NOT race_status = 'not_started'").ExecVoid();
	}	
}
