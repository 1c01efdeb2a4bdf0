using System;
using System.Collections.Generic;

/// <summary>
/// An open database file, used inside a using(){} block. Disposing it closes the file and then
/// releases the lock that the caller (GameDb, PopulationDb) took with Monitor.Enter before
/// opening it, so only one connection to a database is open at a time.
/// </summary>
public class SQLiteDBConnection : IDisposable {
	private object lockToReleaseOrNull;

	/// <summary>
	/// lockToReleaseOrNull must already be held by the calling thread. With null, no lock is
	/// released on dispose.
	/// </summary>
	public SQLiteDBConnection(SQLiteDB db, string path, object lockToReleaseOrNull) {
		this.Db = db;
		db.Open(path);
		this.lockToReleaseOrNull = lockToReleaseOrNull;
	}

	public SQLiteDB Db { get; private set; }

	public FluentQuery Query(string sql) {
		return new FluentQuery(this.Db, sql);
	}

	public void Dispose() {
		try {
			this.Db.Close();
		} finally {
			if (lockToReleaseOrNull != null) {
				System.Threading.Monitor.Exit(lockToReleaseOrNull);
			}
		}
	}

	/// <summary>
	/// A statement with its parameters, run when one of the Exec methods is called. Bind adds the
	/// next positional parameter.
	/// </summary>
	public class FluentQuery {
		private SQLiteDB db;
		private string sql;
		private List<object> parameters = new List<object>();

		public FluentQuery(SQLiteDB db, string sql) {
			this.db = db;
			this.sql = sql;
		}

		public FluentQuery Bind(object value) {
			parameters.Add(value);
			return this;
		}

		/// <summary>
		/// Runs the statement and maps every result row.
		/// </summary>
		public IList<T> Exec<T>(Func<SQLiteQuery, T> readRow) {
			var results = new List<T>();
			using (var q = Prepare()) {
				while (q.Step()) {
					results.Add(readRow(q));
				}
			}
			return results;
		}

		/// <summary>
		/// Maps the first result row, or returns default(T) when there is none.
		/// </summary>
		public T ExecSingle<T>(Func<SQLiteQuery, T> readRow) {
			using (var q = Prepare()) {
				return q.Step() ? readRow(q) : default(T);
			}
		}

		public void ExecVoid() {
			using (var q = Prepare()) {
				q.Step();
			}
		}

		private SQLiteQuery Prepare() {
			var q = new SQLiteQuery(db, sql);
			foreach (var value in parameters) {
				q.Bind(value);
			}
			return q;
		}
	}
}
