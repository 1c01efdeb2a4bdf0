/*
 * Creates iap_receipt with a unique transaction id, and a CHECK limits validation_status to the
 * three IAPReceipt status names. It then indexes validation_status so that rows can be looked up
 * by status; the index is created after the table it refers to.
 */
using UnityEngine;

public class S003_IAPReceiptTable : ISchemaMigration {
	public int SchemaVersion {  get { return 3; }  }

	public void MigrateUp(SQLiteDBConnection conn) {
		conn.Query(@"
			CREATE TABLE iap_receipt (
			    receipt_guid      TEXT NOT NULL
			                           PRIMARY KEY,
			    product_id        TEXT NOT NULL,
			    transaction_id    TEXT UNIQUE
			                           NOT NULL,
			    receipt_data      TEXT NOT NULL,
			    validation_status TEXT NOT NULL
			                           CHECK (validation_status IN ('undetermined',
			                           'valid',
			                           'invalid') ) 
			);
		").ExecVoid();

		conn.Query(@"
			CREATE INDEX receipt_iap_by_validation_status ON iap_receipt (
			    validation_status
			);
		").ExecVoid();
	}	
}
