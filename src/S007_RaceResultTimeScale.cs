/*
 * Adds time_scale to race_result with default 1, so existing results read scale 1.
 */
using UnityEngine;

public class S007_RaceResultTimeScale : ISchemaMigration {
	public int SchemaVersion {  get { return 7; }  }

	public void MigrateUp(SQLiteDBConnection conn) {
        conn.Query("ALTER TABLE race_result ADD COLUMN time_scale REAL DEFAULT 1 NOT NULL").ExecVoid();
	}	
}
