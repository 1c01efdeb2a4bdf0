/*
 * Checks that starting a career on a fresh install fills the first league as expected. The player
 * is saved and the career started on the game's background thread, and then one SQLiteDB reads
 * both the game database and the shipped population database through the local Query helper. Each
 * NPC's first and last name must appear in the population names for that NPC's country.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class GameDbTests
{
	[Fact]
	public void StartingACareerFillsTheFirstLeagueWithThePlayerAndNineNamedComputerDrivers()
	{
		string internalStorage = TestGame.StartWithoutDatabase();
		var nationalityService = TestGame.MenuSceneObject<NationalityService>();

		// As the game does it: the name entry pane saves the player (creating the database), then
		// the career pane starts the career.
		var table = TestGame.RunOnBackgroundThread(() =>
		{
			GameDb.Instance.SavePcDriver(new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), "GB", "Test Driver"));
			GameDb.Instance.EnsureCareerIsStarted(nationalityService);
			return GameDb.Instance.GetCurrentCareerLeagueTable();
		});

		Assert.Equal(10, table.Count);
		Assert.All(table, row => Assert.Equal(0, row.Points));
		// Exactly one row belongs to a PcDriver, and it has the name and nationality saved just
		// before.
		var player = Assert.Single(table.Select(r => r.Driver).OfType<PcDriver>());
		Assert.Equal("Test Driver", player.DisplayName);
		Assert.Equal("GB", player.Nationality);

		var npcs = table.Select(r => r.Driver).OfType<NpcDriver>().ToList();
		Assert.Equal(9, npcs.Count);
		// With nine names, no nationality may appear more than floor(9 * 0.2) = 1 time.
		Assert.Equal(9, npcs.Select(n => n.Nationality).Distinct().Count());
		var db = new SQLiteDB();
		try
		{
			// A new database is created at the newest schema version: S009's.
			db.Open(Path.Combine(internalStorage, "game.db"));
			Assert.Equal(new[] { "9" }, Query(db, "select pref_value from player_pref where pref_key=?", "db_schema_version"));
			// The same SQLiteDB object is then opened on the population database in
			// StreamingAssets for the name checks.
			db.Open(Path.Combine(EngineHost.AssetsFolder, "StreamingAssets", "population.db"));
			foreach (var npc in npcs)
			{
				Assert.NotNull(nationalityService.TryFindByCountryCode(npc.Nationality));
				// Names are stored under lower-case country codes, and the nationality is
				// upper-case, as "GB" shows.
				var country = npc.Nationality.ToLowerInvariant();
				// Type "f" rows are checked against FirstName and type "l" rows against LastName.
				Assert.Contains(npc.FirstName, Query(db, "select name from names where country=? and type=?", country, "f"));
				Assert.Contains(npc.LastName, Query(db, "select name from names where country=? and type=?", country, "l"));
			}
		}
		finally
		{
			db.Close();
		}
	}

	/// <summary>
	/// Binds each argument in order to the next '?' placeholder, then returns the first column of
	/// every row as text.
	/// </summary>
	static IList<string> Query(SQLiteDB db, string sql, params object[] parameters)
	{
		var values = new List<string>();
		using (var q = new SQLiteQuery(db, sql))
		{
			foreach (var p in parameters)
			{
				q.Bind(p);
			}
			while (q.Step())
			{
				values.Add(q.GetString(q.Names[0]));
			}
		}
		return values;
	}

}
