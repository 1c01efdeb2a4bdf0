/// <summary>
/// Reads of columns that may hold NULL, which the plain getters do not report.
/// </summary>
public static class SQLiteQueryExtensions {
	public static int? GetIntegerWithNullCheck(this SQLiteQuery row, string colName) {
		return row.IsNULL(colName) ? (int?)null : row.GetInteger(colName);
	}

	public static string GetStringWithNullCheck(this SQLiteQuery row, string colName) {
		return row.IsNULL(colName) ? null : row.GetString(colName);
	}
}
