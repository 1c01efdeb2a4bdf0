/// <summary>
/// Why an item was unlocked. Stored by name in ready_to_unlock_item.unlock_reason_for_analytics
/// and parsed back with Enum.Parse.
/// </summary>
public enum UnlockReasonForAnalytics {
	AwardForProgress,
	SpentCoins
}
