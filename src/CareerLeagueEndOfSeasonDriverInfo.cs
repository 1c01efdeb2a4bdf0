/// <summary>
/// Wraps one end-of-season result row: the driver, typed by its driver_type column, and a rank sort
/// order that is 0 when NULL.
/// </summary>
public class CareerLeagueEndOfSeasonDriverInfo {
	public CareerLeagueEndOfSeasonDriverInfo(SQLiteQuery fromRow) {
		Driver = Driver.FromCurrentRowDetectingType(fromRow);
		RankSortOrder = fromRow.IsNULL("rank_sort_order")
			? 0
			: (float) fromRow.GetDouble("rank_sort_order");
	}

	public Driver Driver { get; private set; }
	public float RankSortOrder { get; private set; }
}
