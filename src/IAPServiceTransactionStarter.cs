using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Starts store purchases and restores, stores each paid transaction as a receipt, has it
/// validated by the server, and reports the outcome through IAPService's events. Start these on
/// the UI thread; the events are raised there too.
/// </summary>
public static class IAPServiceTransactionStarter
{
	/// <summary>
	/// How long a new purchase waits for the server's verdict before it is reported as pending.
	/// </summary>
	private const int ValidationTimeoutSeconds = 20;

	public static void PurchaseCoins_CallOnUIThread(IAPService.LocalisedCoinsProduct product)
	{
		Purchase(product.ProductId, null);
	}

	/// <summary>
	/// The pack's tracks are stored as promised benefits before the store is asked, so they are
	/// known whenever the payment goes through.
	/// </summary>
	public static void PurchaseTrackPack_CallOnUIThread(IAPService.LocalisedTrackPackProduct product, IAPTracks.TrackPack trackPack)
	{
		Purchase(product.ProductId, new IAPService.BenefitsDescriptor { skus = trackPack.trackSkus });
	}

	public static void RestorePurchases_CallOnUIThread()
	{
		string deviceId = DeviceUniqueId.Get_CallOnUIThread();
		SA_Singleton<UM_InAppPurchaseManager>.Instance.Restore(restoredPurchases =>
		{
			var paidPurchases = restoredPurchases.FindAll(p => p.IsPaid);
			if (paidPurchases.Count == 0)
			{
				RaiseRestoreResult(new IAPService.PurchaseRestoreResultEventData(IAPService.PurchaseRestoreResultEventStatus.NothingToRestore));
				return;
			}

			BackgroundWorker.Instance.ExecuteBackgroundTask(
				() =>
				{
					// Purchases whose receipts are already settled here were restored (or bought)
					// before; only the others are validated.
					var receiptsToValidate = new List<IAPReceipt>();
					foreach (UM_PurchaseResult purchase in paidPurchases)
					{
						IAPReceipt receipt = LoadOrInsertReceipt(purchase, null, isRestore: true);
						if (receipt.ValidationStatus == IAPReceipt.ReceiptValidationStatus.undetermined)
						{
							receiptsToValidate.Add(receipt);
						}
					}
					return receiptsToValidate.Count == 0 ? receiptsToValidate : TryValidate(receiptsToValidate, deviceId);
				},
				receipts =>
				{
					if (receipts.Count == 0)
					{
						RaiseRestoreResult(new IAPService.PurchaseRestoreResultEventData(IAPService.PurchaseRestoreResultEventStatus.NothingToRestore));
						return;
					}
					var restoredProductIds = new List<string>();
					foreach (IAPReceipt receipt in receipts)
					{
						if (receipt.ValidationStatus == IAPReceipt.ReceiptValidationStatus.undetermined)
						{
							RaiseRestoreResult(new IAPService.PurchaseRestoreResultEventData(IAPService.PurchaseRestoreResultEventStatus.ValidationStillPending));
							return;
						}
						if (receipt.ValidationStatus == IAPReceipt.ReceiptValidationStatus.valid)
						{
							restoredProductIds.Add(receipt.ProductId);
						}
					}
					RaiseRestoreResult(restoredProductIds.Count > 0
						? IAPService.PurchaseRestoreResultEventData.AsSuccess(restoredProductIds)
						: new IAPService.PurchaseRestoreResultEventData(IAPService.PurchaseRestoreResultEventStatus.FailedWithError));
				},
				ex =>
				{
					Debug.LogException(ex);
					RaiseRestoreResult(new IAPService.PurchaseRestoreResultEventData(IAPService.PurchaseRestoreResultEventStatus.FailedWithError));
				});
		});
	}

	private static void Purchase(string productId, IAPService.BenefitsDescriptor promisedBenefitsOrNull)
	{
		string deviceId = DeviceUniqueId.Get_CallOnUIThread();
		if (promisedBenefitsOrNull == null)
		{
			StartStorePurchase(productId, deviceId);
			return;
		}
		BackgroundWorker.Instance.ExecuteBackgroundTask(
			() => GameDb.Instance.StorePromisedBenefitsForPurchase(productId, promisedBenefitsOrNull),
			() => StartStorePurchase(productId, deviceId),
			ex =>
			{
				Debug.LogException(ex);
				RaisePurchaseResult(null, productId, IAPService.PurchaseValidationResultEventStatus.FailedWithError, null);
			});
	}

	private static void StartStorePurchase(string productId, string deviceId)
	{
		SA_Singleton<UM_InAppPurchaseManager>.Instance.Purchase(productId, purchase =>
		{
			if (!purchase.IsPaid)
			{
				// Not paid: the user backed out of paying, so nothing is shown as an error.
				BackgroundWorker.Instance.ExecuteBackgroundTask(
					() => GameDb.Instance.GetOrCreatePlayerDriverGuid(),
					(string playerDriverGuid) => AnalyticsService.RecordInAppPurchaseEnd(
						playerDriverGuid, productId, null, null, false, false, purchase.Error));
				RaisePurchaseResult(null, productId, IAPService.PurchaseValidationResultEventStatus.FailedCancelledByUser, null);
				return;
			}

			BackgroundWorker.Instance.ExecuteBackgroundTask(
				() =>
				{
					var benefitsOrNull = GameDb.Instance.ClaimPromisedBenefitsForPurchase(productId);
					IAPReceipt receipt = LoadOrInsertReceipt(purchase, benefitsOrNull, isRestore: false);
					if (receipt.ValidationStatus == IAPReceipt.ReceiptValidationStatus.undetermined)
					{
						receipt = TryValidate(new List<IAPReceipt> { receipt }, deviceId)[0];
					}
					return new { receipt, coinsBalance = GameDb.Instance.GetCoinsBalance() };
				},
				data =>
				{
					switch (data.receipt.ValidationStatus)
					{
						case IAPReceipt.ReceiptValidationStatus.valid:
							RaisePurchaseResult(purchase.TransactionId, productId, IAPService.PurchaseValidationResultEventStatus.Success, data.coinsBalance);
							break;
						case IAPReceipt.ReceiptValidationStatus.invalid:
							RaisePurchaseResult(purchase.TransactionId, productId, IAPService.PurchaseValidationResultEventStatus.FailedWithError, null);
							break;
						default:
							// The receipt stays stored; IAPValidationPendingUI retries it.
							RaisePurchaseResult(purchase.TransactionId, productId, IAPService.PurchaseValidationResultEventStatus.ValidationStillPending, null);
							break;
					}
				},
				ex =>
				{
					Debug.LogException(ex);
					RaisePurchaseResult(purchase.TransactionId, productId, IAPService.PurchaseValidationResultEventStatus.FailedWithError, null);
				});
		});
	}

	/// <summary>
	/// A transaction the store reports again (a retry, or a restore) keeps its one receipt.
	/// </summary>
	private static IAPReceipt LoadOrInsertReceipt(UM_PurchaseResult purchase, IAPService.BenefitsDescriptor benefitsOrNull, bool isRestore)
	{
		string receiptGuid = GameDb.Instance.TryFindReceiptGuid(purchase.TransactionId)
			?? GameDb.Instance.InsertIAPReceipt(purchase.ProductId, purchase.TransactionId, purchase.Receipt, benefitsOrNull, isRestore);
		return GameDb.Instance.LoadIAPReceipt(receiptGuid);
	}

	/// <summary>
	/// A server that cannot be reached leaves the receipts pending rather than failing the
	/// purchase: the store has been paid.
	/// </summary>
	private static IList<IAPReceipt> TryValidate(IList<IAPReceipt> receipts, string deviceId)
	{
		try
		{
			return IAPValidation.ValidateAndGrantBenefits(receipts, deviceId, ValidationTimeoutSeconds);
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Receipt validation is pending: " + ex.Message);
			return receipts;
		}
	}

	private static void RaisePurchaseResult(string transactionId, string productId, IAPService.PurchaseValidationResultEventStatus status, int? newCoinsBalanceOrNull)
	{
		var result = new IAPService.PurchaseValidationResultEventData(transactionId, productId);
		result.Status = status;
		result.NewPlayerCoinsBalanceOrNullIfDefinitelyUnchanged = newCoinsBalanceOrNull;
		IAPService.RaiseNewPurchaseTransactionValidationCompletedEvent_CallOnUIThread(result);
	}

	private static void RaiseRestoreResult(IAPService.PurchaseRestoreResultEventData result)
	{
		IAPService.RaiseRestorePurchaseTransactionsAllValidationsCompletedEvent_CallOnUIThread(result);
	}
}
