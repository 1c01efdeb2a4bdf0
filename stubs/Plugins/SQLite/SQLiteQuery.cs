// Stand-in for the SQLite plugin's SQLiteQuery: one prepared statement with positional parameters, stepped row by row.
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using SQLitePCL;

public class SQLiteQuery : IDisposable
{
	readonly SQLiteDB db;
	sqlite3_stmt stmt;
	int boundCount;
	bool stepped;
	string[] names;
	Dictionary<string, int> columnIndex;

	public SQLiteQuery(SQLiteDB db, string sql)
	{
		this.db = db;
		Check(raw.sqlite3_prepare_v2(db.Handle, sql, out stmt));
		db.Track(this, true);
	}

	/// Column names of the result, in order.
	public string[] Names
	{
		get
		{
			if (names == null) {
				names = new string[raw.sqlite3_column_count(stmt)];
				for (int i = 0; i < names.Length; i++) names[i] = raw.sqlite3_column_name(stmt, i).utf8_to_string();
			}
			return names;
		}
	}

	/// Binds the next parameter: the first call binds parameter 1, the next 2, and so on.
	public void Bind(object value)
	{
		BindAt(value, ++boundCount);
	}

	/// Binds parameter index (1-based). Binding after Step resets the statement; other bindings stay.
	public void BindAt(object value, int index)
	{
		Reset();
		int rc;
		if (value == null) rc = raw.sqlite3_bind_null(stmt, index);
		else if (value is string s) rc = raw.sqlite3_bind_text(stmt, index, s);
		else if (value is byte[] b) rc = raw.sqlite3_bind_blob(stmt, index, b);
		else if (value is int || value is long || value is short || value is byte) rc = raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(value));
		else if (value is double || value is float) rc = raw.sqlite3_bind_double(stmt, index, Convert.ToDouble(value));
		else throw new ArgumentException("Cannot bind a value of type " + value.GetType(), "value");
		Check(rc);
	}

	/// Runs the statement up to its next row: true when a row is ready to read, false when done.
	/// Stepping again after false runs the statement anew.
	public bool Step()
	{
		if (stmt.IsInvalid) return false; // the text held only comments or blanks
		int rc = raw.sqlite3_step(stmt);
		stepped = true;
		if (rc == raw.SQLITE_ROW) return true;
		if (rc != raw.SQLITE_DONE) {
			raw.sqlite3_reset(stmt);
			Check(rc);
		}
		return false;
	}

	public bool IsNULL(string colName)
	{
		return raw.sqlite3_column_type(stmt, Col(colName)) == raw.SQLITE_NULL;
	}

	public string GetString(string colName)
	{
		int i = Col(colName);
		return raw.sqlite3_column_type(stmt, i) == raw.SQLITE_NULL ? null : raw.sqlite3_column_text(stmt, i).utf8_to_string();
	}

	public int GetInteger(string colName)
	{
		return raw.sqlite3_column_int(stmt, Col(colName));
	}

	public long GetLong(string colName)
	{
		return raw.sqlite3_column_int64(stmt, Col(colName));
	}

	public double GetDouble(string colName)
	{
		return raw.sqlite3_column_double(stmt, Col(colName));
	}

	public byte[] GetBlob(string colName)
	{
		int i = Col(colName);
		return raw.sqlite3_column_type(stmt, i) == raw.SQLITE_NULL ? null : raw.sqlite3_column_blob(stmt, i).ToArray();
	}

	public void Dispose()
	{
		if (stmt == null) return;
		stmt.Dispose();
		stmt = null;
		db.Track(this, false);
	}

	void Reset()
	{
		if (stepped) raw.sqlite3_reset(stmt);
		stepped = false;
	}

	int Col(string colName)
	{
		if (columnIndex == null) {
			columnIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			for (int i = Names.Length - 1; i >= 0; i--) columnIndex[Names[i]] = i;
		}
		int index;
		if (!columnIndex.TryGetValue(colName, out index)) throw new ArgumentException("No column named " + colName, "colName");
		return index;
	}

	void Check(int rc)
	{
		if (rc != raw.SQLITE_OK) SqliteException.ThrowExceptionForRC(rc, db.Handle);
	}
}
