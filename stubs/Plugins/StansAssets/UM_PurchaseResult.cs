// Stand-in for Stan's Assets' purchase result: what the store answers to a purchase or restore.
public class UM_PurchaseResult
{
	public string ProductId;
	public bool IsPaid;
	/// Set when paid: the store's transaction id and receipt ("test-receipt:<productId>:<transactionId>").
	public string TransactionId;
	public string Receipt;
	/// Set when not paid.
	public string Error;
}
