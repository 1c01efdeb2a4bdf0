using System;
using System.Collections.Generic;

/// <summary>
/// Sends stored store receipts to the server for validation, then records each verdict in the
/// local DB and grants what a valid receipt buys (coins, unlocked tracks). Runs on a background
/// thread; a network failure throws, leaving the receipts pending for a later retry.
/// </summary>
public static class IAPValidation
{
	private const string ValidateReceiptsUrl = "/iap/validateReceipts";
	private const string ServerStatusValid = "valid";
	private const string ServerStatusInvalid = "invalid";

	private class ValidateReceiptsRequest
	{
		public string deviceId;
		public ReceiptToValidate[] receipts;
	}

	private class ReceiptToValidate
	{
		public string receiptGuid;
		public string productId;
		public string transactionId;
		public string receiptData;
		public bool isRestore;
		public IAPService.BenefitsDescriptor benefits;
	}

	private class ValidateReceiptsResponse
	{
		public ReceiptValidationResult[] results;
	}

	private class ReceiptValidationResult
	{
		public string receiptGuid;
		public string status;
		public string transactionId;
		public string productId;
		public IAPService.BenefitsDescriptor benefits;
		public int coins;
	}

	/// <summary>
	/// Works through the pending receipts a batch at a time. Returns false when the time runs out
	/// or the server cannot decide yet about some receipt; true once none is pending.
	/// </summary>
	public static bool ValidateAndGrantBenefitsForAllPendingReceipts(string deviceId, int timeoutSeconds)
	{
		BackgroundWorker.AssertOnBackgroundThread();
		DateTime deadlineUtc = DateTime.UtcNow.AddSeconds(timeoutSeconds);
		while (true)
		{
			IList<IAPReceipt> pendingReceipts = GameDb.Instance.LoadIAPReceiptsBatchPendingValidation();
			if (pendingReceipts.Count == 0)
			{
				return true;
			}

			int secondsLeft = (int) Math.Ceiling((deadlineUtc - DateTime.UtcNow).TotalSeconds);
			if (secondsLeft <= 0)
			{
				return false;
			}

			foreach (IAPReceipt receipt in ValidateAndGrantBenefits(pendingReceipts, deviceId, secondsLeft))
			{
				if (receipt.ValidationStatus == IAPReceipt.ReceiptValidationStatus.undetermined)
				{
					return false;
				}
			}
		}
	}

	/// <summary>
	/// Validates the given pending receipts in one request and returns them as they are afterwards:
	/// valid (benefits granted), invalid, or still undetermined when the server gave no verdict.
	/// </summary>
	internal static IList<IAPReceipt> ValidateAndGrantBenefits(IList<IAPReceipt> pendingReceipts, string deviceId, int timeoutSeconds)
	{
		var request = new ValidateReceiptsRequest { deviceId = deviceId, receipts = new ReceiptToValidate[pendingReceipts.Count] };
		for (int i = 0; i < pendingReceipts.Count; i++)
		{
			IAPReceipt receipt = pendingReceipts[i];
			request.receipts[i] = new ReceiptToValidate {
				receiptGuid = receipt.ReceiptGuid,
				productId = receipt.ProductId,
				transactionId = receipt.TransactionId,
				receiptData = receipt.ReceiptData,
				isRestore = receipt.IsRestore,
				benefits = receipt.BenefitsOrNull
			};
		}

		ValidateReceiptsResponse response = ApiRequest.MakeApiRequest<ValidateReceiptsRequest, ValidateReceiptsResponse>(
			ApiRequestMethod.POST, ValidateReceiptsUrl, request, timeoutSeconds);

		var resultsByReceiptGuid = new Dictionary<string, ReceiptValidationResult>();
		if (response != null && response.results != null)
		{
			foreach (ReceiptValidationResult result in response.results)
			{
				if (result != null && result.receiptGuid != null)
				{
					resultsByReceiptGuid[result.receiptGuid] = result;
				}
			}
		}

		string playerDriverGuid = GameDb.Instance.GetOrCreatePlayerDriverGuid();
		var receiptsAfter = new List<IAPReceipt>();
		foreach (IAPReceipt receipt in pendingReceipts)
		{
			ReceiptValidationResult result;
			bool hasVerdict = resultsByReceiptGuid.TryGetValue(receipt.ReceiptGuid, out result)
				&& (result.status == ServerStatusValid || result.status == ServerStatusInvalid);
			if (!hasVerdict)
			{
				receiptsAfter.Add(receipt);
				continue;
			}

			bool isValid = result.status == ServerStatusValid;
			// The verdict is stored first, so a receipt is never granted twice; the benefits are
			// then granted from the stored receipt.
			IAPReceipt finalReceipt = GameDb.Instance.UpdateIAPReceiptFinalStatus(
				receipt.ReceiptGuid,
				isValid,
				result.transactionId ?? receipt.TransactionId,
				result.productId ?? receipt.ProductId,
				result.benefits ?? receipt.BenefitsOrNull);
			if (isValid)
			{
				GrantBenefits(finalReceipt, result.coins);
			}
			receiptsAfter.Add(finalReceipt);

			BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(delegate {
				if (isValid)
				{
					UnityPrefs.HasMadeSuccessfulIAP = true;
				}
				AnalyticsService.RecordInAppPurchaseEnd(playerDriverGuid, finalReceipt.ProductId, finalReceipt.TransactionId,
					finalReceipt.ReceiptGuid, isValid, finalReceipt.IsRestore, isValid ? null : "invalid");
			});
		}
		return receiptsAfter;
	}

	private static void GrantBenefits(IAPReceipt validReceipt, int coins)
	{
		if (validReceipt.BenefitsOrNull != null && validReceipt.BenefitsOrNull.skus != null && validReceipt.BenefitsOrNull.skus.Length > 0)
		{
			GameDb.Instance.MarkItemsAsUnlocked(validReceipt.BenefitsOrNull.skus, UnlockReasonForAnalytics.AwardForProgress);
		}
		if (coins > 0)
		{
			GameDb.Instance.AdjustCoinsBalance(coins);
		}
	}
}
