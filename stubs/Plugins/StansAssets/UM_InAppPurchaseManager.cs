// Stand-in for Stan's Assets' UM_InAppPurchaseManager: the store, listing the game's products and answering every purchase unpaid.
using System;
using System.Collections.Generic;

public class UM_InAppPurchaseManager : SA_Singleton<UM_InAppPurchaseManager>
{
	public List<UM_InAppProduct> InAppProducts = new List<UM_InAppProduct> {
		new UM_InAppProduct("coinssmall", "Quick Boost", 0.99f, true),
		new UM_InAppProduct("coinsmedium", "Level Up", 2.99f, true),
		new UM_InAppProduct("coinslarge", "Baller Pack", 5.99f, true),
		new UM_InAppProduct("coinsextralarge", "Trust Fund", 12.99f, true),
		new UM_InAppProduct("coinsextraextralarge", "Celebrity Status", 29.99f, true),
		new UM_InAppProduct("trackpack_1", "Track Pack 1", 1.99f, false),
		new UM_InAppProduct("trackpack_2", "Track Pack 2", 1.99f, false),
		new UM_InAppProduct("trackpack_3", "Track Pack 3", 2.99f, false),
	};

	/// Test hook: while true, purchases are answered paid. Only a test sets it.
	public bool SimulatePaidPurchasesForTests;

	readonly List<UM_PurchaseResult> paidPurchases = new List<UM_PurchaseResult>();

	public bool IsConnected { get; private set; }

	/// Connects to the store, which is always reachable here.
	public void Connect(Action<bool> callback)
	{
		IsConnected = true;
		callback?.Invoke(true);
	}

	/// Answers at once: unpaid, unless a test has set SimulatePaidPurchasesForTests.
	public void Purchase(string productId, Action<UM_PurchaseResult> callback)
	{
		var result = new UM_PurchaseResult { ProductId = productId };
		if (InAppProducts.Find(p => p.id == productId) == null) {
			result.Error = "Unknown product " + productId;
		} else if (!SimulatePaidPurchasesForTests) {
			result.Error = "Payment was not made";
		} else {
			result.IsPaid = true;
			result.TransactionId = "test-" + Guid.NewGuid().ToString("N");
			result.Receipt = "test-receipt:" + productId + ":" + result.TransactionId;
			paidPurchases.Add(result);
		}
		callback(result);
	}

	/// Answers with the paid purchases of non-consumable products; none unless a test made one paid.
	public void Restore(Action<List<UM_PurchaseResult>> callback)
	{
		callback(paidPurchases.FindAll(r => !InAppProducts.Find(p => p.id == r.ProductId).IsConsumable));
	}
}
