/*
 * Exercises how the game creates, upgrades and finalises its saved data. Each test builds a fresh
 * data folder through TestGame, reshapes the SQLite file directly with its own connections, then
 * runs the game's upgrade or finalisation code and checks both the game's reads and the raw rows.
 * Game database calls go through TestGame.RunOnBackgroundThread. The Query and Exec helpers open
 * and close a separate SQLiteDB on every call, so the test's edits are on disk between the game's
 * own steps. Schema turns table columns and view SQL into sorted strings, so two databases compare
 * with one Assert.Equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Every test begins with StartWithPlayer or TestGame.StartWithoutDatabase before it touches the
/// database or the prefs, because GameDb.Instance and UnityPrefs are shared across tests.
/// </summary>
public class GameDataTests
{
	[Fact]
	public void ADatabaseFromAnOlderVersionIsMigratedToTheNewestSchemaAtLaunch()
	{
		// A freshly created database is already at the newest schema, so this snapshot is the
		// target that the downgraded and upgraded database must match again.
		string gameDb = StartWithPlayer();
		var newSchema = Schema(gameDb);
		// Sets the schema bundle version pref to the running build's version, so the
		// db_schema_version row written below is what marks this database as old.
		UnityPrefs.CurrentSchemaBundleVersion = BuildInfo.Current.BundleVersion;
		// The database as schema 6 left it: before S007-S009 (there is no S006).
		Exec(gameDb, Query(gameDb, "select name from sqlite_master where type='view'").Select(v => "drop view " + v).Concat(new[] {
			"drop table ready_to_unlock_item", "drop table iap_benefit", "alter table race_result drop column time_scale",
			"alter table iap_receipt drop column benefits_json", "alter table iap_receipt drop column is_restore",
			"update player_pref set pref_value='6' where pref_key='db_schema_version'" }).ToArray());

		// The call returns before the work is known to be done, so the test steps the engine and
		// polls a read rather than asserting straight away.
		VersionUpgrader.ApplyUpgrades_CallOnUIThread();
		// Without views the player can't be read until the upgrade has finished.
		TestGame.StepUntil(() => Succeeds(() => GameDb.Instance.LoadPlayerDriver().DisplayName == "Test Driver"), 10f);

		// Column sets and view SQL must equal the fresh database's. A dropped column that was not
		// re-added, or a view rebuilt from an old definition, makes the lists differ.
		Assert.Equal(newSchema, Schema(gameDb));
		// Exactly one value comes back, so the version is 9 and no views-pending flag row is left.
		// A leftover flag row would add a second entry to the list.
		Assert.Equal(new[] { "9" }, Query(gameDb, "select pref_value from player_pref where pref_key in ('db_schema_version', 'db_schema_mustrecreateviews')"));
	}

	[Fact]
	public void ABetaPlayersFirstLaunchOfThisVersionUpgradesTheirCareerAndMenuCar()
	{
		string gameDb = StartWithPlayer();
		var nationalities = TestGame.MenuSceneObject<NationalityService>();
		// Career rows exist only after EnsureCareerIsStarted. The lambda returns 0 because
		// RunOnBackgroundThread takes a Func and hands back its result.
		TestGame.RunOnBackgroundThread(() => { GameDb.Instance.EnsureCareerIsStarted(nationalities); return 0; });
		// The first public beta recorded no schema version, showed the TinyCityCar and had other league and track codes.
		var tiny = CarModels.Find(CarPrefabName.TinyCityCar, true);
		// Stores the TinyCityCar with its default paint as the prefs' menu car, which is the value
		// the upgrade is expected to replace.
		UnityPrefs.SetCurrentCarCodeForMenu(new CarCode(tiny, tiny.DefaultPaintStyle));
		// Every league gets 'ent-b', every race gets 'retired_track', and race 2 is marked
		// finished, so the upgrade meets both a played race and unplayed races.
		Exec(gameDb, Query(gameDb, "select name from sqlite_master where type='view'").Select(v => "drop view " + v).Concat(new[] {
			"update career_league set league_code='ent-b'", "update race set track_code='retired_track'",
			"update race set race_status='finished' where race_sequence_number=2",
			// And it was closed after a migration, before the views were rebuilt.
			"insert into player_pref (pref_key, pref_value) values ('db_schema_mustrecreateviews', '1')" }).ToArray());

		VersionUpgrader.ApplyUpgrades_CallOnUIThread();
		// Polls until the game's own reads work and show the league mapped to 'reg-d' and the
		// league's first race moved to highlands_2. Succeeds turns a failing read into false, so
		// stepping continues until both reads work.
		TestGame.StepUntil(() => Succeeds(() => GameDb.Instance.GetCurrentCareerLeagueInfo().LeagueCode == "reg-d"
			&& GameDb.Instance.GetRacesByLeague(GameDb.Instance.GetCurrentCareerLeagueStatusOverview().LeagueGuid)[0].Track == Tracks.Find("highlands_2", true)), 10f);

		// Race 2 was marked finished and keeps 'retired_track', while the first race was moved to
		// highlands_2, so recorded history stays as it was played.
		Assert.Equal("retired_track", Query(gameDb, "select track_code from race where race_sequence_number=2").Single());
		// The retired TinyCityCar is replaced as the menu car by the HatchbackCar.
		Assert.Equal(CarPrefabName.HatchbackCar, UnityPrefs.GetCurrentCarCodeForMenu().Model.PrefabName);
		// Both the schema bundle version and the first-installed version end up recorded as 1.0.0.
		Assert.Equal("1.0.0", UnityPrefs.CurrentSchemaBundleVersion);
		Assert.Equal("1.0.0", UnityPrefs.FirstInstalledBundleVersion);
	}

	[Fact]
	public void AFirstLaunchOnANewDeviceRecordsTheVersionWithoutCreatingADatabase()
	{
		string internalStorage = TestGame.StartWithoutDatabase();
		VersionUpgrader.ApplyUpgrades_CallOnUIThread();
		// With no database there is no state to poll, so the test steps for a fixed second of
		// wall-clock time. Any deferred upgrade work then has had a chance to run before the file
		// check.
		var deadline = DateTime.UtcNow.AddSeconds(1);
		TestGame.StepUntil(() => DateTime.UtcNow > deadline, 5f);

		// The upgrade must not create game.db when there was none; only saving a driver does that
		// in these tests.
		Assert.False(File.Exists(Path.Combine(internalStorage, "game.db")));
		Assert.Equal("1.0.0", UnityPrefs.CurrentSchemaBundleVersion);
		// With no menu car saved, the prefs hand back the StreetPerformanceCar.
		Assert.Equal(CarPrefabName.StreetPerformanceCar, UnityPrefs.GetCurrentCarCodeForMenu().Model.PrefabName);
	}

	[Fact]
	public void OnlyDataFromBefore061HasItsRetiredLeagueCodesMapped()
	{
		string gameDb = StartWithPlayer();
		var nationalities = TestGame.MenuSceneObject<NationalityService>();
		TestGame.RunOnBackgroundThread(() => { GameDb.Instance.EnsureCareerIsStarted(nationalities); return 0; });
		// Every career league gets 'mas-a', the code that an upgrade from before 0.6.1 maps to
		// 'leg-d'.
		Exec(gameDb, "update career_league set league_code='mas-a'");

		// The versions 0.6.1 and 0.10.0 must leave the code alone, and the row is checked after
		// each one. The 0.6.0 upgrade runs last because it changes the data.
		foreach (var version in new[] { "0.6.1", "0.10.0" })
		{
			// Calls the data upgrade directly with the version being upgraded from, without going
			// through VersionUpgrader or the prefs.
			TestGame.RunOnBackgroundThread(() => { GameDb.Instance.PerformSchemaAndDataUpgrades(new Version(version)); return 0; });
			Assert.Equal("mas-a", Query(gameDb, "select league_code from career_league").Single());
		}
		TestGame.RunOnBackgroundThread(() => { GameDb.Instance.PerformSchemaAndDataUpgrades(new Version("0.6.0")); return 0; });
		// Upgrading from 0.6.0 applies the mapping, so 'mas-a' becomes 'leg-d'.
		Assert.Equal("leg-d", Query(gameDb, "select league_code from career_league").Single());
	}

	[Fact]
	public void ResettingAllGameDataKeepsOnlyTheDevicesLastingPrefs()
	{
		TestGame.StartWithoutDatabase();
		UnityPrefs.AndroidDeviceUniqueId = "droid-1";
		UnityPrefs.FirstInstalledBundleVersion = "0.9.0";
		UnityPrefs.HasHadPreviousSessionFlag = true;
		UnityPrefs.LatestPushNotificationToken = "token";
		UnityPrefs.DeepLinkingReferrer = "ref";
		UnityPrefs.CurrentSchemaBundleVersion = "1.0.0";
		UnityPrefs.HasCompletedTutorialFlag = true;
		// Advances the menu music index past 0, so that reading 0 after the reset shows the index
		// was cleared and not just never used.
		UnityPrefs.GetAndIncrementNextMenuMusicTrackIndex();

		// preservePersistentItems keeps the prefs that belong to the device and install, and
		// clears the game-progress prefs.
		UnityPrefs.DeleteAll(preservePersistentItems: true);

		// The device id, first-installed version, previous-session flag, push token and referrer
		// are all kept.
		Assert.Equal("droid-1", UnityPrefs.AndroidDeviceUniqueId);
		Assert.Equal("0.9.0", UnityPrefs.FirstInstalledBundleVersion);
		Assert.True(UnityPrefs.HasHadPreviousSessionFlag);
		Assert.Equal("token", UnityPrefs.LatestPushNotificationToken);
		Assert.Equal("ref", UnityPrefs.DeepLinkingReferrer);
		// The schema version, tutorial flag and music index are cleared. Null and false are their
		// unset values, and the index starts from 0 again.
		Assert.Null(UnityPrefs.CurrentSchemaBundleVersion);
		Assert.False(UnityPrefs.HasCompletedTutorialFlag);
		Assert.Equal(0, UnityPrefs.GetAndIncrementNextMenuMusicTrackIndex());
		// Saved: a restarted game reads the same.
		EngineHost.Reset();
		Assert.Equal("droid-1", UnityPrefs.AndroidDeviceUniqueId);
		Assert.Null(UnityPrefs.CurrentSchemaBundleVersion);
	}

	[Fact]
	public void ACareerRaceLeftMidwayIsFinishedAsAForfeitBehindMadeUpNpcTimes()
	{
		StartWithPlayer();
		var nationalities = TestGame.MenuSceneObject<NationalityService>();
		// All database steps run in one background call, so the race, its results, the table and
		// the status all reflect the state right after finalising.
		var raceAndResults = TestGame.RunOnBackgroundThread(() =>
		{
			GameDb.Instance.EnsureCareerIsStarted(nationalities);
			var race = GameDb.Instance.GetCurrentCareerLeagueStatusOverview().NextRace;
			GameDb.Instance.MarkRaceAsInProgress(race.RaceId, false);
			// The game was closed mid-race; the next menu pane finalises it.
			GameDb.Instance.FinaliseAllInProgressRaces();
			return new { race, results = GameDb.Instance.GetRaceResultsFullInfo(race.LeagueGuid, race.SequenceNumber), table = GameDb.Instance.GetCurrentCareerLeagueTable(),
				status = GameDb.Instance.GetRaceByLeagueAndSequenceNumber(race.LeagueGuid, race.SequenceNumber).Status };
		});

		// Sorting by total time gives the finishing order. Ten drivers took part, the player and
		// nine NPCs.
		var results = raceAndResults.results.OrderBy(r => r.RaceResult.TotalRaceTime).ToList();
		Assert.Equal(10, results.Count);
		// The player left the race, so their forfeit is the slowest time and sorts last.
		var player = results.Last();
		Assert.IsType<PcDriver>(player.Driver);
		Assert.True(player.RaceResult.DidForfeit);
		// The forfeit is placed exactly 60 s behind the slowest made-up time, compared to three
		// decimal places. For example, ninth place at 300.5 s puts the player at 360.5 s.
		Assert.Equal(results[8].RaceResult.TotalRaceTime + 60, player.RaceResult.TotalRaceTime, 3);
		// Only the player forfeited; the nine NPC times are made up as normal finishes.
		Assert.All(results.Take(9), r => Assert.False(r.RaceResult.DidForfeit));
		// Even the fastest made-up time is no quicker than the race's lap count times
		// GameDb.MadeUpRaceResult_ApproxTimePerLap.
		Assert.True(results[0].RaceResult.TotalRaceTime >= raceAndResults.race.NumLapsInRace * GameDb.MadeUpRaceResult_ApproxTimePerLap);
		Assert.Equal(Race.RaceStatus.Finished, raceAndResults.status);
		// This is the first race of the season, so the league table's order equals this race's
		// finishing order.
		Assert.Equal(results.Select(r => r.Driver.DriverGuid), raceAndResults.table.Select(r => r.Driver.DriverGuid));
		// Points by place are 10, 8, 6, 5, 4, 3, 2 and 1, then 0 for ninth and for the forfeit in
		// tenth.
		Assert.Equal(new[] { 10, 8, 6, 5, 4, 3, 2, 1, 0, 0 }, raceAndResults.table.Select(r => r.Points));
	}

	[Fact]
	public void RealFinishersKeepTheirOrderAheadOfMadeUpTimesWhenACareerRaceIsFinalised()
	{
		StartWithPlayer();
		var nationalities = TestGame.MenuSceneObject<NationalityService>();
		var outcome = TestGame.RunOnBackgroundThread(() =>
		{
			GameDb.Instance.EnsureCareerIsStarted(nationalities);
			var race = GameDb.Instance.GetCurrentCareerLeagueStatusOverview().NextRace;
			GameDb.Instance.MarkRaceAsInProgress(race.RaceId, false);
			// As the race scene saves them: an NPC that beat the player, then the player.
			var npc = GameDb.Instance.GetDriversByLeague(race.LeagueGuid).OfType<NpcDriver>().First();
			var player = GameDb.Instance.LoadPlayerDriver();
			// The NPC's total of 140 s puts it ahead of the player's 150 s. Update makes a second
			// insert for the same driver replace the first.
			GameDb.Instance.InsertRaceResult(LeagueType.Career, new RaceResult(race.RaceId, race.SequenceNumber, npc.DriverGuid, npc.CarCode, 60f, 140f, false, null, 2, null, null, 1f), false, GameDb.ConflictHandling.Update);
			GameDb.Instance.InsertRaceResult(LeagueType.Career, new RaceResult(race.RaceId, race.SequenceNumber, player.DriverGuid, GameDb.Instance.LoadPlayerCurrentCarCode(), 70f, 150f, false, null, 1, Guid.NewGuid().ToString("D"), null, 1f), true, GameDb.ConflictHandling.Update);
			// Finalising fills in results for the eight drivers that have none, which gives ten
			// rows.
			GameDb.Instance.FinaliseAllInProgressRaces();
			return new { npc, player, results = GameDb.Instance.GetRaceResultsFullInfo(race.LeagueGuid, race.SequenceNumber), table = GameDb.Instance.GetCurrentCareerLeagueTable() };
		});

		// Points are keyed by driver guid, so the checks do not depend on the table's row order.
		var points = outcome.table.ToDictionary(r => r.Driver.DriverGuid, r => r.Points);
		// The two real finishers keep their order and take the top points: the NPC 10 and the
		// player 8.
		Assert.Equal(10, points[outcome.npc.DriverGuid]);
		Assert.Equal(8, points[outcome.player.DriverGuid]);
		var madeUp = outcome.results.Where(r => r.Driver.DriverGuid != outcome.npc.DriverGuid && r.Driver.DriverGuid != outcome.player.DriverGuid).ToList();
		Assert.Equal(8, madeUp.Count);
		// Every made-up time is at least 150 s, the slowest real time, so no made-up driver passes
		// a real finisher. The player finished, so no result is a forfeit.
		Assert.All(madeUp, r => Assert.True(r.RaceResult.TotalRaceTime >= 150f && !r.RaceResult.DidForfeit));
		// Made-up finishers take the remaining points from third place on: 6 down to 1, then 0 for
		// ninth and tenth.
		Assert.Equal(new[] { 6, 5, 4, 3, 2, 1, 0, 0 }, madeUp.OrderBy(r => r.RaceResult.TotalRaceTime).Select(r => points[r.Driver.DriverGuid]));
	}

	[Fact]
	public void AFriendsRaceLeftMidwayIsForfeitedAtTenMinutesAndQueuedForSync()
	{
		StartWithPlayer();
		string leagueGuid = Guid.NewGuid().ToString();
		var result = TestGame.RunOnBackgroundThread(() =>
		{
			// A league as the server returns it on creation.
			Assert.Null(GameDb.Instance.InsertFriendsLeagueAndGetErrorMessage(new FriendsMultiplayer.CreateLeagueResponse
			{
				leagueGuid = leagueGuid, leagueName = "Friends", lapsPerRace = 2, playerJoinedDateTicks = 1,
				races = new[] { new FriendsMultiplayer.FriendsRaceInfo { raceSequenceNumber = 1, trackCode = "desert_1", numLaps = 2 } },
			}));
			// InsertFriendsLeagueAndGetErrorMessage returns null on success, and the league's
			// single race is looked up by its sequence number.
			var race = GameDb.Instance.GetRaceByLeagueAndSequenceNumber(leagueGuid, 1);
			GameDb.Instance.MarkRaceAsInProgress(race.RaceId, true);
			GameDb.Instance.FinaliseAllInProgressRaces();
			return new { status = GameDb.Instance.GetRaceByLeagueAndSequenceNumber(leagueGuid, 1).Status, results = GameDb.Instance.GetRaceResultsFullInfo(leagueGuid, 1),
				needingSync = GameDb.Instance.GetRaceResultsNeedingSync(LeagueType.Friends) };
		});

		// Finalising marks the friends race finished, the same as a career race.
		Assert.Equal(Race.RaceStatus.Finished, result.status);
		// Only the player's result exists: a friends race gets no made-up NPC times.
		var forfeit = Assert.Single(result.results).RaceResult;
		Assert.True(forfeit.DidForfeit);
		// A friends forfeit is recorded as a flat 600 s, ten minutes, rather than as an offset
		// behind other drivers, because no other results exist.
		Assert.Equal(600f, forfeit.TotalRaceTime);
		// The forfeit is queued for upload and shows as the only Friends result needing sync,
		// under this league.
		Assert.Equal(leagueGuid, Assert.Single(result.needingSync).LeagueGuid);
	}

	/// A fresh device whose player has saved their name, which creates the database.
	static string StartWithPlayer()
	{
		string internalStorage = TestGame.StartWithoutDatabase();
		TestGame.RunOnBackgroundThread(() =>
		{
			// GetOrCreatePlayerDriverGuid supplies the guid that the saved PcDriver is stored
			// under.
			GameDb.Instance.SavePcDriver(new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), "GB", "Test Driver"));
			return 0;
		});
		// Returns the file path, not a connection, so each test helper can open it on its own.
		return Path.Combine(internalStorage, "game.db");
	}

	/// Whether a read through the game's own connection succeeds (it fails while views are missing) and holds.
	static bool Succeeds(Func<bool> readOnBackgroundThread)
	{
		try
		{
			// The read's own bool is returned, so a read that works but shows the wrong data also
			// returns false and stepping continues.
			return TestGame.RunOnBackgroundThread(readOnBackgroundThread);
		}
		catch (Exception e) when (e.Message == "The background task failed")
		{
			// Only this wrapper failure counts as "not yet". Any other exception, including a
			// failed assertion, still fails the test.
			return false;
		}
	}

	/// Every table's columns and every view's SQL.
	static IList<string> Schema(string gameDb)
	{
		// SQLite's internal sqlite_ tables are left out, and names are sorted so creation order
		// does not affect the comparison.
		var tables = Query(gameDb, "select name from sqlite_master where type='table' and name not like 'sqlite_%' order by name");
		// Each column becomes "table.column", for example "race_result.time_scale", so a column
		// that was not re-added shows as a missing entry. View SQL is appended after all the
		// columns.
		return tables.SelectMany(t => Query(gameDb, "select name from pragma_table_info('" + t + "') order by name").Select(c => t + "." + c))
			.Concat(Query(gameDb, "select sql from sqlite_master where type='view' order by name")).ToList();
	}

	/// <summary>
	/// Opens its own connection for one statement and returns the first column of every row as
	/// text.
	/// </summary>
	static IList<string> Query(string gameDb, string sql)
	{
		var db = new SQLiteDB();
		try
		{
			db.Open(gameDb);
			var values = new List<string>();
			using (var q = new SQLiteQuery(db, sql))
			{
				while (q.Step())
				{
					// Reads only the first named column; every query here selects a single column.
					values.Add(q.GetString(q.Names[0]));
				}
			}
			return values;
		}
		finally
		{
			// The connection is closed even when the statement throws, so the next helper call or
			// game step opens the file afresh.
			db.Close();
		}
	}

	/// <summary>
	/// Runs the statements in order on one connection. A single Step is enough for DDL and updates,
	/// which return no rows.
	/// </summary>
	static void Exec(string gameDb, params string[] statements)
	{
		var db = new SQLiteDB();
		try
		{
			db.Open(gameDb);
			foreach (var sql in statements)
			{
				using (var q = new SQLiteQuery(db, sql))
				{
					q.Step();
				}
			}
		}
		finally
		{
			db.Close();
		}
	}
}
