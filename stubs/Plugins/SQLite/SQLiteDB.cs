// Stand-in for the SQLite plugin's SQLiteDB: one connection to a database file, over Microsoft.Data.Sqlite.
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using SQLitePCL;

public class SQLiteDB
{
	SqliteConnection connection;
	readonly HashSet<SQLiteQuery> openQueries = new HashSet<SQLiteQuery>();

	internal sqlite3 Handle
	{
		get
		{
			if (connection == null) throw new System.InvalidOperationException("SQLiteDB is not open");
			return connection.Handle;
		}
	}

	/// Opens the database file at path, creating it if missing. An open database is closed first.
	public void Open(string path)
	{
		Close();
		var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
		connection = new SqliteConnection(builder.ToString());
		connection.Open();
	}

	/// Finalises the queries still open on this database, then closes the file.
	public void Close()
	{
		foreach (var q in new List<SQLiteQuery>(openQueries)) q.Dispose();
		if (connection != null) {
			connection.Dispose();
			connection = null;
		}
	}

	public long LastInsertRowId()
	{
		return raw.sqlite3_last_insert_rowid(Handle);
	}

	/// Rows changed by the last insert, update or delete.
	public int LastQueryChangeCount()
	{
		return raw.sqlite3_changes(Handle);
	}

	internal void Track(SQLiteQuery q, bool open)
	{
		if (open) openQueries.Add(q); else openQueries.Remove(q);
	}
}
