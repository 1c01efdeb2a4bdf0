/*
 * Creates ready_to_unlock_item, holding item SKUs, each with a required analytics reason text and
 * an autoincrement id.
 */
using UnityEngine;

public class S008_ReadyToUnlockItem : ISchemaMigration {
	public int SchemaVersion {  get { return 8; }  }

	public void MigrateUp(SQLiteDBConnection conn) {
		conn.Query(@"
			CREATE TABLE ready_to_unlock_item (
				id       INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
				item_sku TEXT    NOT NULL,
    			unlock_reason_for_analytics TEXT    NOT NULL
			)
		").ExecVoid();
	}	
}
