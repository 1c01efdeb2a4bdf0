/*
 * Holds an in-app purchase receipt as stored in the database, with its validation status and
 * optional granted benefits. The row constructor turns the stored status text into the enum
 * through ValidationStatusFromDBString. It parses benefits_json only when that column is not NULL,
 * and otherwise leaves BenefitsOrNull null. The two static helpers convert the status to and from
 * its stored text, which is the enum member name.
 */
using System;

public class IAPReceipt {
	/// <summary>
	/// Member names are the stored text and match the values allowed by the CHECK on
	/// iap_receipt.validation_status, so renaming a member would stop existing rows from parsing.
	/// </summary>
	public enum ReceiptValidationStatus {
		undetermined,
		valid,
		invalid,
	}

	public IAPReceipt(string receiptGuid, string productId, string transactionId, string receiptData,  
		ReceiptValidationStatus validationStatus, IAPService.BenefitsDescriptor benefitsOrNull, bool isRestore) {
		this.ReceiptGuid = receiptGuid;
		this.ProductId = productId;
		this.TransactionId = transactionId;
		this.ReceiptData = receiptData;
		this.ValidationStatus = validationStatus;
		this.BenefitsOrNull = benefitsOrNull;
		this.IsRestore = isRestore;
	}
	
	/// <summary>
	/// is_restore is true only when the stored value is exactly 1.
	/// </summary>
	public IAPReceipt(SQLiteQuery fromRow) 
		: this(fromRow.GetString("receipt_guid"), 
		       fromRow.GetString("product_id"), 
		       fromRow.GetString("transaction_id"), 
		       fromRow.GetString("receipt_data"),
			   ValidationStatusFromDBString(fromRow.GetString("validation_status")),
			   fromRow.IsNULL("benefits_json") ? null : JsonUtils.Parse<IAPService.BenefitsDescriptor>(fromRow.GetString("benefits_json")),
		       fromRow.GetInteger("is_restore") == 1)
		{
	}

	public string ReceiptGuid { get; private set; }
	public string ProductId { get; private set; }
	public string TransactionId { get; private set; }
	public string ReceiptData { get; private set; }
	public ReceiptValidationStatus ValidationStatus { get; private set; }
	public IAPService.BenefitsDescriptor BenefitsOrNull { get; private set; }
	public bool IsRestore { get; private set; }

	/// <summary>
	/// Enum.Parse here is case-sensitive: text that matches no member name throws
	/// ArgumentException, and null throws ArgumentNullException.
	/// </summary>
	public static ReceiptValidationStatus ValidationStatusFromDBString(string dbString) {
		return (ReceiptValidationStatus) Enum.Parse(typeof(ReceiptValidationStatus), dbString);
	}

	public static string ValidationStatusToDBString(ReceiptValidationStatus validationStatus) {
		return validationStatus.ToString();
	}
}
