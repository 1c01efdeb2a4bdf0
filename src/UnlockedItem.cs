/// <summary>
/// Holds one unlocked-item row from a SQLite query: its SKU, whose prefix comes from SkuPrefix, and
/// two nullable sync fields. The static method schedules Sync.UnlockedItems on the background
/// worker only when a game-service user id is available.
/// </summary>
public class UnlockedItem
{
	public static class SkuPrefix
	{
		public static readonly string Paint = "p-";
		public static readonly string Car = "c-";
		public static readonly string Track = "t-";
	}

	public UnlockedItem(SQLiteQuery fromRow)
	{
		this.ItemSku = fromRow.GetString("item_sku");
		this.SyncedAsGameServiceUserId = fromRow.GetStringWithNullCheck("synced_as_gameservice_user_id");
		this.SyncedAsSequenceNumber = fromRow.GetIntegerWithNullCheck("synced_as_sequence_number");
	}

	public string ItemSku { get; private set; }
	public string SyncedAsGameServiceUserId { get; private set; }
	public int? SyncedAsSequenceNumber { get; private set; }

	public static void TryBeginSyncingUnlockedItemsFromForegroundThread()
	{
		string gameServiceUserId = GameServiceUtil.TryGetLoggedInUserId();
		if (!string.IsNullOrEmpty(gameServiceUserId))
		{
			BackgroundWorker.Instance.ExecuteBackgroundTask(() => Sync.UnlockedItems(gameServiceUserId));
		}
	}
}
