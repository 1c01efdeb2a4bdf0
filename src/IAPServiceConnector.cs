using System;

/// <summary>
/// Connects to the platform store, which must happen before products are listed or bought.
/// Called on the UI thread.
/// </summary>
public static class IAPServiceConnector
{
	/// <summary>
	/// callbackOrNull gets whether the store is connected; an existing connection answers at once.
	/// </summary>
	public static void Connect(Action<bool> callbackOrNull)
	{
		UM_InAppPurchaseManager store = SA_Singleton<UM_InAppPurchaseManager>.Instance;
		if (store.IsConnected)
		{
			if (callbackOrNull != null)
			{
				callbackOrNull(true);
			}
			return;
		}
		store.Connect(callbackOrNull);
	}

	/// <summary>
	/// Whether the last connection attempt succeeded; the store may have gone away since.
	/// </summary>
	public static bool IsProbablyConnectedNow()
	{
		return SA_Singleton<UM_InAppPurchaseManager>.Instance.IsConnected;
	}
}
