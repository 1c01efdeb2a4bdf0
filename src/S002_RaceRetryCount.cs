/*
 * Adds a nullable retry_count column to race_result, leaving existing rows NULL.
 */
using UnityEngine;

public class S002_RaceRetryCount : ISchemaMigration {
	public int SchemaVersion {  get { return 2; }  }

	public void MigrateUp(SQLiteDBConnection conn) {
		conn.Query("ALTER TABLE race_result ADD COLUMN retry_count INTEGER NULL").ExecVoid();
	}	
}
