using System.Collections.Generic;

/// <summary>
/// Picks random names and nationalities for computer drivers from a bundled names database.
/// </summary>
public class PopulationDb {
	private const string PopulationDbFilename = "population.db";

	public static readonly PopulationDb Instance = new PopulationDb();

	/// <summary>
	/// The row chosen is the one with the highest cumulative frequency that is at or below the
	/// random value. If the value is below every row for that country and type, no row matches, and
	/// the fallback name is used.
	/// </summary>
	private const string GetRandomNameQuery =
		@"select * from names where country=? and type=? and cumulative_freq <= ? order by cumulative_freq desc limit 1";

	private const string FirstNameType = "f";
	private const string LastNameType = "l";
	private const string UnknownNameFallback = "Anon";
	private const float MaxProportionWithSameNationality = 0.20f; // 20% => no more than 8 with same nationality out of 40

	SQLiteDB _sharedDbInstanceDoNotUseDirectly = new SQLiteDB();
	object _connectionLock = new object();

	private PopulationDb() {
	}

	/// <summary>
	/// Returns count people. No nationality may appear more than floor(count * 0.2) times. For
	/// example, a count of 40 allows 8.
	/// </summary>
	public PersonInfo[] GetRandomNames(NationalityService nationalityService, int count) {

		// If count is below 5 this limit is 0, so the loop below redraws for as long as the
		// nationality is already present. Each nationality can therefore appear only once, and the
		// loop never ends if the service offers fewer nationalities than count.
		int maxNationalitySameCount = (int) System.Math.Floor(count * MaxProportionWithSameNationality);
		Dictionary<string, int> nationalitySameCounter = new Dictionary<string, int>();

		using (var conn = Connect()) {
			using (var q = new SQLiteQuery(conn.Db, GetRandomNameQuery)) {
				var results = new PersonInfo[count];

				for (var i = 0; i < count; i++) {
					results[i] = new PersonInfo();
					results[i].Nationality = nationalityService.GetRandomNationalityForNPC();

					int sameCount = 0;
					string key = results[i].Nationality.CountryCode;
					while (nationalitySameCounter.TryGetValue(key, out sameCount) && sameCount >= maxNationalitySameCount) {
						results[i].Nationality = nationalityService.GetRandomNationalityForNPC();
						key = results[i].Nationality.CountryCode;
					}

					if (nationalitySameCounter.TryGetValue(key, out sameCount)) {
						nationalitySameCounter[key] = sameCount + 1;
					} else {
						nationalitySameCounter[key] = 1;
					}

					// The same prepared statement is reused for every name, so all three
					// parameters are bound again before each Step.
					q.BindAt(results[i].Nationality.CountryCode.ToLower(), 1);
					q.BindAt(FirstNameType, 2);
					q.BindAt(NumericUtils.ThreadSafeRandomInRange(0f, 1f), 3);
					results[i].FirstName = q.Step() ? q.GetString("name") : UnknownNameFallback;

					q.BindAt(LastNameType, 2);
					q.BindAt(NumericUtils.ThreadSafeRandomInRange(0f, 1f), 3);
					results[i].LastName = q.Step() ? q.GetString("name") : UnknownNameFallback;

					results[i].FullNameFormatted = results[i].LastName.ToUpperInvariant() + ", " + results[i].FirstName;
				}

				return results;
			}
		}
	}

	/// <summary>
	/// Global factory that provides a DB connection.  
	/// The caller must wrap it in a using(){} to prevent lock remaining on
	/// the connection!
	/// </summary>
	/// <returns>An SQLite database connection.</returns>
	private SQLiteDBConnection Connect() {
		// Must run on a background thread. The lock taken here is held until the returned
		// connection is disposed.
		BackgroundWorker.AssertOnBackgroundThread();

		System.Threading.Monitor.Enter(_connectionLock);
		try {
			var dbSourceFilename = AssetUtils.GetPersistentDataPathForStreamingAsset(PopulationDbFilename);
			return new SQLiteDBConnection(_sharedDbInstanceDoNotUseDirectly, dbSourceFilename, _connectionLock);
		} catch {
			// if an exception occurred while getting the connection, we don't give the
			// caller the connection object (hence they can't dispose it and release the lock).
			// so release it here, if an exception occurred:
			System.Threading.Monitor.Exit(_connectionLock);
			throw;
		}
	}

}
