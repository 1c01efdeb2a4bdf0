using UnityEngine;

public class S009_IAPBenefitTable : ISchemaMigration {
	public int SchemaVersion {  get { return 9; }  }

	public void MigrateUp(SQLiteDBConnection conn) {
		// as of this migration the "receipt" is no longer the only
		// source of what was granted when the purchase was made.
		// hence this table to remember what data to store for each product
		// and then once we've validated the receipt we add a record to
		// keep track of what to re-issue to the user, in case there was
		// an error on the device itself which meant that we lost the
		// data for what was sent. (this is a general "record benefits I grant the user")

		conn.Query(@"
			CREATE TABLE iap_benefit (
				id       INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
				product_id TEXT    NOT NULL,
    			benefits_json TEXT    NOT NULL
			)
		").ExecVoid();

        // Receipts stored before this migration get NULL benefits, which the receipt constructor
        // reads as null. They also get is_restore = 0.
        conn.Query("ALTER TABLE iap_receipt ADD COLUMN benefits_json TEXT").ExecVoid();
        conn.Query("ALTER TABLE iap_receipt ADD COLUMN is_restore INTEGER NOT NULL DEFAULT (0) CHECK (is_restore IN (0, 1))").ExecVoid();
    }	
}
