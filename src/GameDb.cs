/*
 * Keeps the game's local SQLite state (career seasons, friends and global multiplayer leagues,
 * races and results, chat, invites, purchases, unlocks, coins and prefs) behind one singleton, and
 * most public methods open their own connection through Connect. Connect holds a single monitor
 * until the connection is disposed, so callers are serialized. Private overloads that take a
 * SQLiteDBConnection let one operation run many steps on the caller's connection, inside the
 * caller's begin/end transaction. A career season runs EnsureCareerIsStarted, then per race
 * MarkRaceAsInProgress, InsertRaceResult and FinaliseAllInProgressRaces (which fills in missing
 * results and awards points), then ProcessCareerEndOfSeason to move drivers between leagues and
 * schedule the next season. Much of the logic lives in SQL views from the schema script, and
 * deletes rely on ON DELETE CASCADE, which works only because every connection switches foreign
 * keys on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using LinqUtils;

/// <summary>
/// Local SQLite storage for career and multiplayer leagues, races, purchases, unlocks and player prefs.
/// Connections are serialized through a single lock and must be opened from the background thread.
/// </summary>
public class GameDb {
	/// <summary>
	/// Returned by ProcessCareerEndOfSeason; SeasonNumber and LeagueCode describe the season that
	/// has just ended, not the new season created in the same call.
	/// </summary>
	public struct CareerLeagueEndOfSeasonSummary {
		public int SeasonNumber;
		public string LeagueCode;
		/// <summary>
		/// One-based position of the player in the final table of the finished season; it is 0
		/// after an early termination, because the zero-based rank is then forced to -1 before one
		/// is added.
		/// </summary>
		public int PlayerRankOneBased;
		public CarCode PlayerCar;
		public bool PlayerWasPromoted;
		/// <summary>
		/// Copied from isEarlyTermination, so it is true only when the season was cut short through
		/// EarlyTerminateCurrentCareerSeason.
		/// </summary>
		public bool PlayerRestartedLeague;
		/// <summary>
		/// One entry per driver leaving the finished league; entering drivers are filled in only
		/// when the player stayed in the same league.
		/// </summary>
		public CareerLeaguePromotionDemotionInfo[] PromotionsDemotions;
	}

	/// <summary>
	/// Up means towards the next entry of CareerLeagues.LeaguesSortedBySeniorityAscending, Down
	/// towards the previous one.
	/// </summary>
	public enum CareerLeaguePromotionDemotionDirection {
		Up = 0,
		Down = 1
	}

	public struct CareerLeaguePromotionDemotionInfo {
		public string ExitingLeagueCode;
		public Driver ExitingDriver;
		/// <summary>
		/// Left null when the player was promoted or demoted, because no NPC is then created
		/// one-for-one to replace each leaver.
		/// </summary>
		public Driver EnteringDriverOrNull;
		public CareerLeaguePromotionDemotionDirection ExitDirection;
	}

	struct CareerLeagueTableRow {
		public string DriverGuid;
		public int Points;
	}

	/// <summary>
	/// Controls how InsertRaceResult treats an existing row for the same race and driver: Ignore
	/// leaves that row untouched, Update overwrites it and inserts when no row exists yet.
	/// </summary>
	public enum ConflictHandling {
		Ignore = 0,
		Update = 1
	}


	// Note that there's a similar list in MultiplayerLeagueTableRow.cs
	static readonly int[] CareerLeaguePointsAwardedForRank = new int[] { 10, 8, 6, 5, 4, 3, 2, 1 };

	/// <summary>
	/// Number of drivers promoted from the top and demoted from the bottom of a career league each
	/// season; both loops in ProcessCareerEndOfSeason assume the league holds at least this many
	/// drivers.
	/// </summary>
	public const int PromotionDemotionSlots = 2;
	/// <summary>
	/// Size each career league is topped back up to with freshly created NPCs after drivers leave.
	/// </summary>
	const int CareerDriversPerLeague = 10;

	/// <summary>
	/// Run through ExecuteStatementsSequentiallyBySplittingOnBlankLines, so its statements must
	/// stay separated by blank lines; deleting the career league rows from league cascades to
	/// career_league, league_driver, race and race_result.
	/// </summary>
	const string DeleteAllCareerDataSql = @"
		begin transaction;

		delete from career_league_table;

		delete from league where league_guid in (
			select league_guid from career_league
		)

		end transaction;
	";
	/// <summary>
	/// Rebuilds the points table with 0 points for each driver of the current career league; it
	/// reads player_current_career_league, so it must run after the new season's career_league row
	/// exists.
	/// </summary>
	const string InitializeCareerLeagueTable = @"
		delete from career_league_table;

		insert into career_league_table (driver_guid, points)
		select ld.driver_guid, 0 
		 from league_driver as ld
		 join player_current_career_league pccl on pccl.league_guid = ld.league_guid;
	";


	/// <summary>
	/// Balance reported when no valid 4-byte coin value has been stored yet.
	/// </summary>
	const int InitialCoinsBalance = 3500;

	/// <summary>
	/// Approximate lap time used when fabricating results with no real times to copy, e.g. a 5-lap
	/// race gets a base finish time of 5 × 100 = 500 and a base best lap of 100. The same value
	/// also scales progress fractions for achievements (fraction × 100).
	/// </summary>
	public const float MadeUpRaceResult_ApproxTimePerLap = 100;

	/// <summary>
	/// Keys into player_pref; the player_driver view matches on the literal 'player_driver_guid',
	/// so this value must stay equal to it.
	/// </summary>
	const string PrefKey_PlayerDriverGuid = "player_driver_guid";
	const string PrefKey_PlayerPasswordGuid = "player_password_guid";
	const string PrefKey_PlayerDriverMultiplayerEnabled = "player_driver_multiplayer_enabled";
	const string PrefKey_SeasonNumberWhenJoinedCurrentLeague = "season_num_when_joined_current_league";
	const string PrefKey_CoinsBalanceDat = "coins_balance_dat";
	const string PrefKey_PlayerAllTimeRacesFinishedCount = "all_time_races_finished";
	const string PrefKey_TrackPackProductsResponseCookie = "trackpack_products_response_token";

	/// <summary>
	/// Pref holding the integer schema version, written after each migration and on database
	/// creation.
	/// </summary>
	const string dbSchemaVersionPrefKey = "db_schema_version";
	/// <summary>
	/// Set to 1 after any migration and deleted only once the views have been rebuilt, so a rebuild
	/// interrupted before its commit is retried on the next start.
	/// </summary>
	const string dbSchemeMustRecreateViewsKey = "db_schema_mustrecreateviews";

	/// <summary>
	/// Singleton; the private constructor means every caller shares the same lock and SQLiteDB
	/// instance.
	/// </summary>
	public static readonly GameDb Instance = new GameDb();

	/// <summary>
	/// Keys act as a set of track SKUs unlocked during this run; it is held in memory only, so it
	/// is empty after a restart.
	/// </summary>
	private Dictionary<string, bool> trackSKUsRecentlyUnlockedForGlobalMultiplayer = new Dictionary<string, bool>();
	/// <summary>
	/// Native handle shared by every SQLiteDBConnection this class creates; only Connect should
	/// build connections from it.
	/// </summary>
	private SQLiteDB _sharedDbInstanceDoNotUseDirectly = new SQLiteDB();
	/// <summary>
	/// Monitor taken by Connect and handed to each returned connection;
	/// ResetAllStorageToFactoryCondition also holds it so no connection opens while files are being
	/// deleted.
	/// </summary>
	private object _connectionLock = new object();

	private GameDb() {
	}

	/// <summary>
	/// When false, a player sitting in a demotion slot is skipped by the demotion loop and keeps
	/// their league for the next season.
	/// </summary>
	private static bool AllowPlayerDemotions = false;

	#region Car paint state
	/// <summary>
	/// Wraps one car_model row: the model name as raw text and the paint style taken from the
	/// stored serialized car code.
	/// </summary>
	public class CarModelPaintState {
		public CarModelPaintState(SQLiteQuery fromRow) {
			ModelName = fromRow.GetString("model_name");
			var carCode = CarCode.Deserialize(fromRow.GetString("paint_car_code"));
			PaintStyle = carCode.PaintStyle;
		}
		public string ModelName { get; private set; }
		public CarPaintStyle PaintStyle { get; private set; }
	}


	/// <summary>
	/// Returns the saved paint style per car model; rows whose model_name no longer parses to a
	/// CarPrefabName are skipped rather than failing the whole load.
	/// </summary>
	public IDictionary<CarPrefabName, CarPaintStyle> LoadCarModelPaintStates() {
		using (var db = this.Connect()) {
			var result = new Dictionary<CarPrefabName, CarPaintStyle>();
			db.Query(@"select * from car_model").Exec((row) => {
				CarPrefabName modelName;
				if (CarModels.TryParseCarPrefabName(row.GetString("model_name"), out modelName)) {
					var carCode = CarCode.Deserialize(row.GetString("paint_car_code"));
					result.Add(modelName, carCode.PaintStyle);
				}
				// Exec needs a mapper with a result; the returned list is discarded because the
				// rows are collected into the dictionary.
				return (object)null;
			});
			return result;
		}
	}

	/// <summary>
	/// replace into keyed on model_name keeps exactly one paint per car model, overwriting any
	/// earlier choice.
	/// </summary>
	public void SaveCarPaintState(CarCode carCode) {
		using (var db = this.Connect()) {
			db.Query(@"replace into car_model (model_name, paint_car_code) values(?, ?)")
				.Bind(carCode.Model.PrefabName.ToString()).Bind(carCode.SerializeAsString())
				.ExecVoid();
		}
	}
	#endregion

	#region Single-player career
	/// <summary>
	/// Starts a first season only when no career league exists; an existing career is left exactly
	/// as it is.
	/// </summary>
	public void EnsureCareerIsStarted(NationalityService nationalityService) {
		using (var conn = Connect()) {
			var currentLeagueGuid = GetCurrentCareerLeagueGuid(conn);
            if (currentLeagueGuid == null) {
                // No careers exist so start a new one
                ResetAllCareerDataAndStartFirstSeason(nationalityService, conn);
            }
        }
	}

	/// <summary>
	/// The view sorts career_league by season_number descending and keeps one row, so this is the
	/// newest season's league, or null when no career exists.
	/// </summary>
	string GetCurrentCareerLeagueGuid(SQLiteDBConnection/*!*/ conn) {
		using (var q = new SQLiteQuery(conn.Db, "select league_guid from player_current_career_league")) {
			return q.Step() ? q.GetString("league_guid") : null;
		}
	}

	/// <summary>
	/// Returns 0 without a career, so the next season number computed by ProcessCareerEndOfSeason
	/// would then be 1.
	/// </summary>
	int GetCurrentCareerSeasonNumber(SQLiteDBConnection/*!*/ conn) {
        using (var q = new SQLiteQuery(conn.Db, "select season_number from player_current_career_league")) {
            return q.Step() ? q.GetInteger("season_number") : 0;
        }
    }

	public CareerLeagueInfo GetCurrentCareerLeagueInfo() {
		using (var conn = Connect()) {
			return GetCurrentCareerLeagueInfo(conn);
		}
	}
	/// <summary>
	/// Null both when no career exists and when the stored league code is unknown to CareerLeagues.
	/// </summary>
	public CareerLeagueInfo GetCurrentCareerLeagueInfo(SQLiteDBConnection/*!*/ conn) {
		var currentLeagueGuid = GetCurrentCareerLeagueGuid(conn);
		return string.IsNullOrEmpty(currentLeagueGuid) ? null : GetCareerLeagueInfo(conn, currentLeagueGuid);
	}

	public CareerLeagueInfo GetCareerLeagueInfo(string leagueGuid) {
		using (var conn = Connect()) {
			return GetCareerLeagueInfo(conn, leagueGuid);
		}
	}
	/// <summary>
	/// Maps the stored league_code to the static CareerLeagues.LeaguesByCode entry; null if the
	/// league row is missing or its code isn't in that table.
	/// </summary>
	public CareerLeagueInfo GetCareerLeagueInfo(SQLiteDBConnection/*!*/ conn, string leagueGuid) {
		using (var q = new SQLiteQuery(conn.Db, "select league_code from career_league where league_guid=?")) {
			q.Bind(leagueGuid);
			CareerLeagueInfo result;
			return q.Step() && CareerLeagues.LeaguesByCode.TryGetValue(q.GetString("league_code"), out result) ? result : null;
		}
	}

	/// <summary>
	/// Null when there is no current career league; otherwise race counts and next-race details for
	/// it.
	/// </summary>
	public LeagueStatusOverview GetCurrentCareerLeagueStatusOverview() {
		using (var conn = Connect()) {
			using (var q = new SQLiteQuery(conn.Db, "select * from player_current_career_league_status_overview")) {
				return q.Step() ? new LeagueStatusOverview(q) : null;
			}
		}
	}

	public IList<SinglePlayerLeagueRow> GetCurrentCareerLeagueTable() {
		using (var conn = Connect()) {
			return GetCurrentCareerLeagueTable(conn);
		}
	}
	/// <summary>
	/// Sorted by rank_sort_order, which is points + 0.9 / (1 + total time / 1000), so time breaks
	/// ties without outweighing a whole point: 10 points with 500 s scores 10.6, 10 points with
	/// 1000 s scores 10.45.
	/// </summary>
	public IList<SinglePlayerLeagueRow> GetCurrentCareerLeagueTable(SQLiteDBConnection/*!*/ conn) {
		var results = new List<SinglePlayerLeagueRow>();
		using (var q = new SQLiteQuery(conn.Db, "select * from career_league_table_fullinfo order by rank_sort_order desc")) {
			while (q.Step()) {
				results.Add(new SinglePlayerLeagueRow(q));
			}
		}
		return results;
	}

	/// <summary>
	/// Ends the season with no promotions or demotions: all current drivers continue and the player
	/// stays in the same league code for a new season.
	/// </summary>
	public CareerLeagueEndOfSeasonSummary EarlyTerminateCurrentCareerSeason(NationalityService nationalityService) {
		return this.ProcessCareerEndOfSeason(nationalityService, true);
	}

	/// <summary>
	/// Runs as one transaction: reads the final table, decides who moves up and down, creates a
	/// season+1 career_league with the continuing drivers, tops it up with NPCs, schedules its
	/// races and deletes data that can no longer matter. Each call creates a new season.
	/// </summary>
	public CareerLeagueEndOfSeasonSummary ProcessCareerEndOfSeason(NationalityService nationalityService, bool isEarlyTermination) {
		using (var conn = Connect()) {
			ExecuteQueryVoid(conn, "begin transaction;");
			var promotionDemotionInfos = new List<CareerLeaguePromotionDemotionInfo>();

			// Now figure out what promotions/demotions will take place
			var endOfSeasonLeague = GetPlayerCareerLeagueEndOfSeasonLeagueInfo(conn);
			bool playerWasPromoted = false;
			bool isPlayerDemoted = false;

			// Index of the player in the best-first table; forced to -1 on early termination so
			// the summary reports rank 0.
			int playerRankLessOne = (isEarlyTermination) ?
				-1 :
				endOfSeasonLeague.Drivers.FirstIndex(d => d.Driver is PcDriver);

			// Falls back to the most junior league (index 0) when the stored code isn't in the
			// seniority list.
			int endOfSeasonLeagueIndex = CareerLeagues.LeaguesSortedBySeniorityAscending.FirstIndex(l => l.LeagueCode == endOfSeasonLeague.LeagueCode);
			if (endOfSeasonLeagueIndex < 0) {
				endOfSeasonLeagueIndex = 0;
			}

			var endOfSeasonLeagueInfo = CareerLeagues.LeaguesSortedBySeniorityAscending[endOfSeasonLeagueIndex];
			// Stays the finished league's code unless the player is moved by the loops below.
			var newLeague = endOfSeasonLeagueInfo; // Default for no promotion/demotion

			if (!isEarlyTermination) {
				// Demote bottom two
				if (endOfSeasonLeagueIndex > 0) {
					// Demotions only happen when a more junior league exists; in the most junior
					// league nobody is demoted.
					var lowerLeague = CareerLeagues.LeaguesSortedBySeniorityAscending[endOfSeasonLeagueIndex-1];
					for (var i = 0; i < PromotionDemotionSlots; ++i) {
						// Picks the last slots of the best-first table; with 10 drivers and 2
						// slots these are indices 8 and 9.
						var demotionIndex = endOfSeasonLeague.Drivers.Count - PromotionDemotionSlots + i;
						var thisDemotedDriver = endOfSeasonLeague.Drivers[demotionIndex];

						if (thisDemotedDriver.Driver is PcDriver) {
							if (!AllowPlayerDemotions) {
								continue; // Don't move the player into a lower league
							}
						}

						// The move is only recorded here; a leaver is simply not carried into the
						// new season's league unless the player goes the same way.
						promotionDemotionInfos.Add(new CareerLeaguePromotionDemotionInfo {
							ExitingLeagueCode = endOfSeasonLeague.LeagueCode,
							ExitDirection = CareerLeaguePromotionDemotionDirection.Down,
							ExitingDriver = thisDemotedDriver.Driver,
							EnteringDriverOrNull = null
						});

						// Reached only when AllowPlayerDemotions is true, since otherwise the
						// player was skipped above.
						if (thisDemotedDriver.Driver is PcDriver) {
							newLeague = lowerLeague;
							isPlayerDemoted = true;
						}
					}
				}

				// Promote top two
				if (endOfSeasonLeagueIndex < (CareerLeagues.LeaguesSortedBySeniorityAscending.Length - 1)) {
					// No promotions from the most senior league, because no league sits above it.
					var higherLeague = CareerLeagues.LeaguesSortedBySeniorityAscending[endOfSeasonLeagueIndex+1];
					for (var i = 0; i < PromotionDemotionSlots; ++i) {
						// Promotion slots are the top of the table, indices 0 and 1.
						var promotionIndex = i;
						var thisPromotedDriver = endOfSeasonLeague.Drivers[promotionIndex];

						promotionDemotionInfos.Add(new CareerLeaguePromotionDemotionInfo {
							ExitingLeagueCode = endOfSeasonLeague.LeagueCode,
							ExitDirection = CareerLeaguePromotionDemotionDirection.Up,
							ExitingDriver = thisPromotedDriver.Driver,
							EnteringDriverOrNull = null
						});

						// When the player is in a promotion slot the new season uses the higher
						// league, and the promotion side effects (flag, track unlock,
						// achievements) run inside this transaction.
						if (thisPromotedDriver.Driver is PcDriver) {
							newLeague = higherLeague;
							playerWasPromoted = true;
							HandlePlayerPromotion(conn, endOfSeasonLeague, higherLeague);
						}
					}
				}
			}

			// When the player moves, only the drivers moving in the player's direction are kept,
			// so they change league together; otherwise every leaver in either direction is
			// listed.
			var exitingDrivers = isPlayerDemoted ?
				promotionDemotionInfos.Where(x => x.ExitDirection == CareerLeaguePromotionDemotionDirection.Down).Select(x => x.ExitingDriver).ToList() :
				(playerWasPromoted ? promotionDemotionInfos.Where(x => x.ExitDirection == CareerLeaguePromotionDemotionDirection.Up).Select(x => x.ExitingDriver).ToList() :
				promotionDemotionInfos.Select(x => x.ExitingDriver).ToList());

			// If the player moved, the new league starts with the player's fellow movers (2 after
			// a promotion); otherwise with everyone not leaving, e.g. 10 − 4 = 6 in a middle
			// league.
			var continuingDrivers = (isPlayerDemoted || playerWasPromoted) ? exitingDrivers :
				endOfSeasonLeague.Drivers.Select(x => x.Driver).Where(d => !exitingDrivers.Any(ed => ed.DriverGuid == d.DriverGuid)).ToList();

			// Adding one makes the new career_league row the newest, which is what
			// player_current_career_league treats as current.
			var newSeasonNumber = GetCurrentCareerSeasonNumber(conn) + 1;
			var newLeagueGuid = CreateLeagueForNewCareerSeason(conn, newLeague.LeagueCode, newSeasonNumber, continuingDrivers);

			int continuingDriversCount = continuingDrivers.Count;
			// Tops the league back up to CareerDriversPerLeague: 6 continuing drivers get 4 new
			// NPCs, a promoted pair gets 8.
			var newDrivers = PopulateCareerLeagueWithRandomNPCs(nationalityService, conn, newLeagueGuid, newLeague, CareerDriversPerLeague - continuingDriversCount);

			// Fill in the entering drivers corresponding to the two promotions and demotions.
			if (!playerWasPromoted && !isPlayerDemoted) {
				// With the player staying put, the number of new NPCs must equal the number of
				// leavers so each leaver can be paired with an entrant by index; e.g. 2 promotions
				// plus 2 demotions give 4 leavers and 4 new NPCs.
				if (newDrivers.Length != promotionDemotionInfos.Count) {
					throw new InvalidOperationException("Expected " + promotionDemotionInfos.Count + " new NPCs to have been created to fill gaps left by promotion/demotion, but actually created " + newDrivers.Length);
				}
				for (var i=0; i<promotionDemotionInfos.Count; ++i) {
					var promDem = promotionDemotionInfos[i];
					// A struct read through a List indexer is a copy, so it is changed and then
					// stored back into the list.
					promDem.EnteringDriverOrNull = newDrivers[i];
					promotionDemotionInfos[i] = promDem;
				}
			}

			// Must follow the creation of the new career_league row, because it schedules races
			// for whichever league is now current.
			ScheduleRacesAndResetLeagueTableForNewSeason(conn);
			// Runs after the new season is current, since the cleanup views treat every other
			// season as past.
			CleanUpRedundantCareerLeagueData(conn);

			ExecuteQueryVoid(conn, "end transaction;");

			// SeasonNumber is the finished season, one less than the season just created.
			return new CareerLeagueEndOfSeasonSummary {
				SeasonNumber = newSeasonNumber - 1,
				LeagueCode = endOfSeasonLeagueInfo.LeagueCode,
				PlayerRankOneBased = (1 + playerRankLessOne),
				PlayerCar = (LoadPlayerCurrentCarCode()),
				PlayerWasPromoted = playerWasPromoted,
				PlayerRestartedLeague = isEarlyTermination,
				PromotionsDemotions = promotionDemotionInfos.ToArray(),
			};
		}
	}

	/// <summary>
	/// Marks the league being left as one the player was promoted from, queues the next career
	/// track for unlocking and fires achievements on the foreground thread.
	/// </summary>
	void HandlePlayerPromotion(SQLiteDBConnection/*!*/ conn, CareerLeagueEndOfSeasonLeagueInfo fromLeague, CareerLeagueInfo toLeague) {
		StorePlayerPromotedFlagForLeague(conn, fromLeague.LeagueGuid);

		// Work out progress towards entire career
		int entryLeagueIndex = CareerLeagues.LeaguesSortedBySeniorityAscending.FirstIndex(x => x.LeagueCode == toLeague.LeagueCode);
		// Progress is the target league's index over the number of leagues; promotion into index 2
		// of 5 leagues gives 0.4.
		var fractionOfSinglePlayerGameCompleted = (float)entryLeagueIndex / ((float)CareerLeagues.LeaguesSortedBySeniorityAscending.Length);

		// Find the next track if this is a new unlock
		int tracksInPlayerProgress = Tracks.TracksUnlockableInCareerOrGlobalMode.Length;
		// The candidate pool is the first ceil(progress × track count) unlockable tracks, e.g. 0.4
		// × 12 = 4.8, rounded up to 5 tracks.
		var currentTracksPool = Tracks.TracksUnlockableInCareerOrGlobalMode.Take((int)Math.Ceiling((double)(fractionOfSinglePlayerGameCompleted * tracksInPlayerProgress))).ToList();
		// Multiplies by the 100 held in MadeUpRaceResult_ApproxTimePerLap, turning 0.4 into 40 for
		// the incremental achievement.
		var percentageOfSinglePlayerGameCompleted = MadeUpRaceResult_ApproxTimePerLap * fractionOfSinglePlayerGameCompleted;
		var currentUnlockedTracks = this.GetUnlockedItems(conn, UnlockedItem.SkuPrefix.Track);
		Predicate<string> isUnlockedPredicate = delegate (string sku) {
			return currentUnlockedTracks.Any(unlocked => unlocked.ItemSku == sku);
		};
		// Queues at most one track: the first in pool order that isn't unlocked yet; nothing is
		// queued when the whole pool is already unlocked.
		var firstUnlockedTrackWhichIsntCurrentlyUnlocked = currentTracksPool.FirstOrDefault(candidate => !isUnlockedPredicate(candidate.UnlockableItemSkuOrNull));
		if (firstUnlockedTrackWhichIsntCurrentlyUnlocked != null) {
			MarkItemAsReadyToUnlock(conn, firstUnlockedTrackWhichIsntCurrentlyUnlocked.UnlockableItemSkuOrNull, UnlockReasonForAnalytics.AwardForProgress);
		}

		// Make the service calls
		var leagueGroupAchievement = toLeague.LeagueGroup.UnlocksAchievementOnEntry;
		// The achievement calls run later on the foreground thread and are not awaited; the values
		// they use are computed beforehand, so the closure doesn't touch the database.
		BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(() => {
			GameServiceUtil.UnlockAchievement(AchievementType.SinglePlayerPromotedOne);
			GameServiceUtil.UnlockAchievementIncremental(AchievementType.SinglePlayerTopLeagueWon, percentageOfSinglePlayerGameCompleted);

			if (leagueGroupAchievement.HasValue) {
				GameServiceUtil.UnlockAchievement(leagueGroupAchievement.Value);
			}
		});
	}

	/// <summary>
	/// The view yields one row per driver of the current league; the league fields are read from
	/// the first row only and each row adds one driver.
	/// </summary>
	CareerLeagueEndOfSeasonLeagueInfo GetPlayerCareerLeagueEndOfSeasonLeagueInfo(SQLiteDBConnection/*!*/ conn) {
		CareerLeagueEndOfSeasonLeagueInfo results = null;
		using (var q = new SQLiteQuery(conn.Db, "select * from player_career_league_end_of_season_info")) {
			while (q.Step()) {
				if (results == null) {
					results = new CareerLeagueEndOfSeasonLeagueInfo(q);
				}
				results.Drivers.Add(new CareerLeagueEndOfSeasonDriverInfo(q));
			}
		}
		if (results == null) {
			throw new InvalidOperationException("Can't get end of season info, because there is no row in player_career_league_end_of_season_info. The season data should have been initialised before now.");
		}
		// Sorted best first, so index 0 is the leader and the last indices are the demotion slots
		// used by ProcessCareerEndOfSeason.
		results.Drivers = results.Drivers.OrderByDescending(d => d.RankSortOrder).ToList();
		return results;
	}

	public void ResetAllCareerDataAndStartFirstSeason(NationalityService nationalityService) {
		using (var conn = Connect()) {
			this.ResetAllCareerDataAndStartFirstSeason(nationalityService, conn);
		}
	}
	/// <summary>
	/// Wipes all career leagues, removes drivers now in no league, then creates season 1 in the
	/// most junior league. The delete script commits its own transaction before the creation
	/// transaction begins.
	/// </summary>
	void ResetAllCareerDataAndStartFirstSeason(NationalityService nationalityService, SQLiteDBConnection/*!*/ conn) {
		GameDb.ExecuteStatementsSequentiallyBySplittingOnBlankLines(conn, DeleteAllCareerDataSql);
		DeleteDriversExceptPlayerWhoAreNotInAnyLeague(conn);

		var playerDriver = LoadPlayerDriver(conn);
		// The player driver must already exist, because it is added as the last member of the
		// first league.
		if (playerDriver == null) {
			throw new InvalidOperationException("Tried to start career, but no player driver exists");
		}

		ExecuteQueryVoid(conn, "begin transaction;");
		// Index 0 of the seniority list is the most junior league, where every career starts.
		var firstLeague = CareerLeagues.LeaguesSortedBySeniorityAscending[0];

		// Start the first league season
		CreateInitialPlayerCareerLeagueData(nationalityService, conn, firstLeague, playerDriver);
		ScheduleRacesAndResetLeagueTableForNewSeason(conn);
		ExecuteQueryVoid(conn, "end transaction;");
	}

	// To be called when starting a new career league season
	void ScheduleRacesAndResetLeagueTableForNewSeason(SQLiteDBConnection/*!*/ conn) {
		// Requires a current career league whose code maps to a CareerLeagueInfo; each check
		// throws otherwise.
		var currentLeagueGuid = GetCurrentCareerLeagueGuid(conn);
		if (string.IsNullOrEmpty(currentLeagueGuid)) {
			throw new InvalidOperationException("Can't initialize new season because there's no current career league");
		}

		var fullLeagueInfo = GetCareerLeagueInfo(conn, currentLeagueGuid);
		if (fullLeagueInfo == null) {
			throw new InvalidOperationException("Can't initialize new season because current career league doesn't correspond to any CareerLeagueInfo");
		}

		// One prepared insert reused for every race: the league GUID stays bound at position 1
		// while the other positions are rebound each time. Each race starts NotStarted and as a
		// next-race candidate.
		using (var sqlite = new SQLiteQuery(conn.Db, @"insert into race (league_guid, race_sequence_number, track_code, num_laps, race_status, next_race_candidate) values (?, ?, ?, ?, ?, 1)")) {
			sqlite.BindAt(currentLeagueGuid, 1);
			// Sequence numbers run from 1 to NumRaces.
			for (int i = 1; i <= fullLeagueInfo.NumRaces; i++) {
				sqlite.BindAt(i, 2);
				// The track_code column is NOT NULL, so a placeholder is written and replaced once
				// RecomputeTracksForCurrentCareerLeague runs below.
				sqlite.BindAt("tempfake", 3); // This is updated in a moment, too late to be included here like other columns
				sqlite.BindAt(fullLeagueInfo.NumLaps, 4);
				sqlite.BindAt(Race.FormatStatusTextForDb(Race.RaceStatus.NotStarted), 5);
				sqlite.Step();
			}
		}

		// Runs after the races exist; it empties career_league_table for all drivers and inserts 0
		// points for each driver of the current league.
		ExecuteStatementsSequentiallyBySplittingOnBlankLines(conn, InitializeCareerLeagueTable);

		// Replaces every placeholder track code, which works because all the races just inserted
		// are NotStarted.
		this.RecomputeTracksForCurrentCareerLeague(conn, fullLeagueInfo);
	}

	// Called externally or by ScheduleRacesAndResetLeagueTableForNewSeason()
	public void RecomputeTracksForCurrentCareerLeague(CareerLeagueInfo leagueInfo) {
		// Opens its own connection; passing null leagueInfo skips the tier filter.
		using (var conn = Connect()) {
			RecomputeTracksForCurrentCareerLeague(conn, leagueInfo);
		}
	}

	// Different single-player leagues have different track tiers
	void RecomputeTracksForCurrentCareerLeague(SQLiteDBConnection/*!*/ conn, CareerLeagueInfo leagueInfo) {

		// Compute the ideal order of track selection
		IList<TrackInfo> trackSelectionOrder = this.GetTrackSelectionPreferenceOrder(conn, LeagueType.Career);

		// A null leagueInfo keeps every unlocked track in the list.
		if (leagueInfo != null) {
			// Remove any tracks which are not meant to be available at this point in the career
			int leagueIndex = Array.IndexOf(CareerLeagues.LeaguesSortedBySeniorityAscending, leagueInfo);
			// IndexOf gives -1 when this exact info isn't in the seniority array, which also skips
			// the filter.
			if (leagueIndex >= 0) {
				// Tracks are removed while iterating, so the index only advances when the current
				// track is kept.
				for (int trackIndex = 0; trackIndex < trackSelectionOrder.Count; ) {
					// This filter shouldn't remove too many tracks, as otherwise we can't guarantee the player will be able to reach
					// different tracks in the league races
					const int MinSpareTracksRequired = 3;
					var thisTrackSceneInfo = trackSelectionOrder[trackIndex].SceneInfo;
					// The size check is made before each removal, so removal stops once fewer than
					// 3 tracks remain; with exactly 3 left one more can still go, leaving 2.
					if (trackSelectionOrder.Count >= MinSpareTracksRequired && thisTrackSceneInfo.ExcludeBeyondCareerLeagueZeroBased.HasValue) {
						// Removed once the league index is past the track's limit: at index 2 a
						// track limited to 1 goes, one limited to 2 stays.
						if (leagueIndex > thisTrackSceneInfo.ExcludeBeyondCareerLeagueZeroBased.Value) {
							trackSelectionOrder.RemoveAt(trackIndex);
							continue; // Not incrementing trackIndex preserves the loop invariant
						}
					}
					++trackIndex;
				}
			}
		}

		// Races come back in sequence order, so tracks are dealt out in preference order.
		var raceRows = this.GetRacesByLeague(conn, GetCurrentCareerLeagueGuid(conn));
		for (int i = 0; i < raceRows.Count; ++i) {
			// Tracks are dealt round-robin: 5 races over 3 tracks get tracks 0, 1, 2, 0, 1. The
			// list must hold at least one track, since i % 0 throws.
			var thisNewTrackInfo = trackSelectionOrder[i % trackSelectionOrder.Count];
			// Races already in progress or finished keep their track; only upcoming races are
			// rewritten.
			if (raceRows[i].Status == Race.RaceStatus.NotStarted) {
				conn.Query("update race set track_code=? where race_id=?")
					.Bind(thisNewTrackInfo.TrackCode.ToString())
					.Bind(raceRows[i].RaceId)
					.ExecVoid();
			}
		}
	}

	/// <summary>
	/// Inserts a bare league row with a fresh random GUID; the caller adds the career, friends or
	/// global row that references it.
	/// </summary>
	string CreateNewLeague(SQLiteDBConnection/*!*/ conn) {
		var newLeagueGuid = System.Guid.NewGuid().ToString();
		using (var q = new SQLiteQuery(conn.Db, "insert into league (league_guid) values (?)")) {
			q.Bind(newLeagueGuid);
			q.Step();
		}
		return newLeagueGuid;
	}

	/// <summary>
	/// The career row starts with player_got_promoted 0; the unique (season_number, league_code)
	/// constraint rejects a second league with the same code in one season.
	/// </summary>
	string CreateLeagueForNewCareerSeason(SQLiteDBConnection/*!*/ conn, string leagueCode, int seasonNumber, ICollection<Driver> associatedDrivers) {
		var newLeagueGuid = CreateNewLeague(conn);

		using (var q = new SQLiteQuery(conn.Db, "insert into career_league (league_guid, season_number, league_code, player_got_promoted) values (?, ?, ?, 0)")) {
			q.Bind(newLeagueGuid);
			q.Bind(seasonNumber);
			q.Bind(leagueCode);
			q.Step();
		}

		EnsureDriversAssociatedWithLeague(conn, associatedDrivers, newLeagueGuid);

		return newLeagueGuid;
	}


	/// <summary>
	/// Sets the flag on the league the player is leaving, not on the newly created one.
	/// </summary>
	void StorePlayerPromotedFlagForLeague(SQLiteDBConnection/*!*/ conn, string leagueGuid) {
		conn.Query("update career_league set player_got_promoted=1 where league_guid=?")
			.Bind(leagueGuid)
			.ExecVoid();
	}

	/// <summary>
	/// Creates numNpcs NPCs with random names, a skill drawn for this league and a car chosen for
	/// that skill, saves each and links them all to the league; 0 yields an empty array.
	/// GetRandomNames must return at least numNpcs names.
	/// </summary>
	NpcDriver[] PopulateCareerLeagueWithRandomNPCs(NationalityService nationalityService, SQLiteDBConnection/*!*/ conn, string leagueGuid, CareerLeagueInfo leagueInfo, int numNpcs) {
		var npcNames = PopulationDb.Instance.GetRandomNames(nationalityService, numNpcs);
		var result = new NpcDriver[numNpcs];
		for (int i = 0; i < numNpcs; i++) {
			var npcSkill = leagueInfo.GetRandomNpcSkill();
			result[i] = new NpcDriver(System.Guid.NewGuid().ToString(), npcNames[i].Nationality.CountryCode, CarCode.CreateRandomCarCodeForNpcSkill(npcSkill), npcNames[i].FirstName, npcNames[i].LastName, npcSkill);
			// Saved with the isNew path, which uses replace into, so an existing row with the same
			// GUID would be overwritten rather than rejected.
			SaveNpcDriver(conn, result[i], true);
		}
		// All new NPCs are linked in one pass with the same joined timestamp.
		EnsureDriversAssociatedWithLeague(conn, result, leagueGuid);
		return result;
	}

	/// <summary>
	/// Builds season 1: a league with no drivers, 9 NPCs, then the player, giving
	/// CareerDriversPerLeague drivers.
	/// </summary>
	void CreateInitialPlayerCareerLeagueData(NationalityService nationalityService, SQLiteDBConnection/*!*/ conn, CareerLeagueInfo leagueInfo, PcDriver playerDriver) {
		// Create a league for the initial season
		var newLeagueGuid = this.CreateLeagueForNewCareerSeason(conn, leagueInfo.LeagueCode, 1, new Driver[0]);

		// Create one less NPC than usual, as the player will count as the tenth driver
		var numNpcDrivers = CareerDriversPerLeague - 1;
		this.PopulateCareerLeagueWithRandomNPCs(nationalityService, conn, newLeagueGuid, leagueInfo, numNpcDrivers);

		// Associate them with the league, plus the player
		this.EnsureDriversAssociatedWithLeague(conn, new PcDriver[] { playerDriver }, newLeagueGuid);
	}

	/// <summary>
	/// Completes a career race left in progress: NPCs lacking a result get a fabricated one, the
	/// player gets a forfeit if missing, and then points go to every driver by final order.
	/// </summary>
	void FinaliseInProgressCareerRace(SQLiteDBConnection/*!*/ conn, Race raceInfo) {
		// First ensure all drivers have a result
		var raceResultsOrdered = this.GetRaceResultsByRaceOrderedByRank(conn, raceInfo.RaceId);
		var driversInLeague = Instance.GetDriversByLeague(conn, raceInfo.LeagueGuid);

		var raceResultsByDriver = raceResultsOrdered.ToDictionary(x => x.DriverGuid, x => x);
		// Fallback base times when nobody has a result yet: laps × 100 for the finish time and 100
		// for the best lap.
		float raceFinishTimeForFakeResults = raceInfo.NumLapsInRace * MadeUpRaceResult_ApproxTimePerLap;
		float bestLapTimeForFakeResults = MadeUpRaceResult_ApproxTimePerLap;
		if (raceResultsOrdered.Count > 0) {
			// Fabricated finishes start after the slowest existing result, and the average best
			// lap is the reference lap time.
			raceFinishTimeForFakeResults = raceResultsOrdered.Max(x => x.TotalRaceTime);
			bestLapTimeForFakeResults = raceResultsOrdered.Average(x => x.BestLapTime);
		}

		// Shuffle NPCs without results. Range of 0.1 means some NPCs will finish before higher-skilled ones.
		// Shuffled list is used to be fair. E.g., if we assigned winning status to the first NPC it would
		// lead to us always assigning last place to the NPCs from the end of the array otherwise.
		List<NpcDriver> npcDriversWithoutResult = driversInLeague.OfType<NpcDriver>()
			.Where(d => !raceResultsByDriver.ContainsKey(d.DriverGuid))
			.OrderByDescending(d => NumericUtils.ThreadSafeRandomNormallyDistributed(d.Skill, 0.1f))
			.ToList();
		for (int i = 0; i < npcDriversWithoutResult.Count; i++) {
			var npc = npcDriversWithoutResult[i];
			// Best lap is 0.85 × average plus the absolute value of a normal sample with mean 0.15
			// × average and deviation 5; with a 60 s average that is 51 plus about 9. The finish
			// time is the previous fabricated finish plus a non-negative random gap, so fabricated
			// finishers land in list order behind every existing result.
			var newResult = new RaceResult(raceInfo.RaceId, raceInfo.SequenceNumber, npc.DriverGuid, npc.CarCode, 0.85f * bestLapTimeForFakeResults + Math.Abs(NumericUtils.ThreadSafeRandomNormallyDistributed(bestLapTimeForFakeResults * 0.15f, 5)), raceFinishTimeForFakeResults + Math.Abs(NumericUtils.ThreadSafeRandomNormallyDistributed(0, 5)), false, null, null, null, null, 1);
			// Chains the next NPC's base from this one, so fabricated finish times never decrease.
			raceFinishTimeForFakeResults = newResult.TotalRaceTime;
			// Ignore leaves any row that already exists for this race and driver untouched.
			InsertRaceResult(conn, LeagueType.Career, newResult, needsSync: false, conflictHandling: ConflictHandling.Ignore);
			// Appending keeps raceResultsOrdered in final order for the points loop: existing
			// results (finishers by time, then forfeits) followed by the fabricated ones.
			raceResultsOrdered.Add(newResult);
		}

		// If the player hasn't finished the race but is in the league still, add a time-out for them
		var playerDriver = LoadPlayerDriver(conn);
		// The player's driver row must exist here; LoadPlayerDriver returns null otherwise.
		bool playerIsInLeague = driversInLeague.Any(d => d.DriverGuid == playerDriver.DriverGuid);
		if (playerIsInLeague && !raceResultsByDriver.ContainsKey(playerDriver.DriverGuid)) {
			var playerCarCode = this.LoadPlayerCurrentCarCode();
			// The forfeit time is 60 after the last fabricated finish, placing the player behind
			// everyone fabricated.
			var playerRaceFinishTimeForFakeResults = raceFinishTimeForFakeResults + 60;
			var playerResult = InsertRaceForfeitResult(conn, LeagueType.Career, raceInfo.LeagueGuid, raceInfo.RaceId, raceInfo.SequenceNumber, playerDriver.DriverGuid, playerCarCode, playerRaceFinishTimeForFakeResults, needsSync: false, conflictHandling: ConflictHandling.Ignore, track: raceInfo.Track, numLaps: raceInfo.NumLapsInRace);
			// Added last, so the player takes the final position in the points loop.
			raceResultsOrdered.Add(playerResult);
		}

		// Assert that everything in league has a result
		if (raceResultsOrdered.Count != driversInLeague.Length) {
			throw new InvalidOperationException("raceResultsOrdered.Count should equal driversInLeague.Length");
		}

		// Award points to current league standings
		var pointsAwardedLookup = LoadCurrentCareerLeaguePointsByDriverGuid(conn);
		for (int i = 0; i < raceResultsOrdered.Count; ++i) {
			var thisDriverGuid = raceResultsOrdered[i].DriverGuid;
			var previousDriverPoints = pointsAwardedLookup[thisDriverGuid];
			// Position i earns entry i of the award table (10 for first down to 1 for eighth);
			// positions beyond the table, such as ninth and tenth, earn 0.
			var thisDriverPointsAwarded = (i < CareerLeaguePointsAwardedForRank.Length) ? CareerLeaguePointsAwardedForRank[i] : 0;
			this.UpdateCareerLeagueTablePoints(conn, thisDriverGuid, previousDriverPoints + thisDriverPointsAwarded);
		}
	}

	/// <summary>
	/// Uses the current client time as the joined timestamp.
	/// </summary>
	void EnsureDriversAssociatedWithLeague(SQLiteDBConnection/*!*/ conn, ICollection<Driver>/*!*/ drivers, string/*!*/ leagueGuid) {
		this.EnsureDriversAssociatedWithLeague(conn, drivers, leagueGuid, NumericUtils.GetClientDateNowJavaScriptTicks());
	}

	/// <summary>
	/// insert or ignore against the single_driver_entry_per_league constraint makes this
	/// repeatable; an existing link keeps its original joined ticks.
	/// </summary>
	void EnsureDriversAssociatedWithLeague(SQLiteDBConnection/*!*/ conn, ICollection<Driver>/*!*/ drivers, string/*!*/ leagueGuid, long joinedDateTicks) {
		using (var sqlite = new SQLiteQuery(conn.Db, "insert or ignore into league_driver (league_guid, driver_guid, joined_date_ticks) values (?, ?, ?)")) {
			// League and timestamp are bound once; only the driver position is rebound per step.
			sqlite.BindAt(leagueGuid, 1);
			sqlite.BindAt(joinedDateTicks, 3);
			foreach (var driver in drivers) {
				sqlite.BindAt(driver.DriverGuid, 2);
				sqlite.Step();
			}
		}
	}

	/// <summary>
	/// Trims career data that can't affect the current or later seasons: past leagues without the
	/// player, NPC links to past seasons, then results whose driver is no longer linked to that
	/// race's league. The race-result delete must follow the league_driver delete, since its view
	/// finds exactly the results those removed links leave behind.
	/// </summary>
	void CleanUpRedundantCareerLeagueData(SQLiteDBConnection/*!*/ conn) {
		var deleteStatements = new string[] {
				"delete from league where league_guid in (select league_guid from career_league_to_delete)",
				"delete from league_driver where (driver_guid || league_guid) in (select row_identifier from career_league_driver_to_delete)",
				"delete from race_result where (race_id || '_' || driver_guid) in (select row_identifier from race_result_to_delete)"
			};
		// Each row identifier is the same concatenation the matching view builds, so the delete
		// expressions must match the views.
		foreach (var sql in deleteStatements) {
			conn.Query(sql).ExecVoid();
		}
		// This must happen last, because the previous statements remove the league associations it depends on
		DeleteDriversExceptPlayerWhoAreNotInAnyLeague(conn);
	}

	/// <summary>
	/// Points per driver for the whole career_league_table, which after InitializeCareerLeagueTable
	/// only holds current-season drivers.
	/// </summary>
	IDictionary<string, int> LoadCurrentCareerLeaguePointsByDriverGuid(SQLiteDBConnection conn) {
		var result = new Dictionary<string, int>();
		using (var q = new SQLiteQuery(conn.Db, "select driver_guid, points from career_league_table")) {
			while (q.Step()) {
				result.Add(q.GetString("driver_guid"), q.GetInteger("points"));
			}
		}
		return result;
	}

	/// <summary>
	/// Stores a new total; the caller passes the previous points plus this race's award.
	/// </summary>
	void UpdateCareerLeagueTablePoints(SQLiteDBConnection/*!*/ conn, string/*!*/ driverGuid, int currentCareerLeaguePoints) {
		using (var sqlite = new SQLiteQuery(conn.Db, "update career_league_table set points = ? where driver_guid = ?")) {
			sqlite.BindAt(currentCareerLeaguePoints, 1);
			sqlite.BindAt(driverGuid, 2);
			sqlite.Step();
		}
	}
	#endregion

	#region Multiplayer Friends Mode
	/// <summary>
	/// Highest chat sequence number already stored for the league.
	/// </summary>
	public int ChatGetMaxFetchedSequenceNumber(string leagueGuid) {
		using (var conn = Connect()) {
			return conn.Query("select max_chat_message_seq_num_fetched from friends_league where league_guid = ?")
				.Bind(leagueGuid)
				.ExecSingle(row => row.GetInteger("max_chat_message_seq_num_fetched"));
		}
	}

	/// <summary>
	/// Upserts the authors first because chat_message rows reference driver rows, then inserts the
	/// messages in sequence order, all in one transaction. Nothing is done for an empty message
	/// array, even if authors are given.
	/// </summary>
	public void ChatStoreFetchedMessages(string leagueGuid, Chat.FetchedChatMessageAuthor[] distinctAuthors, Chat.FetchedChatMessage[] messages) {
		if (messages.Length == 0) {
			return;
		}
		using (var conn = Connect()) {
			ExecuteQueryVoid(conn, "begin transaction;");

			foreach (var author in distinctAuthors) {
				InsertOrUpdatePcDriver(conn, driverGuid: author.driverGuid, displayName: author.displayName, countryCode: author.countryCode);
			}

			// insert or ignore against the unique (league_guid, sequence_number) index makes
			// fetching the same messages again harmless.
			var chatMsgInsertSql = "insert or ignore into chat_message (league_guid, sequence_number, driver_guid, posted_date_ticks, message_text) values (?, ?, ?, ?, ?)";
			var q = new SQLiteQuery(conn.Db, chatMsgInsertSql);
			// Highest sequence number in this batch, used to advance the fetch marker.
			int maxSeqNum = 0;
			foreach (var msg in messages.OrderBy(m => m.sequenceNumber)) {
				q.BindAt(leagueGuid, 1);
				q.BindAt(msg.sequenceNumber, 2);
				q.BindAt(msg.driverGuid, 3);
				q.BindAt(msg.postedDateTicks, 4);
				q.BindAt(msg.messageText, 5);
				q.Step();
				if (msg.sequenceNumber > maxSeqNum) {
					maxSeqNum = msg.sequenceNumber;
				}
			}

			// The extra condition lets the marker only move forward; a batch of older messages
			// never lowers it.
			conn.Query("update friends_league set max_chat_message_seq_num_fetched = ? where league_guid = ? and max_chat_message_seq_num_fetched < ?")
				.Bind(maxSeqNum)
				.Bind(leagueGuid)
				.Bind(maxSeqNum)
				.ExecVoid();

			ExecuteQueryVoid(conn, "end transaction;");
		}
	}

	/// <summary>
	/// Reads one extra row to learn whether older messages exist, e.g. maxResults 20 reads up to
	/// 21; returns the newest maxResults in ascending order.
	/// </summary>
	public IList<ChatMessage> ChatGetMostRecentMessages(string leagueGuid, int maxResults, out bool hasMore) {
		using (var conn = Connect()) {
			var results = conn.Query("select * from chat_message_fullinfo where league_guid=? order by sequence_number desc limit ?")
				.Bind(leagueGuid)
				.Bind(maxResults + 1)
				.Exec(r => new ChatMessage(r));
			hasMore = results.Count > maxResults;
			// Rows arrive newest first, so Take keeps the newest and the final ordering restores
			// chronological order.
			return results.Take(maxResults).OrderBy(x => x.sequenceNumber).ToList();
		}
	}

	/// <summary>
	/// Pages backwards with the same extra-row check, limited to messages before the given sequence
	/// number.
	/// </summary>
	public IList<ChatMessage> ChatGetOlderMessages(string leagueGuid, int beforeSequenceNumber, int maxResults, out bool hasMore) {
		using (var conn = Connect()) {
			var results = conn.Query("select * from chat_message_fullinfo where league_guid=? and sequence_number < ? order by sequence_number desc limit ?")
				.Bind(leagueGuid)
				.Bind(beforeSequenceNumber)
				.Bind(maxResults + 1)
				.Exec(r => new ChatMessage(r));
			hasMore = results.Count > maxResults;
			return results.Take(maxResults).OrderBy(x => x.sequenceNumber).ToList();
		}
	}

	/// <summary>
	/// Rows are read newest first, so with more than maxResults newer messages this returns the
	/// newest of them and sets hasMore.
	/// </summary>
	public IList<ChatMessage> ChatGetNewerMessages(string leagueGuid, int sinceSequenceNumber, int maxResults, out bool hasMore) {
		using (var conn = Connect()) {
			var results = conn.Query("select * from chat_message_fullinfo where league_guid=? and sequence_number > ? order by sequence_number desc limit ?")
				.Bind(leagueGuid)
				.Bind(sinceSequenceNumber)
				.Bind(maxResults + 1)
				.Exec(r => new ChatMessage(r));
			hasMore = results.Count > maxResults;
			return results.Take(maxResults).OrderBy(x => x.sequenceNumber).ToList();
		}
	}
	#endregion

	#region Coins balance

	public int GetCoinsBalance() {
		using (var conn = Connect()) {
			return GetCoinsBalance(conn);
		}
	}
	/// <summary>
	/// The balance is stored as a 4-byte blob; a missing blob, or one of any other length, yields
	/// InitialCoinsBalance.
	/// </summary>
	int GetCoinsBalance(SQLiteDBConnection conn) {
		var currentBalanceDat = ReadPrefBytesOrNull(conn, PrefKey_CoinsBalanceDat);
		if (currentBalanceDat == null || currentBalanceDat.Length != 4) {
			return InitialCoinsBalance;
		}
		// Combines the bytes with the mask and reads them in BitConverter's machine byte order,
		// the same way AdjustCoinsBalance writes them.
		return BitConverter.ToInt32(XorArrays(currentBalanceDat, CoinsDatMask), 0);
	}

	/// <summary>
	/// Must stay exactly 4 bytes long, the size of an int, or XorArrays throws on every read and
	/// write.
	/// </summary>
	static readonly byte[] CoinsDatMask = new byte[] { 0x00, 0x00, 0x00, 0x00 };

	/// <summary>
	/// Does nothing when the database file doesn't exist yet, instead of creating it.
	/// </summary>
	public void AdjustCoinsBalance(int deltaFromShortLivedVariable) {
		using (var conn = Connect(returnNullIfDatabaseDoesNotExist: true)) {
			if (conn != null) {
				AdjustCoinsBalance(conn, deltaFromShortLivedVariable);
			}
		}
	}

	/// <summary>
	/// Read-modify-write of the balance on the caller's connection. Returns false only when asked
	/// to refuse unaffordable deductions and the result would be negative; otherwise the new value
	/// is written even if negative. E.g. 3500 with a delta of −4000 returns false with the flag set
	/// but stores −500 without it.
	/// </summary>
	bool AdjustCoinsBalance(SQLiteDBConnection conn, int deltaFromShortLivedVariable, bool failIfIsDeductionAndCannotAfford = false) {
		int currentBalance = GetCoinsBalance(conn);
		int newBalance = currentBalance + deltaFromShortLivedVariable;
		if (failIfIsDeductionAndCannotAfford && deltaFromShortLivedVariable < 0 && newBalance < 0) {
			return false;
		}

		byte[] newBalanceDat = XorArrays(BitConverter.GetBytes(newBalance), CoinsDatMask);
		WritePref(conn, PrefKey_CoinsBalanceDat, newBalanceDat);
		return true;
	}

	/// <summary>
	/// Byte-wise XOR of two equal-length arrays into a new array; the inputs are not modified.
	/// </summary>
	static byte[] XorArrays(byte[] array1, byte[] array2) {
		// Not recommended for use with anything cryptographically sensitive
		if (array1.Length != array2.Length) {
			throw new ArgumentException("Arrays are of different lengths");
		}
		int n = array1.Length; 
		byte[] result = new byte[n]; 
		for (int i = 0; i < n; i++) {
			result[i] = (byte)(array1[i] ^ array2[i]);
		}
		return result; 
	}
	#endregion

	#region Friends leagues

	/// <summary>
	/// Checks every track code before writing anything, then stores the league, creator,
	/// friends_league row, races and the player's membership in one transaction. Returns null on
	/// success or an error message; the player driver must already exist.
	/// </summary>
	public string InsertFriendsLeagueAndGetErrorMessage(FriendsMultiplayer.CreateLeagueResponse leagueInfo) {
		// Make sure it's all valid before inserting anything
		var unknownTrack = leagueInfo.races.FirstOrDefault(r => Tracks.Find(r.trackCode, false) == null);
		if (unknownTrack != null) {
			return "Unknown track code: " + unknownTrack.trackCode;
		}

		// Success, so store it locally
		using (var conn = Connect()) {
			ExecuteQueryVoid(conn, "begin transaction;");
			// The league row goes in first because the friends_league, race and league_driver rows
			// reference it.
			using (var q = new SQLiteQuery(conn.Db, "insert into league (league_guid) values (?)")) {
				q.Bind(leagueInfo.leagueGuid);
				q.Step();
			}

			// The creator is upserted only when the response carries its details.
			if (leagueInfo.createdByDriverInfo != null) {
				InsertOrUpdatePcDriver(conn, leagueInfo.createdByDriverGuid, leagueInfo.createdByDriverInfo.displayName, leagueInfo.createdByDriverInfo.countryCode);
			}

			// Server activity counters and chat markers start at 0 and the last-opened time is
			// now, so the new league sorts first in LoadAllFriendsLeaguesSummaries.
			using (var q = new SQLiteQuery(conn.Db, "insert into friends_league (league_guid, league_name, laps_per_race, created_by_driver_guid, server_last_activity_number, server_last_activity_date_ticks, server_max_chat_message_seq_num, last_opened_client_date_ticks, max_chat_message_seq_num_fetched) values (?, ?, ?, ?, 0, 0, 0, ?, 0)")) {
				q.Bind(leagueInfo.leagueGuid);
				q.Bind(leagueInfo.leagueName);
				q.Bind(leagueInfo.lapsPerRace);
				q.Bind(leagueInfo.createdByDriverGuid);
				q.Bind(NumericUtils.GetClientDateNowJavaScriptTicks());
				q.Step();
			}

			// Races keep the server's sequence numbers, track codes and lap counts and all start
			// NotStarted as next-race candidates.
			using (var sqlite = new SQLiteQuery(conn.Db, @"insert into race (league_guid, race_sequence_number, track_code, num_laps, race_status, next_race_candidate) values (?, ?, ?, ?, ?, 1)")) {
				sqlite.BindAt(leagueInfo.leagueGuid, 1);
				foreach (var race in leagueInfo.races) {
					sqlite.BindAt(race.raceSequenceNumber, 2);
					sqlite.BindAt(race.trackCode, 3);
					sqlite.BindAt(race.numLaps, 4);
					sqlite.BindAt(Race.FormatStatusTextForDb(Race.RaceStatus.NotStarted), 5);
					sqlite.Step();
				}
			}

			var playerDriver = LoadPlayerDriver(conn);
			// Uses the server's join time for the player rather than the local clock.
			EnsureDriversAssociatedWithLeague(conn, new PcDriver[] { playerDriver }, leagueInfo.leagueGuid, leagueInfo.playerJoinedDateTicks);

			ExecuteQueryVoid (conn, "end transaction;");
			return null; // Success
		}
	}

	/// <summary>
	/// Deleting the league row cascades to friends_league, races, results, league_driver and chat
	/// messages.
	/// </summary>
	public void DeleteDiscardedFriendsLeague (string leagueGuid) {
		using (var conn = Connect ()) {
			conn.Query ("delete from league where league_guid=?")
				.Bind(leagueGuid)
				.ExecVoid();
		}
	}

	/// <summary>
	/// A far-future cutoff makes the first page start from the most recently opened league.
	/// </summary>
	public IList<FriendsLeaguesSummary> LoadAllFriendsLeaguesSummaries(int takeMax, out bool hasMore) {
		return LoadAllFriendsLeaguesSummaries(takeMax, NumericUtils.DistantFutureJavaScriptDateTicks, out hasMore);
	}

	/// <summary>
	/// Keyset paging on last-opened time: each call takes leagues opened strictly before the
	/// cutoff, newest first; pass the last returned league's time to get the next page. It reads
	/// takeMax + 1 rows so the extra one only sets hasMore.
	/// </summary>
	public IList<FriendsLeaguesSummary> LoadAllFriendsLeaguesSummaries(int takeMax, long skipUntilAfterLastOpenedTicks, out bool hasMore) {
		hasMore = false;
		using (var conn = Connect()) {
			var results = new List<FriendsLeaguesSummary>();
			using (var q = new SQLiteQuery(conn.Db, "select * from friends_leagues_summary where last_opened_client_date_ticks < ? order by last_opened_client_date_ticks desc limit ?")) {
				q.Bind(skipUntilAfterLastOpenedTicks);
				q.Bind(takeMax + 1);
				while (q.Step()) {
					if (results.Count < takeMax) {
						results.Add(new FriendsLeaguesSummary(q));
					} else {
						hasMore = true;
					}
				}
			}
			return results;
		}
	}

	/// <summary>
	/// One placeholder per GUID, bound in the same order; only leagues the player belongs to
	/// appear, because the view joins player_driver.
	/// </summary>
	public IList<FriendsLeaguesSummary> LoadAllFriendsLeaguesSummaries(string[] leagueGuids) {
		using (var conn = Connect()) {
			var placeholders = string.Join(",", leagueGuids.Select(x => "?").ToArray());
			var q = conn.Query("select * from friends_leagues_summary where league_guid in (" + placeholders + ")");
			foreach (var guid in leagueGuids) {
				q.Bind(guid);
			}
			return q.Exec(row => new FriendsLeaguesSummary(row));
		}
	}

	public FriendsLeaguesSummary LoadFriendsLeagueSummary(string leagueGuid) {
		using (var conn = Connect()) {
			return LoadFriendsLeagueSummary(conn, leagueGuid);
		}
	}

	/// <summary>
	/// Reads the server activity number and timestamp last stored for the league.
	/// </summary>
	public Sync.LastActivityInfo GetFriendsLeagueLastActivityInfo(string leagueGuid) {
		using (var conn = Connect()) {
			return conn.Query("select server_last_activity_number, server_last_activity_date_ticks from friends_league where league_guid = ?")
				.Bind(leagueGuid)
				.ExecSingle(row => new Sync.LastActivityInfo {
					number = row.GetInteger("server_last_activity_number"),
					ticks = row.GetLong("server_last_activity_date_ticks")
				});
		}
	}

	/// <summary>
	/// Takes at most 20 GUIDs, the GetQueryPlaceholders limit; GUIDs without a friends_league row
	/// are simply absent from the dictionary.
	/// </summary>
	public Dictionary<string, Sync.LastActivityInfo> GetFriendsLeaguesLastActivityInfos(string[] leagueGuids) {
		using (var conn = Connect()) {
			var placeholders = GetQueryPlaceholders(leagueGuids.Length);
			var q = conn.Query("select league_guid, server_last_activity_number, server_last_activity_date_ticks from friends_league where league_guid in (" + placeholders + ")");
			foreach (var leagueGuid in leagueGuids) {
				q.Bind(leagueGuid);
			}
			var rows = q.Exec(row => new {
				LeagueGuid = row.GetString("league_guid"),
				LastActivity = new Sync.LastActivityInfo {
					number = row.GetInteger("server_last_activity_number"),
					ticks = row.GetLong("server_last_activity_date_ticks")
				}
			});
			return rows.ToDictionary(x => x.LeagueGuid, x => x.LastActivity);
		}
	}

	// Mustn't actually commit this until all race data for this activity has been written into the DB. Otherwise if the
	// app terminates or is killed we will have no way of knowing that we need to re-sync in order to catch up.
	public void SetFriendsLeagueLastActivityInfo(SQLiteDBConnection conn, string leagueGuid, Sync.LastActivityInfo lastActivity) {
		// Also stores the server's chat sequence number, which friends_leagues_summary exposes
		// next to the locally fetched one.
		conn.Query("update friends_league set server_last_activity_number=?, server_last_activity_date_ticks=?, server_max_chat_message_seq_num=? where league_guid=?")
			.Bind(lastActivity.number)
			.Bind(lastActivity.ticks)
			.Bind(lastActivity.chatMsgSeqNum)
			.Bind(leagueGuid)
			.ExecVoid();
	}

	/// <summary>
	/// Moves the league to the front of the newest-first order used by
	/// LoadAllFriendsLeaguesSummaries.
	/// </summary>
	public void MarkFriendsLeagueAsOpenedNow(string leagueGuid) {
		using (var conn = Connect()) {
			conn.Query("update friends_league set last_opened_client_date_ticks = ? where league_guid = ?")
				.Bind(NumericUtils.GetClientDateNowJavaScriptTicks())
				.Bind(leagueGuid)
				.ExecVoid();
		}
	}

	/// <summary>
	/// Makes every race a next-race candidate again, so league_next_race returns the lowest
	/// sequence number and league_race_counts shows no completed races; stored results are kept.
	/// </summary>
	public void RestartFriendsLeague(string leagueGuid) {
		using (var conn = Connect()) {
			conn.Query("update race set next_race_candidate = 1 where league_guid = ?")
				.Bind(leagueGuid)
				.ExecVoid();
		}
	}

	/// <summary>
	/// Null when the league is missing or the player isn't a member of it.
	/// </summary>
	FriendsLeaguesSummary LoadFriendsLeagueSummary(SQLiteDBConnection/*!*/ conn, string leagueGuid) {
		using (var q = new SQLiteQuery(conn.Db, "select * from friends_leagues_summary where league_guid = ?")) {
			q.Bind(leagueGuid);
			return q.Step() ? new FriendsLeaguesSummary(q) : null;
		}
	}

	/// <summary>
	/// race_result_fullinfo yields one row per race and league driver, with result columns empty
	/// when the driver has no result, so every member gets a table row even before racing.
	/// </summary>
	public IList<MultiplayerLeagueTableRow> GetMultiplayerLeagueTable(string leagueGuid) {
		using (var conn = Connect()) {
			var rows = conn.Query("select * from race_result_fullinfo where league_guid=?")
				.Bind(leagueGuid)
				.Exec(r => RaceResultFullInfo.FromRow(r));

			// Coalesce into by-driver rows
			var tableRows = new Dictionary<string, MultiplayerLeagueTableRow>();
			foreach (var row in rows) {
				var driverGuid = row.Driver.DriverGuid;
				if (!tableRows.ContainsKey(driverGuid)) {
					tableRows.Add(driverGuid, new MultiplayerLeagueTableRow(row.Driver));
				}
				if (row.RaceResult != null) { // It's 'null' for drivers who never attempted any races in the league
					var tableRow = tableRows[driverGuid];
					tableRow.AddResult(row.RaceResult);
				}
			}
			return tableRows.Values.ToList();
		}
	}

	/// <summary>
	/// At most 20 leagues. Rows arrive grouped by league, best rank first, so PlayerRankInfo
	/// receives drivers in rank order. A driver with no awarded points has a null total, which the
	/// view ranks as −1 points, below any driver on 0.
	/// </summary>
	public IDictionary<string, PlayerRankInfo> LoadAllPlayerRankInfos(string[] leagueGuids, string playerDriverGuid) {
		using (var conn = Connect()) {
			var placeholders = GetQueryPlaceholders(leagueGuids.Length);
			var q = conn.Query("select * from league_totals_by_driver_fullinfo where league_guid in (" + placeholders + ") order by league_guid, rank_sort_order desc");
			foreach (var leagueGuid in leagueGuids) {
				q.Bind(leagueGuid);
			}

			var rows = q.Exec(row => new {
				LeagueGuid = row.GetString("league_guid"),
				TotalPoints = row.IsNULL("total_points_awarded") ? (int?)null : row.GetInteger("total_points_awarded"),
				Driver = Driver.FromCurrentRowDetectingType(row)
			});

			var results = new Dictionary<string, PlayerRankInfo>();
			foreach (var row in rows) {
				if (!results.ContainsKey(row.LeagueGuid)) {
					results.Add(row.LeagueGuid, new PlayerRankInfo(row.LeagueGuid, playerDriverGuid));
				}
				var rankInfo = results[row.LeagueGuid];
				rankInfo.AddDriver(row.Driver, row.TotalPoints);
			}

			return results;
		}
	}

	/// <summary>
	/// Other players met in any friends league who aren't already in this league, ordered by
	/// display name, at most maxResults.
	/// </summary>
	public IList<Driver> GetInvitationCandidatesForFriendsLeague(string leagueGuid, int maxResults) {
		using (var conn = Connect()) {
			var sql = @"select distinct d.*
						  from driver d
						  join league_driver ld on d.driver_guid=ld.driver_guid
						  join friends_league fl on fl.league_guid=ld.league_guid --and fl.league_type='friends'
						 where d.driver_type='pc'
						   and ld.driver_guid not in (select driver_guid from league_driver where league_guid=?)
						 order by d.pc_display_name
					 	 limit ?";
			return conn.Query(sql)
				.Bind(leagueGuid)
				.Bind(maxResults)
				.Exec(r => Driver.FromCurrentRowDetectingType(r));
		}
	}

	/// <summary>
	/// Only the player's missing result is filled in, as a forfeit of 600 flagged for sync; other
	/// players' results come from the server.
	/// </summary>
	void FinaliseInProgressFriendsLeagueRace(SQLiteDBConnection/*!*/ conn, RaceWithLeagueType raceInfo) {
		// First ensure all drivers have a result
		var raceResultsOrdered = this.GetRaceResultsByRaceOrderedByRank(conn, raceInfo.RaceId);

		// If the player hasn't finished the race but is in the league still, add a time-out for them
		var playerDriver = LoadPlayerDriver(conn);
		if (!raceResultsOrdered.Any(x => x.DriverGuid == playerDriver.DriverGuid)) {
			var playerCarCode = this.LoadPlayerCurrentCarCode();
			InsertRaceForfeitResult(conn, LeagueType.Friends, raceInfo.LeagueGuid, raceInfo.RaceId, raceInfo.SequenceNumber, playerDriver.DriverGuid, playerCarCode, forfeitRecordTime: 600, needsSync: true, conflictHandling: ConflictHandling.Ignore, track: raceInfo.Track, numLaps: raceInfo.NumLapsInRace);
		}
	}
	#endregion

	#region Global multiplayer

	/// <summary>
	/// Turns 3 into "?,?,?" and 0 into an empty string; counts above 20 throw.
	/// </summary>
	static string GetQueryPlaceholders(int count) {
		// Sqlite doesn't allow queries against simple arrays, so we need to expand them into the query. Probably
		// it's 32k chars max (that's the max SQL statement length) but setting the max to 20 avoids us going
		// ridiculously wrong if we break the rule
		if (count > 20) {
			throw new ArgumentException("Can't query for a lot of things at once, as this expands to generated SQL");
		}
		StringBuilder result = new StringBuilder();
		for (int i = 0; i < count; i++) {
			result.Append("?");
			if (i < count - 1) {
				result.Append(",");
			}
		}
		return result.ToString();
	}

	/// <summary>
	/// True only for a SKU unlocked during this run; optionally removes it so the next call returns
	/// false.
	/// </summary>
	public bool WasTrackRecentlyUnlockedForGlobalMultiplayer(string sku, bool alsoClearEntry) {
		bool result = !String.IsNullOrEmpty(sku) && this.trackSKUsRecentlyUnlockedForGlobalMultiplayer.ContainsKey(sku);
		if (result && alsoClearEntry) {
			this.trackSKUsRecentlyUnlockedForGlobalMultiplayer.Remove(sku);
		}
		return result;
	}

	/// <summary>
	/// Skips SKUs already present, since Dictionary.Add would throw on a duplicate key.
	/// </summary>
	void MarkTrackAsRecentlyUnlockedForGlobalMultiplayer(string sku) {
		if (!this.trackSKUsRecentlyUnlockedForGlobalMultiplayer.ContainsKey(sku)) {
			this.trackSKUsRecentlyUnlockedForGlobalMultiplayer.Add(sku, true);
		}
	}

	public GlobalMultiplayerLeagueSummary GetCurrentGlobalMultiplayerLeague() {
		using (var conn = Connect()) {
			return GetCurrentGlobalMultiplayerLeague(conn);
		}
	}
	/// <summary>
	/// Newest global league by creation_sequence, or null when there is none.
	/// </summary>
	public GlobalMultiplayerLeagueSummary GetCurrentGlobalMultiplayerLeague(SQLiteDBConnection/*!*/ conn) {
		return conn.Query(@"select * from player_current_global_multiplayer_league")
			.Exec(r => new GlobalMultiplayerLeagueSummary(r))
			.FirstOrDefault();
	}

	/// <summary>
	/// False when the database file is missing, there is no current global league, or all its races
	/// are still NotStarted.
	/// </summary>
	public bool HasGlobalMultiplayerLeagueWithSomeRaceStarted() {
		using (var conn = Connect(returnNullIfDatabaseDoesNotExist: true)) {
			return conn != null && GetCurrentGlobalMultiplayerLeagueRaces(conn).Any(x => x.Status != Race.RaceStatus.NotStarted);
		}
	}

	/// <summary>
	/// Recent replay GUIDs, trimmed to the newest 250 by InsertGlobalMultiplayerLeague.
	/// </summary>
	public IList<string> GetRecentlySeenGlobalMultiplayerReplayGuids() {
		using (var conn = Connect()) {
			return conn.Query("select replay_guid from global_multiplayer_recent_replay_guid")
				.Exec(r => r.GetString("replay_guid"));
		}
	}

	/// <summary>
	/// Writes each award's points for the race; then, once every race of the current league is
	/// Finished, decides promotion and records the finished league in analytics.
	/// </summary>
	public void AwardGlobalMultiplayerPointsAndPossiblePromotion(int raceId, Sync.GlobalMultiplayerPointsAward[] awards) {
		using (var conn = Connect()) {
			using (var q = new SQLiteQuery(conn.Db, "update race_result set points_awarded=? where race_id=? and driver_guid=?")) {
				// The race id is bound once; points and driver are rebound for each award.
				q.BindAt(raceId, 2);
				foreach (var award in awards) {
					q.BindAt(award.points, 1);
					q.BindAt(award.driverGuid, 3);
					q.Step();
				}
			}

			var races = GetCurrentGlobalMultiplayerLeagueRaces(conn);
			var unfinishedRaces = races.Where(r => r.Status != Race.RaceStatus.Finished);
			// Earlier calls stop after writing points; the promotion check runs only when no race
			// is left unfinished.
			if (!unfinishedRaces.Any()) {
				// League is now complete, so check if player earned a promotion, and record analytics
				var playerDriver = LoadPlayerDriver(conn);
				var leagueTable = GetCurrentGlobalMultiplayerLeagueTableRowsOrdered(conn);
				// The table is ordered by points descending then total time, so index 0 leads; -1
				// means the player isn't in it and counts as 0 points.
				var playerLeagueRankZeroBased = leagueTable.FirstIndex(r => r.Driver.DriverGuid == playerDriver.DriverGuid);
				var playerLeaguePoints = playerLeagueRankZeroBased < 0 ? 0 : leagueTable[playerLeagueRankZeroBased].TotalPoints;
				var playerWasPromoted = false;
				// Need 1 or more points, and be in 1st or 2nd place
				if (playerLeaguePoints > 0 && playerLeagueRankZeroBased < 2) {
					// Promotion needs a top-two place (index 0 or 1) and at least one point, so a
					// league finished on zero points never promotes.
					var playerLeagueRow = leagueTable[playerLeagueRankZeroBased];
					if (playerLeagueRow.TotalPoints > 0) {
						// Sets was_promoted and queues a track unlock only on this league's first
						// promotion.
						UpdateGlobalMultiplayerLeagueSetPlayerWasPromoted(conn);
						playerWasPromoted = true;
					}
				}
				var gml = GetCurrentGlobalMultiplayerLeague(conn);
				var currentCar = LoadPlayerCurrentCarCode();
				// Rank is reported one-based, and as 0 for a player missing from the table.
				AnalyticsService.RecordFinishedGlobalMultiplayerLeague(playerDriver.DriverGuid, gml.LeagueGuid, currentCar.Model, playerRank: 1 + playerLeagueRankZeroBased, playerWasPromoted: playerWasPromoted, playerRestartedLevel: false);
			}
		}
	}

	/// <summary>
	/// Discards the current global league and all its data so a new league can be inserted.
	/// </summary>
	public void RestartCurrentGlobalMultiplayerLevel() {
		using (var conn = Connect()) {
			DeleteCurrentGlobalMultiplayerLeague(conn);
		}
	}

	/// <summary>
	/// Deleting the league row cascades to its races, results and driver links, and analytics
	/// records a restart with rank 0. Nothing is deleted or recorded without a current league.
	/// </summary>
	void DeleteCurrentGlobalMultiplayerLeague(SQLiteDBConnection/*!*/ conn) {
		var playerDriver = LoadPlayerDriver(conn);
		var currentCar = LoadPlayerCurrentCarCode();
		var gml = GetCurrentGlobalMultiplayerLeague(conn);
		if (gml != null) {
			conn.Query("delete from league where league_guid=?").Bind(gml.LeagueGuid).ExecVoid();
			AnalyticsService.RecordFinishedGlobalMultiplayerLeague(playerDriver.DriverGuid, gml.LeagueGuid, currentCar.Model, playerRank: 0, playerWasPromoted: false, playerRestartedLevel: true);
		}
	}

	/// <summary>
	/// Replaces the active global league in one transaction: discards an unfinished current league,
	/// drops other players from every global league, stores the new league with its drivers, races
	/// and placeholder results, refreshes the replay history, then removes orphaned drivers.
	/// </summary>
	public void InsertGlobalMultiplayerLeague(GlobalMultiplayer.MultiplayerLeagueData leagueInfo) {
		using (var conn = Connect()) {

			ExecuteQueryVoid(conn, "begin transaction;");

			// Clean up any outstanding tournament data
			var races = GetCurrentGlobalMultiplayerLeagueRaces(conn);
			var unfinishedRaces = races.Where(r => r.Status != Race.RaceStatus.Finished);
			var existingUnfinishedLeague = unfinishedRaces.Any();
			// Finished leagues are kept, so their races still count in
			// global_multiplayer_league_track_selection_stats.
			if (existingUnfinishedLeague) {
				DeleteCurrentGlobalMultiplayerLeague(conn);
			}
			// Keeps the player's links to past global leagues, which the history view needs, while
			// removing everyone else's, so those drivers become orphans deleted at the end.
			ExecuteQueryVoid(conn, "delete from league_driver where ROWID in (select league_driver_rowid from global_multiplayer_drivers_except_player)");

			// The player driver must exist, since it is added to the league's driver list below.
			var playerDriver = LoadPlayerDriver(conn);
			
			// Now insert new league and related data
			long leagueInsertClientDateNowTicks = NumericUtils.GetClientDateNowJavaScriptTicks();
			conn.Query("insert into league (league_guid) values (?)")
				.Bind(leagueInfo.LeagueGuid)
				.ExecVoid();
			// The autoincrement creation_sequence makes this row the current league for
			// player_current_global_multiplayer_league.
			conn.Query("insert into global_multiplayer_league (league_guid, level_number, laps_per_race, was_promoted, num_unlocked_tracks_by_promotion, num_races_with_current_car_before_offer, min_reward, max_reward, created_date_ticks) values (?, ?, ?, 0, ?, ?, ?, ?, ?)")
				.Bind(leagueInfo.LeagueGuid)
				.Bind(leagueInfo.Level)
				.Bind(leagueInfo.NumLapsPerRace)
				.Bind(leagueInfo.NumUnlockedTracksByPromotion)
				.Bind(leagueInfo.NumRacesWithCurrentCarBeforeOffer)
				.Bind((double)leagueInfo.MinRewardCoins)
				.Bind((double)leagueInfo.MaxRewardCoins)	
				.Bind(leagueInsertClientDateNowTicks)
				.ExecVoid();
			// Other drivers are upserted so known ones get fresh names, nationality, level and
			// location.
			foreach (var driver in leagueInfo.DriversExcludingPlayer) {
				InsertOrUpdatePcDriver(conn, driver);
			}
			List<Driver> driversToAssociateWithLeague = leagueInfo.DriversExcludingPlayer.Cast<Driver>().ToList();
			driversToAssociateWithLeague.Add(playerDriver);
			// Every driver joins with the same timestamp as the league creation.
			EnsureDriversAssociatedWithLeague(conn, driversToAssociateWithLeague.ToList(), leagueInfo.LeagueGuid, leagueInsertClientDateNowTicks);
			foreach (var race in leagueInfo.Races) {
				conn.Query(@"insert into race (league_guid, race_sequence_number, track_code, num_laps, race_status, next_race_candidate) values (?, ?, ?, ?, ?, 1)")
					.Bind(leagueInfo.LeagueGuid)
					.Bind(race.SequenceNumber)
					.Bind(race.TrackCode)
					.Bind(leagueInfo.NumLapsPerRace)
					.Bind(Race.FormatStatusTextForDb(Race.RaceStatus.NotStarted))
					.ExecVoid();
				// The race_id just generated by the insert, needed by the results below.
				var raceId = (int)conn.Db.LastInsertRowId();
				foreach (var recording in race.ResultRecordings) {
					// Placeholder results with 0 lap and total time;
					// FinaliseInProgressGlobalMultiplayerRace treats a total of 0 as unfinished
					// and later fills in a fabricated time.
					var raceResult = new RaceResult(raceId, race.SequenceNumber, recording.DriverGuid, recording.CarCode, 0, 0, false, null, recording.StartGridPos, recording.ReplayGuid, null, recording.TimeScale);
					InsertRaceResult(conn, LeagueType.Global, raceResult, false, ConflictHandling.Ignore);
				}
			}
			// insert or replace on the unique replay_guid deletes an existing row and reinserts it
			// with a new seq_num, so a replay seen again moves to the newest end.
			conn.Query("insert or replace into global_multiplayer_recent_replay_guid (replay_guid) select rr.replay_guid from global_multiplayer_league gml join race r on r.league_guid = gml.league_guid join race_result rr on rr.race_id = r.race_id where gml.league_guid = ?")
				.Bind(leagueInfo.LeagueGuid)
				.ExecVoid();
			// Keeps only the 250 rows with the highest seq_num.
			conn.Query("delete from global_multiplayer_recent_replay_guid where not seq_num in (select seq_num from global_multiplayer_recent_replay_guid order by seq_num desc limit ?)")
				.Bind(250)
				.ExecVoid();
			// Must follow the league_driver delete above, which is what leaves other players
			// without any league.
			DeleteDriversExceptPlayerWhoAreNotInAnyLeague(conn);

			ExecuteQueryVoid(conn, "end transaction;");
		}
	}

	/// <summary>
	/// Needs a current global league. Only the league's first promotion does any work; the queued
	/// track is the first of the first NumUnlockedTracksByPromotion unlockable tracks that isn't
	/// unlocked yet.
	/// </summary>
	void UpdateGlobalMultiplayerLeagueSetPlayerWasPromoted(SQLiteDBConnection/*!*/ conn) {
		var existing = this.GetCurrentGlobalMultiplayerLeague(conn);
		if (!existing.WasPromoted) {
			conn.Query("update global_multiplayer_league set was_promoted=1 where league_guid=?")
				.Bind(existing.LeagueGuid)
				.ExecVoid();

			// Mark the next track to be unlocked (unless it's already)
			var availableTracks = Tracks.TracksUnlockableInCareerOrGlobalMode.Take(existing.NumUnlockedTracksByPromotion).ToList();
			var currentUnlockedTracks = this.GetUnlockedItems(conn, UnlockedItem.SkuPrefix.Track);
			Predicate<string> isUnlockedPredicate = delegate (string sku) {
				return currentUnlockedTracks.Any (unlocked => unlocked.ItemSku == sku);
			};
			var firstUnlockedTrackWhichIsntCurrentlyUnlocked = availableTracks.FirstOrDefault(candidate => !isUnlockedPredicate(candidate.UnlockableItemSkuOrNull));
			if (firstUnlockedTrackWhichIsntCurrentlyUnlocked != null) {
				MarkItemAsReadyToUnlock(conn, firstUnlockedTrackWhichIsntCurrentlyUnlocked.UnlockableItemSkuOrNull, UnlockReasonForAnalytics.AwardForProgress);
			}
		}
	}

	public IList<GlobalMultiplayerLeagueTableRow> GetCurrentGlobalMultiplayerLeagueTableRowsOrdered() {
		using (var conn = Connect()) {
			return GetCurrentGlobalMultiplayerLeagueTableRowsOrdered(conn);
		}
	}

	/// <summary>
	/// Sorted by points descending, then total time ascending as the tiebreak; drivers with no
	/// results at all get 0 points and 0 time from the view.
	/// </summary>
	IList<GlobalMultiplayerLeagueTableRow> GetCurrentGlobalMultiplayerLeagueTableRowsOrdered(SQLiteDBConnection/*!*/ conn) {
		return conn.Query(@"select * from player_current_global_multiplayer_league_table order by total_points desc, total_time")
			.Exec(r => new GlobalMultiplayerLeagueTableRow(r));
	}

	/// <summary>
	/// Completes a global race: adds a synced forfeit for the player if missing, then gives other
	/// drivers whose placeholder still has 0 total time a fabricated time after the real finishers.
	/// Drivers with no row at all stay without a result.
	/// </summary>
	void FinaliseInProgressGlobalMultiplayerRace(SQLiteDBConnection/*!*/ conn, RaceWithLeagueType raceInfo) {
		var raceResultsOrdered = this.GetRaceResultsByRaceOrderedByRank(conn, raceInfo.RaceId);
		var driversInLeague = Instance.GetDriversByLeague(conn, raceInfo.LeagueGuid);
		// Built before the forfeit insert, so it lacks the player's new forfeit; the player is
		// excluded below anyway.
		var raceResultsByDriver = raceResultsOrdered.ToDictionary(x => x.DriverGuid, x => x);

		// If the player has no result, record a forfeit
		var playerDriver = LoadPlayerDriver(conn);
		if (!raceResultsOrdered.Any(x => x.DriverGuid == playerDriver.DriverGuid)) {
			var playerCarCode = this.LoadPlayerCurrentCarCode();
			InsertRaceForfeitResult(conn, LeagueType.Global, raceInfo.LeagueGuid, raceInfo.RaceId, raceInfo.SequenceNumber, playerDriver.DriverGuid, playerCarCode, forfeitRecordTime: 600, needsSync: true, conflictHandling: ConflictHandling.Ignore, track: raceInfo.Track, numLaps: raceInfo.NumLapsInRace);
		}

		// Shuffle other drivers who didn't finish into some kind of order and give them made-up times. The shuffling is to avoid
		// always assigning the same finishing order
		List<Driver> unfinishedDrivers = driversInLeague.Where(d => d.DriverGuid != playerDriver.DriverGuid)
			.Where(d => raceResultsByDriver.ContainsKey(d.DriverGuid) && raceResultsByDriver[d.DriverGuid].TotalRaceTime == 0)
			.OrderByDescending(d => NumericUtils.ThreadSafeRandomNormallyDistributed(0, 1))
			.ToList();
		// Only real finishes set the base times; forfeits and 0-time placeholders are excluded.
		List<RaceResult> finishedRaces = raceResultsOrdered.Where(r => !r.DidForfeit && r.TotalRaceTime > 0).ToList();
		float raceFinishTimeForFakeResults = raceInfo.NumLapsInRace * MadeUpRaceResult_ApproxTimePerLap;
		float bestLapTimeForFakeResults = MadeUpRaceResult_ApproxTimePerLap;
		if (finishedRaces.Count > 0) {
			raceFinishTimeForFakeResults = finishedRaces.Max(x => x.TotalRaceTime);
			bestLapTimeForFakeResults = finishedRaces.Average(x => x.BestLapTime);
		}
		for (int i = 0; i < unfinishedDrivers.Count; i++) {
			var unfinDrv = unfinishedDrivers[i];
			var previousDriverResult = raceResultsByDriver[unfinDrv.DriverGuid];
			// Same time formula as the career version; it keeps the placeholder's car and grid
			// position, and ConflictHandling.Update overwrites the placeholder row.
			var newResult = new RaceResult(raceInfo.RaceId, raceInfo.SequenceNumber, unfinDrv.DriverGuid, previousDriverResult.RaceCarCode, 0.85f * bestLapTimeForFakeResults + Math.Abs(NumericUtils.ThreadSafeRandomNormallyDistributed(bestLapTimeForFakeResults * 0.15f, 5)), raceFinishTimeForFakeResults + Math.Abs(NumericUtils.ThreadSafeRandomNormallyDistributed(0, 5)), false, null, previousDriverResult.StartGridPos, null, null, 1);
			// Chains the next driver's base time from this one, so fabricated finish times never
			// decrease.
			raceFinishTimeForFakeResults = newResult.TotalRaceTime;
			InsertRaceResult(conn, LeagueType.Global, newResult, needsSync: false, conflictHandling: ConflictHandling.Update);
		}
	}

	#endregion

	#region IAP purchases

	/// <summary>
	/// Stores a receipt with undetermined status and returns its new GUID; transaction_id is
	/// unique, so a second insert for the same transaction is rejected by the constraint, and
	/// TryFindReceiptGuid can be used to check first.
	/// </summary>
	public string InsertIAPReceipt(/*!*/ string productId, /*!*/ string transactionId, /*!*/ string receiptData, IAPService.BenefitsDescriptor benefitsOrNull, bool isRestore) {
		using (var conn = Connect()) {
			var receiptGuid = GuidUtils.NewStrongGuid().ToString("D");
			var validationStatus = IAPReceipt.ReceiptValidationStatus.undetermined;
			conn.Query("insert into iap_receipt (receipt_guid, product_id, transaction_id, receipt_data, validation_status, benefits_json, is_restore) values (?, ?, ?, ?, ?, ?, ?)")
				.Bind(receiptGuid)
				.Bind(productId)
				.Bind(transactionId)
				.Bind(receiptData)
				.Bind(IAPReceipt.ValidationStatusToDBString(validationStatus))
				.Bind(benefitsOrNull == null ? null : JsonUtils.Stringify(benefitsOrNull))
				.Bind(isRestore ? 1 : 0)
				.ExecVoid();
			return receiptGuid;
		}
	}

	public IAPReceipt LoadIAPReceipt(string receiptGuid) {
		using (var conn = Connect()) {
			return LoadIAPReceipt(conn, receiptGuid);
		}
	}

	/// <summary>
	/// Null when no stored receipt has that transaction id.
	/// </summary>
	public string TryFindReceiptGuid(string transactionId) {
		using (var conn = Connect()) {
			return conn.Query("select receipt_guid from iap_receipt where transaction_id=?")
				.Bind (transactionId)
				.Exec (row => row.GetString ("receipt_guid"))
				.FirstOrDefault();
		}
	}

	IAPReceipt LoadIAPReceipt(SQLiteDBConnection conn, string receiptGuid) {
		return conn.Query("select * from iap_receipt where receipt_guid=?")
			.Bind(receiptGuid)
			.ExecSingle(row => new IAPReceipt(row));
	}

	/// <summary>
	/// At most 5 undetermined receipts per call; an empty list when the database file doesn't
	/// exist.
	/// </summary>
	public IList<IAPReceipt> LoadIAPReceiptsBatchPendingValidation() {
		using (var conn = Connect(returnNullIfDatabaseDoesNotExist: true)) {
			if (conn == null) {
				return new List<IAPReceipt>();
			}
			var limit = 5;
			return conn.Query("select * from iap_receipt where validation_status=? limit ?")
				.Bind(IAPReceipt.ValidationStatusToDBString(IAPReceipt.ReceiptValidationStatus.undetermined))
				.Bind(limit)
				.Exec(row => new IAPReceipt(row));
		}
	}

	/// <summary>
	/// A valid outcome overwrites transaction id, product id and benefits with the validated
	/// values; an invalid one only changes the status. Returns the reloaded row.
	/// </summary>
	public IAPReceipt UpdateIAPReceiptFinalStatus(string receiptGuid, bool valid, string transactionIdIfValid, string productIdIfValid, IAPService.BenefitsDescriptor benefitsOrNull) {
		using (var conn = Connect()) {
			if (valid) {
				conn.Query("update iap_receipt set validation_status=?, transaction_id=?, product_id=?, benefits_json=? where receipt_guid=?")
					.Bind(IAPReceipt.ValidationStatusToDBString(IAPReceipt.ReceiptValidationStatus.valid))
					.Bind(transactionIdIfValid)
					.Bind(productIdIfValid)
					.Bind(benefitsOrNull == null ? null : JsonUtils.Stringify(benefitsOrNull))
					.Bind(receiptGuid)
					.ExecVoid();
			} else {
				conn.Query("update iap_receipt set validation_status=? where receipt_guid=?")
					.Bind(IAPReceipt.ValidationStatusToDBString(IAPReceipt.ReceiptValidationStatus.invalid))
					.Bind(receiptGuid)
					.ExecVoid();
			}
			return LoadIAPReceipt(conn, receiptGuid);
		}
	}

	/// <summary>
	/// Each call appends a row, so several promised benefits can be pending for one product.
	/// </summary>
	public void StorePromisedBenefitsForPurchase(string productId, IAPService.BenefitsDescriptor benefits) {
		if (benefits == null) {
			throw new ArgumentNullException("benefits");
		}
		using (var conn = Connect()) {
			conn.Query("insert into iap_benefit (product_id, benefits_json) values (?, ?)")
				.Bind(productId)
				.Bind(JsonUtils.Stringify(benefits))
				.ExecVoid();
		}
	}

	/// <summary>
	/// Takes the newest pending benefits for the product (highest id) and deletes that row, so each
	/// stored entry is claimed once; null when none is pending.
	/// </summary>
	public IAPService.BenefitsDescriptor ClaimPromisedBenefitsForPurchase(string productId) {
		using (var conn = Connect()) {
			var record = conn.Query("select * from iap_benefit where product_id=? order by id desc limit 1")
				.Bind(productId)
				.Exec(r => new {
					rowId = r.GetInteger("id"),
					benefits = JsonUtils.Parse<IAPService.BenefitsDescriptor>(r.GetString("benefits_json"))
				})
				.FirstOrDefault();
			if (record == null) {
				return null;
			}
			conn.Query("delete from iap_benefit where id=?")
				.Bind(record.rowId)
				.ExecVoid();
			return record.benefits;
		}
	}

	/// <summary>
	/// Product IDs from valid receipts, plus undetermined ones when includePendingValidation is
	/// true; invalid receipts never count.
	/// </summary>
	public IList<string> GetDistinctProductIDsPurchased(bool includePendingValidation) {
		using (var conn = Connect()) {
			var q = "select distinct product_id from iap_receipt where validation_status in ";
			var result = includePendingValidation ?
				conn.Query(q + "(?, ?)")
					.Bind(IAPReceipt.ValidationStatusToDBString(IAPReceipt.ReceiptValidationStatus.valid))
					.Bind(IAPReceipt.ValidationStatusToDBString(IAPReceipt.ReceiptValidationStatus.undetermined)) :
				conn.Query(q + "(?)")
					.Bind(IAPReceipt.ValidationStatusToDBString(IAPReceipt.ReceiptValidationStatus.valid));
			return result.Exec(row => row.GetString("product_id"));
		}
	}

	/// <summary>
	/// Stored as a string pref; a null cookie is written as a NULL value rather than deleting the
	/// key.
	/// </summary>
	public void SaveTrackPackProductsResponseCookie (string cookie) {
		using (var conn = Connect()) {
			WritePref (conn, PrefKey_TrackPackProductsResponseCookie, (object)cookie);
		}
	}

	public string LoadTrackPackProductsResponseCookie () {
		using (var conn = Connect()) {
			return ReadPrefStringOrNull (conn, PrefKey_TrackPackProductsResponseCookie);
		}
	}
	#endregion

	#region Invitations
	/// <summary>
	/// 0 when no sequence-numbered invite has been stored yet.
	/// </summary>
	public int InviteGetMaxReceivedSequenceNumber() {
		using (var conn = Connect()) {
			return conn.Query("select ifnull(max(driver_specific_seq_num), 0) as seq_num from invite_received")
				.ExecSingle(r => r.GetInteger("seq_num"));
		}
	}

	/// <summary>
	/// Invites with a recipient sequence number are inserted, and because invite_guid is unique ON
	/// CONFLICT REPLACE, a repeated invite replaces its row and resets it to new. Invites with only
	/// a short code fill in the placeholder row from InviteStoreReceivedShortCode; invites with
	/// neither are ignored.
	/// </summary>
	public void SyncInvitesIntoLocalDb(Sync.InviteFullDetails[] invites) {
		if (invites == null || invites.Length == 0) {
			return;
		}
		using (var conn = Connect()) {
			foreach (var inv in invites) {
				if (inv.recipientSequenceNumber.HasValue) {
					conn.Query("insert into invite_received (invite_guid, league_guid, driver_specific_seq_num, info_json, invite_status) values (?, ?, ?, ?, ?)")
						.Bind(inv.inviteGuid)
						.Bind(inv.leagueGuid)
						.Bind(inv.recipientSequenceNumber.Value)
						.Bind(JsonUtils.Stringify(inv.info))
						.Bind(InviteReceived.FormatStatusTextForDb(InviteReceived.InviteStatus.New))
						.ExecVoid();
				} else if (!string.IsNullOrEmpty (inv.inviteShortCode)) {
					conn.Query("update invite_received set invite_guid=?, league_guid=?, info_json=?, invite_status=? where invite_short_code=?")
						.Bind (inv.inviteGuid)
						.Bind (inv.leagueGuid)
						.Bind (JsonUtils.Stringify (inv.info))
						.Bind (InviteReceived.FormatStatusTextForDb (InviteReceived.InviteStatus.New))
						.Bind (inv.inviteShortCode)
						.ExecVoid();
				}
			}
		}
	}

	/// <summary>
	/// Only new invites for leagues the player hasn't joined, newest first by the driver-specific
	/// sequence number.
	/// </summary>
	public IList<InviteReceived> InviteGetMostRecentReceived(int maxResults) {
		using (var conn = Connect()) {
			var results = conn.Query("select * from invite_received_outstanding order by driver_specific_seq_num desc limit ?")
				.Bind(maxResults)
				.Exec(r => new InviteReceived(r));
			return results.ToList();
		}
	}

	/// <summary>
	/// Changes the status of the row with that invite GUID; rows still waiting on a short code have
	/// no GUID and aren't matched.
	/// </summary>
	public void InviteSetStatus(string inviteGuid, InviteReceived.InviteStatus status) {
		using (var conn = Connect()) {
			conn.Query("update invite_received set invite_status=? where invite_guid=?")
				.Bind(InviteReceived.FormatStatusTextForDb(status))
				.Bind(inviteGuid)
				.ExecVoid();
		}
	}

	/// <summary>
	/// Creates the short-code placeholder if missing, then resets it to new with GUID and info
	/// cleared, which the table's check requires for a short-code-only row and which puts it back
	/// into unfetched_short_code_invites.
	/// </summary>
	public void InviteStoreReceivedShortCode(string inviteShortCode) {
		using (var conn = Connect()) {
			conn.Query("insert or ignore into invite_received (invite_short_code, invite_status) values (?, ?)")
				.Bind(inviteShortCode)
				.Bind(InviteReceived.FormatStatusTextForDb(InviteReceived.InviteStatus.New))
				.ExecVoid();
			conn.Query("update invite_received set invite_status=?, invite_guid=null, info_json=null where invite_short_code=?")
				.Bind(InviteReceived.FormatStatusTextForDb(InviteReceived.InviteStatus.New))
				.Bind(inviteShortCode)
				.ExecVoid();
		}
	}

	/// <summary>
	/// Short codes still waiting for their full invite details, at most maxResults.
	/// </summary>
	public IList<string> InviteGetUnfetchedShortCodes(int maxResults) {
		using (var conn = Connect()) {
			return conn.Query ("select * from unfetched_short_code_invites limit ?")
				.Bind (maxResults)
				.Exec (r => r.GetString ("invite_short_code"));
		}
	}

	/// <summary>
	/// Reads invite_may_be_received, which holds at most one row.
	/// </summary>
	public bool InviteMayBeReceived() {
		using (var conn = Connect()) {
			return conn.Query ("select * from invite_may_be_received")
				.Exec (r => r)
				.Count > 0;
		}
	}

	/// <summary>
	/// True when a local league row exists for the invite's league.
	/// </summary>
	public bool InviteIsForLeagueAlreadyInLocalDb(string inviteGuid) {
		using (var conn = Connect()) {
			return conn.Query("select * from invite_received_matching_local_league where invite_guid=?")
				.Bind(inviteGuid)
				.Exec(r => r)
				.Count > 0;
		}
	}
	#endregion

	#region League feed details
	/// <summary>
	/// Null without a league row; counts and next-race fields are null when the league has no races
	/// or no candidate race.
	/// </summary>
	public LeagueStatusOverview GetLeagueStatusOverview(string leagueGuid) {
		using (var conn = Connect()) {
			using (var q = new SQLiteQuery(conn.Db, "select * from league_status_overview where league_guid = ?")) {
				q.Bind(leagueGuid);
				return q.Step() ? new LeagueStatusOverview(q) : null;
			}
		}
	}

	/// <summary>
	/// Maps sequence number to local race_id; the unique (league, sequence) constraint means each
	/// sequence number appears once.
	/// </summary>
	public IDictionary<int, int> GetRaceIdsBySequenceNumber(SQLiteDBConnection/*!*/ conn, string leagueGuid) {
		var allRaceIds = conn.Query("select race_id, race_sequence_number from race where league_guid=?").Bind(leagueGuid).Exec(r => new { raceId = r.GetInteger("race_id"), raceSequenceNumber = r.GetInteger("race_sequence_number") });
		return allRaceIds.ToDictionary (x => x.raceSequenceNumber, x => x.raceId);
	}

	/// <summary>
	/// Nothing is written, not even the activity marker, when the response has no drivers map.
	/// </summary>
	public void SyncFriendsDriverStandingsIntoLocalDb(LeagueType leagueType, string leagueGuid, Sync.LeagueStandingsSyncResponse syncResponse) {
		if (syncResponse.drivers != null) {
			using (var conn = Connect()) {
				ExecuteQueryVoid(conn, "begin transaction;");
				SyncFriendsDriverStandingsIntoLocalDb(conn, leagueType, leagueGuid, syncResponse);
				ExecuteQueryVoid(conn, "end transaction;");
			}
		}
	}

	/// <summary>
	/// All leagues are applied in one transaction, so the activity markers commit only together
	/// with all the results.
	/// </summary>
	public void SyncFriendsDriverStandingsIntoLocalDb(LeagueType leagueType, Sync.MultipleLeagueStandingsSyncResponse multiSyncResponse) {
		if (multiSyncResponse.driversByLeague.Count > 0) {
			using (var conn = Connect()) {
				ExecuteQueryVoid(conn, "begin transaction;");
				foreach (var leagueGuid in multiSyncResponse.driversByLeague.Keys) {
					var entry = multiSyncResponse.driversByLeague[leagueGuid];
					var faux = new Sync.LeagueStandingsSyncResponse {
						lastActivity = entry.lastActivity,
						drivers = entry.drivers
					};
					SyncFriendsDriverStandingsIntoLocalDb(conn, leagueType, leagueGuid, faux);
				}
				ExecuteQueryVoid(conn, "end transaction;");
			}
		}
	}

	/// <summary>
	/// Results go in first and the activity marker last; with an empty drivers map only the marker
	/// is updated.
	/// </summary>
	void SyncFriendsDriverStandingsIntoLocalDb(SQLiteDBConnection/*!*/ conn, LeagueType leagueType, string leagueGuid, Sync.LeagueStandingsSyncResponse syncResponse) {
		if (syncResponse.drivers.Count > 0) {
			var raceIdsBySequenceNumber = GetRaceIdsBySequenceNumber(conn, leagueGuid);
			foreach (var driverGuid in syncResponse.drivers.Keys) {
				SyncFriendsDriverStandingsIntoLocalDb(conn, leagueType, leagueGuid, driverGuid, syncResponse.drivers[driverGuid], raceIdsBySequenceNumber);
			}
		}
		SetFriendsLeagueLastActivityInfo(conn, leagueGuid, syncResponse.lastActivity);
	}

	/// <summary>
	/// Sequence-number keys arrive as strings and go through int.Parse, which throws on non-numeric
	/// keys; numbers with no local race are skipped. Results come before points because the points
	/// update only changes an existing race_result row.
	/// </summary>
	void SyncFriendsDriverStandingsIntoLocalDb(SQLiteDBConnection/*!*/ conn, LeagueType leagueType, string leagueGuid, string driverGuid, Sync.LeagueStandingsDriver driverData, IDictionary<int, int>/*!*/ raceIdsBySequenceNumber) {
		SyncLeagueDriverIntoLocalDb(conn, leagueGuid, driverGuid, driverData.driverInfo);

		if (driverData.results != null) {
			foreach (var raceSequenceNumberAsString in driverData.results.Keys) {
				var raceSequenceNumber = int.Parse(raceSequenceNumberAsString);
				if (raceIdsBySequenceNumber.ContainsKey(raceSequenceNumber)) {
					var raceId = raceIdsBySequenceNumber[raceSequenceNumber];
					SyncFriendsRaceResultIntoLocalDb(conn, leagueType, raceId, raceSequenceNumber, driverGuid, driverData.results [raceSequenceNumberAsString]);
				}
			}
		}

		if (driverData.points != null) {
			foreach (var raceSequenceNumberAsString in driverData.points.Keys) {
				var raceSequenceNumber = int.Parse(raceSequenceNumberAsString);
				if (raceIdsBySequenceNumber.ContainsKey(raceSequenceNumber)) {
					var raceId = raceIdsBySequenceNumber[raceSequenceNumber];
					SyncPointsAwardIntoLocalDb(conn, raceId, driverGuid, driverData.points [raceSequenceNumberAsString]);
				}
			}
		}
	}

	/// <summary>
	/// Makes sure the driver row and its league link exist. Server details overwrite the local
	/// copy; without them the joined time is 0, though insert or ignore keeps an existing link's
	/// time either way.
	/// </summary>
	void SyncLeagueDriverIntoLocalDb(SQLiteDBConnection/*!*/ conn, string/*!*/ leagueGuid, string/*!*/ driverGuid, Sync.LeagueStandingsDriverInfo/*?*/ serverDriverInfo) {
		PcDriver driver;
		long leagueInsertClientDateNowTicks = 0;
		if (serverDriverInfo != null) {
			// Server has specific knowledge of this driver, so store it even if we already know the driver, to ensure our local copy is up-to-date
			leagueInsertClientDateNowTicks = serverDriverInfo.joinedLeagueDateTicks;
			driver = new PcDriver(driverGuid, serverDriverInfo.countryCode, serverDriverInfo.displayName);
			this.SavePcDriver(conn, driver);
		} else {
			// Server didn't include driver info, so check whether we already have it locally
			var existingDriver = LoadPcDriver(conn, driverGuid);
			if (existingDriver == null) {
				// This is unusual because it means the local data is out-of-sync with the server, so use a defensive fallback
				driver = new PcDriver(driverGuid, "GB", "Anon");
				this.SavePcDriver(conn, driver);
			} else {
				driver = existingDriver;
			}
		}

		EnsureDriversAssociatedWithLeague(conn, new PcDriver[] { driver }, leagueGuid, leagueInsertClientDateNowTicks);
	}

	/// <summary>
	/// Turns the server result into a RaceResult with time scale 1 and writes it with Update,
	/// replacing any local row for that race and driver; it isn't flagged for sync since it came
	/// from the server.
	/// </summary>
	void SyncFriendsRaceResultIntoLocalDb(SQLiteDBConnection/*!*/ conn, LeagueType leagueType, int raceId, int raceSequenceNumber, string driverGuid, Sync.LeagueStandingsRaceResult leagueStandingsRaceResult) {
		var raceResult = new RaceResult (raceId, raceSequenceNumber, driverGuid, CarCode.Deserialize (leagueStandingsRaceResult.raceCarCode), leagueStandingsRaceResult.bestLapTimeSeconds, leagueStandingsRaceResult.totalRaceTimeSeconds, leagueStandingsRaceResult.didForfeit, null, leagueStandingsRaceResult.startGridPos, leagueStandingsRaceResult.replayGuid, leagueStandingsRaceResult.retryCount, 1);
		InsertRaceResult (conn, leagueType, raceResult, needsSync: false, conflictHandling: ConflictHandling.Update);
	}

	/// <summary>
	/// Changes no row when the result doesn't exist locally.
	/// </summary>
	void SyncPointsAwardIntoLocalDb(SQLiteDBConnection conn, int raceId, string driverGuid, int pointsAwarded) {
		conn.Query("update race_result set points_awarded=? where race_id=? and driver_guid=?")
			.Bind (pointsAwarded)
			.Bind (raceId)
			.Bind (driverGuid)
			.ExecVoid();
	}
	#endregion

	#region Player pref handlng
	/// <summary>
	/// Created once and reused afterwards; the player_driver view matches driver rows against this
	/// pref.
	/// </summary>
	public string GetOrCreatePlayerDriverGuid() {
		return GetOrCreatePrefGuid(PrefKey_PlayerDriverGuid);
	}
	public string GetOrCreatePlayerPasswordGuid() {
		return GetOrCreatePrefGuid(PrefKey_PlayerPasswordGuid);
	}
	/// <summary>
	/// Creates a strong random GUID when the pref is missing or empty; later calls return the
	/// stored value.
	/// </summary>
	string GetOrCreatePrefGuid(string/*!*/ prefKey) {
		using (var conn = Connect()) {
			var val = ReadPrefStringOrNull(conn, prefKey);
			if (string.IsNullOrEmpty(val)) {
				val = GuidUtils.NewStrongGuid().ToString("D");
				WritePref(conn, prefKey, (object)val);
			}
			return val;
		}
	}

	string ReadPrefStringOrNull(SQLiteDBConnection conn, string/*!*/ key) {
		using (var q = new SQLiteQuery(conn.Db, "select pref_value from player_pref where pref_key = ?")) {
			q.Bind(key);
			return q.Step() ? q.GetString("pref_value") : null;
		}
	}
	byte[] ReadPrefBytesOrNull(SQLiteDBConnection conn, string key) {
		using (var q = new SQLiteQuery(conn.Db, "select pref_value from player_pref where pref_key = ?")) {
			q.Bind(key);
			return q.Step() ? q.GetBlob("pref_value") : null;
		}
	}
	/// <summary>
	/// Parsed with the invariant culture, matching how WritePref formats numbers; missing, empty or
	/// unparseable values yield defaultValue.
	/// </summary>
	int ReadPrefInt(SQLiteDBConnection conn, string/*!*/ key, int defaultValue = 0) {
		var valAsString = ReadPrefStringOrNull(conn, key);
		int result;
		return !string.IsNullOrEmpty(valAsString) && int.TryParse(valAsString, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result) ? result : defaultValue;
	}
	float ReadPrefFloat(SQLiteDBConnection conn, string/*!*/ key, float defaultValue = 0) {
		var valAsString = ReadPrefStringOrNull(conn, key);
		float result;
		return !string.IsNullOrEmpty(valAsString) && float.TryParse(valAsString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result) ? result : defaultValue;
	}
	/// <summary>
	/// bool values are written as "True"/"False", which bool.TryParse accepts.
	/// </summary>
	bool ReadPrefBool(SQLiteDBConnection conn, string/*!*/ key, bool defaultValue = false) {
		var valAsString = ReadPrefStringOrNull(conn, key);
		bool result;
		return !string.IsNullOrEmpty(valAsString) && bool.TryParse(valAsString, out result) ? result : defaultValue;
	}

	// Can write a key with a null value, which is understood by ReadPrefXX as equivalent to the key not existing at all
	void WritePref(SQLiteDBConnection conn, string/*!*/ key, int? value) {
		// A null value deletes the key instead of storing anything.
		if (value != null) {
			WritePref(conn, key, (object)value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		} else {
			DeletePref(conn, key);
		}
	}
	void WritePref(SQLiteDBConnection conn, string/*!*/ key, float? value) {
		if (value != null) {
			WritePref(conn, key, (object)value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		} else {
			DeletePref(conn, key);
		}
	}
	void WritePref(SQLiteDBConnection conn, string/*!*/ key, bool? value) {
		if (value != null) {
			WritePref(conn, key, (object)value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		} else {
			DeletePref(conn, key);
		}
	}
	void WritePref(SQLiteDBConnection conn, string/*!*/ key, byte[] value) {
		if (value != null) {
			WritePref(conn, key, (object)value);
		} else {
			DeletePref(conn, key);
		}
	}
	/// <summary>
	/// replace into keeps one row per key. Only a string, a byte[] or null is accepted; anything
	/// else throws.
	/// </summary>
	void WritePref(SQLiteDBConnection/*!*/ conn, string/*!*/ key, object/*!*/ valueAsStringOrByteArray) {
		using (var q = new SQLiteQuery(conn.Db, "replace into player_pref (pref_key, pref_value) values(?, ?)")) {
			q.Bind(key);
			if (valueAsStringOrByteArray == null || valueAsStringOrByteArray is string) {
				q.Bind(valueAsStringOrByteArray as string);
			} else if (valueAsStringOrByteArray is byte[]) {
				q.Bind(valueAsStringOrByteArray as byte[]);
			} else {
				throw new System.ArgumentException("Value must be a string or byte[] or null", "valueAsStringOrByteArray");
			}
			q.Step();
		}
	}

	void DeletePref(SQLiteDBConnection/*!*/ conn, string/*!*/ key) {
		using (var q = new SQLiteQuery(conn.Db, "delete from player_pref where pref_key = ?")) {
			q.Bind(key);
			q.Step();
		}
	}
	#endregion

	#region Race results
	/// <summary>
	/// Only non-forfeit results are checked, so forfeits may lack a grid position and replay GUID.
	/// </summary>
	void AssertValidRaceResultForSyncing(LeagueType leagueType, RaceResult raceResult) {
		if (!raceResult.DidForfeit) {
			if (!raceResult.StartGridPos.HasValue) {
				throw new InvalidOperationException("Multiplayer non-forfeited race result for syncing has no StartGridPos");
			}
			if (string.IsNullOrEmpty(raceResult.ReplayGuid)) {
				throw new InvalidOperationException("Multiplayer non-forfeited race result for syncing has no ReplayGuid");
			}
		}
	}

	public int GetPlayerAllTimeRacesFinishedCount() {
		using (var conn = Connect()) {
			return this.ReadPrefInt(conn, PrefKey_PlayerAllTimeRacesFinishedCount);
		}
	}

	/// <summary>
	/// The read and write share one connection, so two increments through this class can't
	/// interleave.
	/// </summary>
	public void IncrementPlayerAllTimeRacesFinishedCount() {
		using (var conn = Connect()) {
			var current = this.ReadPrefInt(conn, PrefKey_PlayerAllTimeRacesFinishedCount);
			this.WritePref(conn, PrefKey_PlayerAllTimeRacesFinishedCount, (int?)(current + 1));
		}
	}

	/// <summary>
	/// Clearing next_race_candidate also moves league_next_race on and counts the race as completed
	/// in league_race_counts.
	/// </summary>
	public void MarkRaceAsInProgress(int raceId, bool deleteAnyExistingResultForPlayer) {
		using (var conn = Connect()) {
			// We need to mark it as not a candidate for scheduling again until after it has been saved into race records (which might take several attempts)
			UpdateRaceStatusAndNextRaceCandidacy(conn, raceId, Race.RaceStatus.InProgress, isNextRaceCandidate: false);
			
			// We save performance by not looking it up and deleting it, unless instructed in these constrained cases where we don't expect it to exist
			if (deleteAnyExistingResultForPlayer) {
				DeleteAnyExistingRaceResultForPlayer(conn, raceId);
			}
		}
	}

	/// <summary>
	/// Goes through the player_driver view, so only the current player's row for the race is
	/// deleted.
	/// </summary>
	void DeleteAnyExistingRaceResultForPlayer(SQLiteDBConnection/*!*/ conn, int raceId) {
		conn.Query("delete from race_result where race_id=? and driver_guid in (select driver_guid from player_driver)")
			.Bind(raceId)
			.ExecVoid();
	}

	public void InsertRaceResult(LeagueType leagueType, RaceResult raceResult, bool needsSync, ConflictHandling conflictHandling) {
		using (var conn = Connect()) {
			InsertRaceResult(conn, leagueType, raceResult, needsSync, conflictHandling);
		}
	}
	/// <summary>
	/// With Update it tries an update first and inserts when no row changed; with Ignore it only
	/// inserts, and insert or ignore leaves an existing row untouched. Results flagged for sync
	/// must pass AssertValidRaceResultForSyncing first.
	/// </summary>
	public void InsertRaceResult(SQLiteDBConnection/*!*/ conn, LeagueType leagueType, RaceResult raceResult, bool needsSync, ConflictHandling conflictHandling) {
		if (needsSync) {
			AssertValidRaceResultForSyncing(leagueType, raceResult);
		}
		bool updated;
		if (conflictHandling == ConflictHandling.Update) {
			conn.Query(@"update race_result set best_lap_time_seconds=?, total_race_time_seconds=?, did_forfeit=?, needs_sync=?, start_grid_pos=?, replay_guid=?, race_car_code=?, retry_count=?, time_scale=? where race_id=? and driver_guid=?")
				.Bind((double)raceResult.BestLapTime)
				.Bind((double)raceResult.TotalRaceTime)
				.Bind(raceResult.DidForfeit ? 1 : 0)
				.Bind(needsSync ? 1 : 0)
				.Bind(raceResult.StartGridPos)
				.Bind(raceResult.ReplayGuid)
				.Bind(raceResult.RaceCarCode.SerializeAsString())
				.Bind(raceResult.RetryCount)
				.Bind((double)raceResult.TimeScale)
				.Bind(raceResult.RaceId)
				.Bind(raceResult.DriverGuid)
				.ExecVoid();
			// Counts the rows changed by the update just run; 0 means no row existed for this race
			// and driver.
			updated = conn.Db.LastQueryChangeCount() > 0;
		} else {
			updated = false;
		}
		if (!updated) {
			// Either conflictHandling required us to just insert only, or we didn't have an existing record to update, so in either case insert
			conn.Query(@"insert or ignore into race_result (best_lap_time_seconds, total_race_time_seconds, did_forfeit, needs_sync, start_grid_pos, replay_guid, race_car_code, retry_count, time_scale, race_id, driver_guid) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)")
				.Bind((double)raceResult.BestLapTime)
				.Bind((double)raceResult.TotalRaceTime)
				.Bind(raceResult.DidForfeit ? 1 : 0)
				.Bind(needsSync ? 1 : 0)
				.Bind(raceResult.StartGridPos)
				.Bind(raceResult.ReplayGuid)
				.Bind(raceResult.RaceCarCode.SerializeAsString())
				.Bind(raceResult.RetryCount)
				.Bind((double)raceResult.TimeScale)
				.Bind(raceResult.RaceId)
				.Bind(raceResult.DriverGuid)
				.ExecVoid();
		}
	}

	/// <summary>
	/// Forfeits store 0 best lap, forfeitRecordTime as total time and time scale 1; analytics are
	/// sent on the foreground thread without waiting.
	/// </summary>
	RaceResult InsertRaceForfeitResult(/*!*/ SQLiteDBConnection conn, LeagueType leagueType, string/*!*/ leagueGuid, int raceId, int raceSequenceNumber, string/*!*/ driverGuid, CarCode carCode, float forfeitRecordTime, bool needsSync, ConflictHandling conflictHandling, TrackInfo/*!*/ track, int numLaps) {
		var result = new RaceResult(raceId, raceSequenceNumber, driverGuid, carCode, 0, forfeitRecordTime, true, null, null, null, null, 1);
		this.InsertRaceResult(conn, leagueType, result, needsSync, conflictHandling);
		BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(() => {
			AnalyticsService.RecordForfeitedRace(leagueGuid, driverGuid, carCode, leagueType, track, numLaps);
		});
		return result;
	}

	/// <summary>
	/// Each InProgress race is completed according to its league type and then set Finished, all in
	/// one transaction; a race whose league matches none of the three types is still set Finished.
	/// </summary>
	public void FinaliseAllInProgressRaces() {
		using (var conn = Connect()) {
			ExecuteQueryVoid(conn, "begin transaction;");

			var racesInProgress = GetRacesByStatus(conn, Race.RaceStatus.InProgress);
			for (int i = 0; i < racesInProgress.Count; ++i) {
				var thisRace = racesInProgress[i];

				switch (thisRace.LeagueType) {
					case LeagueType.Career:
						FinaliseInProgressCareerRace(conn, thisRace);
						break;
					case LeagueType.Friends:
						FinaliseInProgressFriendsLeagueRace(conn, thisRace);
						break;
					case LeagueType.Global:
						FinaliseInProgressGlobalMultiplayerRace(conn, thisRace);
						break;
				}
				this.UpdateRaceStatus(conn, thisRace.RaceId, Race.RaceStatus.Finished);
			}

			ExecuteQueryVoid(conn, "end transaction;");
		}
	}

	/// <summary>
	/// True once any race of any league has left NotStarted.
	/// </summary>
	public bool HasStartedAtLeastOneRace() {
		using (var conn = Connect()) {
			return conn.Query("select 1 from race where race_status != ? limit 1").Bind(Race.FormatStatusTextForDb(Race.RaceStatus.NotStarted)).Exec(r => r).Any();
		}
	}

	#endregion

	#region Races
	public IList<Race> GetRacesByLeague(string leagueGuid) {
		using (var conn = Connect()) {
			return GetRacesByLeague(conn, leagueGuid);
		}
	}
	/// <summary>
	/// Ordered by sequence number, which the track assignment in
	/// RecomputeTracksForCurrentCareerLeague relies on.
	/// </summary>
	IList<Race> GetRacesByLeague(SQLiteDBConnection/*!*/ conn, string leagueGuid) {
		return conn.Query("select * from race where league_guid=? order by race_sequence_number")
			.Bind(leagueGuid)
			.Exec(r => new Race(r, (string)null));
	}

	public IList<RaceWithLeagueType> GetCurrentGlobalMultiplayerLeagueRaces() {
		using (var conn = Connect()) {
			return GetCurrentGlobalMultiplayerLeagueRaces(conn);
		}
	}
	/// <summary>
	/// Empty when there is no current global league.
	/// </summary>
	IList<RaceWithLeagueType> GetCurrentGlobalMultiplayerLeagueRaces(SQLiteDBConnection/*!*/ conn) {
		return conn.Query("select * from player_current_global_multiplayer_league_race order by race_sequence_number")
			.Exec(r => new RaceWithLeagueType(r, null));
	}

	public RaceWithLeagueType GetRaceByLeagueAndSequenceNumber(string leagueGuid, int raceSequenceNumber) {
		using (var conn = Connect()) {
			return conn.Query("select * from race_with_league_type where league_guid=? and race_sequence_number=?")
				.Bind(leagueGuid)
				.Bind(raceSequenceNumber)
				.ExecSingle(r => new RaceWithLeagueType(r, null));
		}
	}

	IList<RaceWithLeagueType> GetRacesByStatus(SQLiteDBConnection/*!*/ conn, Race.RaceStatus status) {
		return conn.Query("select * from race_with_league_type where race_status = ?")
			.Bind(Race.FormatStatusTextForDb(status))
			.Exec(r => new RaceWithLeagueType(r, null));
	}

	public IList<RaceResultFullInfo> GetRaceResultsFullInfo(string leagueGuid, int raceSequenceNumber) {
		using (var conn = Connect()) {
			return conn.Query("select * from race_result_fullinfo where league_guid=? and race_sequence_number=?")
				.Bind(leagueGuid)
				.Bind(raceSequenceNumber)
				.Exec(r => RaceResultFullInfo.FromRow(r));
		}
	}

	public RaceResultFullInfo GetSingleRaceResultFullInfo(int localRaceId, string driverGuid) {
		using (var conn = Connect()) {
			return conn.Query("select * from race_result_fullinfo where race_id=? and driver_guid=?")
				.Bind(localRaceId)
				.Bind(driverGuid)
				.ExecSingle(r => RaceResultFullInfo.FromRow(r));
		}
	}

	/// <summary>
	/// Non-forfeits first (did_forfeit 0), each group by total time ascending, so index 0 is the
	/// fastest finisher.
	/// </summary>
	IList<RaceResult> GetRaceResultsByRaceOrderedByRank(SQLiteDBConnection/*!*/ conn, int raceId) {
		return conn.Query("select * from race_result_with_league_and_seq_num where race_id = ? order by did_forfeit, total_race_time_seconds")
			.Bind(raceId)
			.Exec(r => new RaceResult(r));
	}

	void UpdateRaceStatus(SQLiteDBConnection/*!*/ conn, int raceId, Race.RaceStatus newStatus) {
		var sql = "update race set race_status = ? where race_id = ?";
		using (var q = new SQLiteQuery(conn.Db, sql)) {
			q.BindAt(Race.FormatStatusTextForDb(newStatus), 1);
			q.BindAt(raceId, 2);
			q.Step();
		}
	}

	/// <summary>
	/// Status and candidacy change together in one statement.
	/// </summary>
	void UpdateRaceStatusAndNextRaceCandidacy(SQLiteDBConnection/*!*/ conn, int raceId, Race.RaceStatus newStatus, bool isNextRaceCandidate) {
		var sql = "update race set race_status = ?, next_race_candidate = ? where race_id = ?";
		using (var q = new SQLiteQuery(conn.Db, sql)) {
			q.BindAt(Race.FormatStatusTextForDb(newStatus), 1);
			q.BindAt(isNextRaceCandidate ? 1 : 0, 2);
			q.BindAt(raceId, 3);
			q.Step();
		}
	}
	#endregion

	#region Syncing
	/// <summary>
	/// Only the player's results with needs_sync = 1 for the given league type.
	/// </summary>
	public IList<RaceResultForSyncing> GetRaceResultsNeedingSync(LeagueType forLeagueType) {
		using (var conn = Connect()) {
			return conn.Query("select * from player_race_result_needing_sync where league_type=?")
				.Bind(RaceWithLeagueType.FormatLeagueTypeForDb(forLeagueType))
				.Exec(r => new RaceResultForSyncing(r));
		}
	}

	/// <summary>
	/// Each item is cleared with its own statement, matched on race and driver.
	/// </summary>
	public void MarkRaceResultsAsSynced(RaceResultForSyncing[] itemsSynced) {
		using (var conn = Connect()) {
			foreach (var item in itemsSynced) {
				conn.Query("update race_result set needs_sync=0 where race_id=? and driver_guid=?")
					.Bind(item.RaceId)
					.Bind(item.DriverGuid)
					.ExecVoid();
			}
		}
	}
	#endregion

	#region Track selection

	public IList<TrackInfo> GetTrackSelectionPreferenceOrder(LeagueType leagueType) {
		using (var conn = Connect()) {
			return GetTrackSelectionPreferenceOrder(conn, leagueType);
		}
	}

	/// <summary>
	/// Builds the preferred track order: unlocked tracks (tracks without a SKU count as unlocked)
	/// sorted by ascending avoidance weight, where tracks never used weigh 0 and come first. Then
	/// only the first track for each scene is kept.
	/// </summary>
	IList<TrackInfo> GetTrackSelectionPreferenceOrder(SQLiteDBConnection/*!*/ conn, LeagueType leagueType) {
		var unlockedTracks = this.GetUnlockedItems(conn, UnlockedItem.SkuPrefix.Track).ToDictionary(x => x.ItemSku, x => x.ItemSku);
		var trackAvoidanceWeights = this.GetTrackAvoidanceWeightsByTrackCode(conn, leagueType);

		// Tracks that are unlockable but not yet unlocked are filtered out here
		var orderedUnlockedTracks = Tracks.AllTracks.Select(x => new {
			track = x,
			avoidanceWeight = trackAvoidanceWeights.ContainsKey(x.TrackCode.ToString()) ? trackAvoidanceWeights[x.TrackCode.ToString()] : 0,
			isUnlocked = x.UnlockableItemSkuOrNull == null || unlockedTracks.ContainsKey(x.UnlockableItemSkuOrNull),
		}).Where(x => x.isUnlocked).OrderBy(x => x.avoidanceWeight).ToList();

		// No two tracks in a league should use the same scene.
		var usedTrackSceneCodes = new Dictionary<string, bool>();
		for (var i = 0; i < orderedUnlockedTracks.Count; ) {
			var sceneCode = orderedUnlockedTracks[i].track.SceneInfo.SceneCode;
			var alreadyUsedIt = usedTrackSceneCodes.ContainsKey(sceneCode);
			if (!alreadyUsedIt) {
				usedTrackSceneCodes.Add(sceneCode, true);
				++i;
			} else {
				orderedUnlockedTracks.RemoveAt(i); // Not incrementing 'i' preserves the loop invariant
			}
		}

		return orderedUnlockedTracks.Select(x => x.track).ToList();
	}

	/// <summary>
	/// Friends leagues have no stats view and throw. Each past race adds 82 / ((d + 9)² + 1) to its
	/// track, d being how many seasons (or global leagues) back it was: 1.0 for the current one,
	/// about 0.81 one back and about 0.67 two back.
	/// </summary>
	Dictionary<string, float> GetTrackAvoidanceWeightsByTrackCode(SQLiteDBConnection/*!*/ conn, LeagueType leagueType) {
		string viewName;
		switch (leagueType) {
			case LeagueType.Career:
				viewName = "career_league_track_selection_stats";
				break;
			case LeagueType.Global:
				viewName = "global_multiplayer_league_track_selection_stats";
				break;
			default:
				throw new ArgumentException("GetTrackAvoidanceWeightsByTrackCode is only implemented for career and global leagues");
		}
		return conn.Query("select * from " + viewName).Exec(r => new {
			trackCode = r.GetString("track_code"),
			avoidanceWeight = (float)r.GetDouble("avoidance_weight")
		}).ToDictionary(x => x.trackCode, x => x.avoidanceWeight);
	}
	#endregion

	#region Track unlocks
	/// <summary>
	/// A plain insert, so a SKU can be queued more than once; the candidates view hides entries
	/// that are already unlocked.
	/// </summary>
	void MarkItemAsReadyToUnlock(SQLiteDBConnection/*!*/ conn, string itemSku, UnlockReasonForAnalytics reason) {
		conn.Query("insert into ready_to_unlock_item (item_sku, unlock_reason_for_analytics) values (?, ?)")
			.Bind(itemSku)
			.Bind(reason.ToString())
			.ExecVoid();
	}

	/// <summary>
	/// Takes the oldest queued item (lowest id) whose SKU starts with the prefix and isn't
	/// unlocked; the stored reason is parsed back into the enum, which throws for unknown names. On
	/// false the out reason is only a filler value.
	/// </summary>
	public bool TryGetItemReadyToUnlock(string skuPrefix, out string itemSku, out UnlockReasonForAnalytics reason) {
		using (var conn = Connect()) {
			var row = conn.Query("select item_sku, unlock_reason_for_analytics from ready_to_unlock_item_candidates where item_sku like ? order by id limit 1")
				.Bind((skuPrefix ?? string.Empty) + "%")
				.Exec(r => new {
					ItemSku = r.GetString("item_sku"),
					Reason = (UnlockReasonForAnalytics) Enum.Parse(typeof(UnlockReasonForAnalytics), r.GetString("unlock_reason_for_analytics"))
				}).FirstOrDefault();
			if (row != null) {
				itemSku = row.ItemSku;
				reason = row.Reason;
				return true;
			}

			itemSku = null;
			reason = UnlockReasonForAnalytics.SpentCoins;
			return false;
		}
	}
	#endregion

	#region SQL stuff
	// Creates all tables, schema, etc. required.
	const string CreateSchemaSql = @"
PRAGMA foreign_keys = off;

BEGIN TRANSACTION;

-- Table: driver
CREATE TABLE driver (
    driver_guid     TEXT PRIMARY KEY
                         NOT NULL,
    driver_type     TEXT NOT NULL,
    pc_display_name TEXT,
    npc_firstname   TEXT,
    npc_lastname    TEXT,
    npc_skill       REAL,
    npc_car_code    TEXT,
    nationality     TEXT NOT NULL,
    pc_loc_city      TEXT,
    pc_loc_region    TEXT,
    pc_loc_country   TEXT,
    pc_loc_continent TEXT,
    pc_gm_level      INTEGER
);


-- Table: league
CREATE TABLE league (
    league_guid TEXT PRIMARY KEY
                   NOT NULL
);


-- Table: career_league_table
CREATE TABLE career_league_table (
    driver_guid TEXT    REFERENCES driver (driver_guid) ON DELETE CASCADE
                        NOT NULL
                        UNIQUE,
    points      INTEGER NOT NULL
);


-- Table: race
-- The 'num_laps' check could be changed to >= 1, but during development it's helpful to set it to zero
CREATE TABLE race (
    race_id              INTEGER PRIMARY KEY AUTOINCREMENT
                                 NOT NULL,
    league_guid          TEXT    NOT NULL
                                 REFERENCES league (league_guid) ON DELETE CASCADE,
    race_sequence_number INTEGER NOT NULL,
    track_code           TEXT    NOT NULL,
    num_laps             INTEGER NOT NULL
                                 CHECK (num_laps >= 0),
    race_status          TEXT    NOT NULL
                                 CHECK (race_status IN ('not_started', 'in_progress', 'finished')),
    next_race_candidate  INTEGER NOT NULL
                         CHECK (next_race_candidate IN (0, 1)),
    CONSTRAINT one_race_per_league_and_sequence_number UNIQUE (
        league_guid,
        race_sequence_number
    )
);


-- Table: league_driver
CREATE TABLE league_driver (
    league_guid TEXT NOT NULL
                     REFERENCES league (league_guid) ON DELETE CASCADE,
    driver_guid TEXT NOT NULL
                     REFERENCES driver (driver_guid) ON DELETE CASCADE,
	joined_date_ticks NUMERIC NOT NULL,
    CONSTRAINT single_driver_entry_per_league UNIQUE (
        league_guid,
        driver_guid
    )
);

CREATE INDEX league_driver_by_league ON league_driver (
    league_guid
);

CREATE INDEX league_driver_by_driver ON league_driver (
    driver_guid
);

-- Table: player_pref
CREATE TABLE player_pref (
    pref_key   TEXT PRIMARY KEY
                    NOT NULL,
    pref_value TEXT
);


-- Table: race_result
CREATE TABLE race_result (
    race_id                 INTEGER REFERENCES race (race_id) ON DELETE CASCADE,
    driver_guid             TEXT    REFERENCES driver (driver_guid) ON DELETE CASCADE,
	race_car_code			TEXT 	NOT NULL,
    best_lap_time_seconds   REAL	NOT NULL,
    total_race_time_seconds REAL	NOT NULL,
    did_forfeit             INTEGER NOT NULL
                                    CHECK (did_forfeit IN (0, 1)),
    needs_sync              INTEGER NOT NULL
                                    CHECK (needs_sync IN (0, 1)),
	points_awarded          INTEGER,
    start_grid_pos          INTEGER,
    replay_guid             TEXT,
	retry_count             INTEGER NULL,
	time_scale              REAL DEFAULT 1 NOT NULL,
    CONSTRAINT one_result_per_race_and_driver UNIQUE (
        race_id,
        driver_guid
    )
);

CREATE INDEX race_result_by_driver ON race_result (
    driver_guid
);

-- Table: career_league
CREATE TABLE career_league (
    league_guid   TEXT    PRIMARY KEY
                          NOT NULL
                          REFERENCES league (league_guid) ON DELETE CASCADE,
	season_number INTEGER NOT NULL,
    league_code   TEXT    NOT NULL,
	player_got_promoted INTEGER NOT NULL
                                    CHECK (player_got_promoted IN (0, 1)),
    CONSTRAINT one_league_per_season_and_code UNIQUE (
        season_number,
        league_code
    )
);

CREATE INDEX career_league_by_season ON career_league (
    season_number
);

CREATE INDEX career_league_by_was_promoted_status ON career_league (
    player_got_promoted
);

CREATE TABLE friends_league (
    league_guid            TEXT    PRIMARY KEY
                                   REFERENCES league (league_guid) ON DELETE CASCADE
                                   NOT NULL,
    league_name            TEXT    NOT NULL,
    laps_per_race          NUMERIC NOT NULL
                                   CHECK (laps_per_race > 0),
    created_by_driver_guid TEXT    REFERENCES driver (driver_guid) ON DELETE SET NULL,
	last_opened_client_date_ticks NUMERIC NOT NULL,
	server_last_activity_number     NUMERIC NOT NULL,
    server_last_activity_date_ticks NUMERIC NOT NULL,
	server_max_chat_message_seq_num  INTEGER NOT NULL,
	max_chat_message_seq_num_fetched INTEGER NOT NULL
);

CREATE INDEX friends_leagues_by_last_opened_date ON friends_league (
    last_opened_client_date_ticks DESC
);

CREATE TABLE chat_message (
    chat_message_client_id INTEGER PRIMARY KEY AUTOINCREMENT
                                   NOT NULL,
    league_guid            TEXT    NOT NULL
                                   REFERENCES league (league_guid) ON DELETE CASCADE,
    sequence_number        NUMERIC NOT NULL,
    driver_guid            TEXT    NOT NULL
                                   REFERENCES driver (driver_guid) ON DELETE CASCADE,
    posted_date_ticks      NUMERIC NOT NULL,
    message_text           TEXT    NOT NULL
);

CREATE UNIQUE INDEX chat_message_by_league_and_seq ON chat_message (
    league_guid,
    sequence_number
);

CREATE TABLE invite_received (
    invite_clientside_id    INTEGER PRIMARY KEY AUTOINCREMENT
                                    NOT NULL,
    invite_guid             TEXT,
	league_guid             TEXT,
    invite_short_code       TEXT,
    driver_specific_seq_num INTEGER,
    info_json               TEXT,
	invite_status           TEXT    NOT NULL
                                    CONSTRAINT valid_invite_status CHECK (invite_status IN ('new', 'accepted', 'declined')),
    CONSTRAINT either_just_short_code_or_full_info CHECK ( (invite_short_code IS NOT NULL AND 
                                                            invite_guid IS NULL AND 
                                                            info_json IS NULL) OR 
                                                           (invite_guid IS NOT NULL AND 
                                                            info_json IS NOT NULL AND 
                                                            league_guid IS NOT NULL) ),
    CONSTRAINT unique_invite_guid UNIQUE ( invite_guid ) ON CONFLICT REPLACE,
    CONSTRAINT unique_invite_short_code UNIQUE ( invite_short_code )
);

CREATE TABLE car_model (
    model_name            TEXT    PRIMARY KEY
                                  UNIQUE
                                  NOT NULL,
    paint_car_code        TEXT    NOT NULL
);

CREATE TABLE unlocked_item (
    item_sku                  TEXT    PRIMARY KEY
                                      UNIQUE
                                      NOT NULL,
    synced_as_gameservice_user_id       TEXT,
	synced_as_sequence_number NUMERIC
);

CREATE INDEX unlocked_item_by_synced_as_gameservice_user_id ON unlocked_item (
    synced_as_gameservice_user_id
);

CREATE TABLE iap_receipt (
    receipt_guid      TEXT NOT NULL
                           PRIMARY KEY,
    product_id        TEXT NOT NULL,
    transaction_id    TEXT UNIQUE
                           NOT NULL,
    receipt_data      TEXT NOT NULL,
    validation_status TEXT NOT NULL
                           CHECK (validation_status IN ('undetermined',
                           'valid',
                           'invalid') ),
	benefits_json 	  TEXT,
	is_restore 		  INTEGER NOT NULL
							  CHECK (is_restore IN (0, 1))
);

CREATE INDEX receipt_iap_by_validation_status ON iap_receipt (
    validation_status
);

CREATE TABLE global_multiplayer_league (
	creation_sequence  INTEGER NOT NULL
	PRIMARY KEY AUTOINCREMENT,
	league_guid        TEXT    NOT NULL
                               REFERENCES league (league_guid) ON DELETE CASCADE,
	level_number       NUMERIC NOT NULL,
	laps_per_race      NUMERIC NOT NULL,
	was_promoted       INTEGER CHECK (was_promoted IN (0, 1)) NOT NULL,
	created_date_ticks NUMERIC NOT NULL,
	num_unlocked_tracks_by_promotion NUMERIC NOT NULL,
	num_races_with_current_car_before_offer INTEGER,
    min_reward                       DOUBLE NOT NULL,
    max_reward                       DOUBLE NOT NULL
);

CREATE UNIQUE INDEX by_league_guid ON global_multiplayer_league (league_guid);

CREATE TABLE global_multiplayer_recent_replay_guid (
    seq_num     INTEGER PRIMARY KEY AUTOINCREMENT
                        NOT NULL,
    replay_guid TEXT    NOT NULL
                        UNIQUE
);

CREATE TABLE ready_to_unlock_item (
	id       INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	item_sku TEXT    NOT NULL,
    unlock_reason_for_analytics TEXT    NOT NULL
);

CREATE TABLE iap_benefit (
	id       INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
	product_id TEXT    NOT NULL,
	benefits_json TEXT    NOT NULL
);


-- View: player_driver
CREATE VIEW player_driver AS
    SELECT d.*
      FROM driver d
           JOIN
           player_pref pp ON pp.pref_value = d.driver_guid AND 
                             pp.pref_key = 'player_driver_guid';

-- View: player_current_career_league
CREATE VIEW player_current_career_league AS
    SELECT cl.*
      FROM career_league cl
     ORDER BY season_number DESC
     LIMIT 1;

-- View: league_total_times_by_driver
CREATE VIEW league_total_times_by_driver AS
    SELECT r.league_guid,
           rr.driver_guid,
           sum(rr.total_race_time_seconds) AS time_over_all_races_in_league
      FROM race_result rr
           JOIN
           race r ON r.race_id = rr.race_id
     GROUP BY rr.driver_guid,
              r.league_guid;

-- View: career_league_table_fullinfo
CREATE VIEW career_league_table_fullinfo AS
    SELECT d.*,
           clt.points,
           ifnull(lttbd.time_over_all_races_in_league, 0.0) AS time_over_all_races_in_league,
           clt.points + 0.9 / (1.0 + ifnull(lttbd.time_over_all_races_in_league, 0.0) / 1000.0) AS rank_sort_order
      FROM career_league_table clt
           JOIN
           driver d ON d.driver_guid = clt.driver_guid
           LEFT OUTER JOIN
           player_current_career_league pccl
           LEFT OUTER JOIN
           league_total_times_by_driver lttbd ON lttbd.driver_guid = clt.driver_guid AND 
                                                 lttbd.league_guid = pccl.league_guid
     ORDER BY rank_sort_order DESC;

CREATE VIEW race_with_league_type AS
	select r.*,
	    case when cl.league_guid is not null then 'career'
             when fl.league_guid is not null then 'friends'
             when gl.league_guid is not null then 'global'
             else null
	    end as 'league_type'
	from race r
	left outer join career_league cl on cl.league_guid = r.league_guid
	left outer join friends_league fl on fl.league_guid = r.league_guid
	left outer join global_multiplayer_league gl on gl.league_guid = r.league_guid;

CREATE VIEW league_next_race AS
	SELECT rwlt.*
      FROM race_with_league_type rwlt
           JOIN
           (
               SELECT r.league_guid,
                      min(r.race_sequence_number) AS race_sequence_number
                 FROM race r
                WHERE r.next_race_candidate = 1
                GROUP BY r.league_guid
           )
           AS next_race ON next_race.league_guid = rwlt.league_guid AND 
                           next_race.race_sequence_number = rwlt.race_sequence_number;

CREATE VIEW league_race_counts AS
    SELECT league_guid,
           sum(1) AS total_races,
           sum(CASE WHEN next_race_candidate = 0 THEN 1 ELSE 0 END) AS num_completed_races,
           sum(CASE WHEN next_race_candidate = 1 THEN 1 ELSE 0 END) AS num_remaining_races
      FROM race
     GROUP BY league_guid;

CREATE VIEW league_status_overview AS
    SELECT l.league_guid,
           lrc.total_races,
           lrc.num_completed_races,
           lrc.num_remaining_races,
		   lnr.league_guid AS next_race_league_guid,
           lnr.race_id AS next_race_race_id,
           lnr.race_sequence_number AS next_race_race_sequence_number,
           lnr.track_code AS next_race_track_code,
           lnr.num_laps as next_race_num_laps,
		   lnr.race_status as next_race_race_status,
           lnr.league_type as next_race_league_type
      FROM league l
           LEFT OUTER JOIN
           league_next_race lnr ON lnr.league_guid = l.league_guid
           LEFT OUTER JOIN
           league_race_counts lrc ON lrc.league_guid = l.league_guid;

CREATE VIEW player_current_career_league_status_overview AS
    SELECT lso.*
      FROM league_status_overview lso
           JOIN
           player_current_career_league pccl ON pccl.league_guid = lso.league_guid;

-- This provides all the info you need to apply promotions/demotions at the end of the season
CREATE VIEW player_career_league_end_of_season_info AS
SELECT cl.league_guid,
           cl.league_code,
           cltfi.rank_sort_order,
           d.*
      FROM player_current_career_league pccl
      JOIN career_league cl on cl.league_guid = pccl.league_guid
           JOIN
           league_driver ld ON ld.league_guid = cl.league_guid
           JOIN
           driver d ON d.driver_guid = ld.driver_guid
           LEFT OUTER JOIN
           career_league_table_fullinfo cltfi ON cltfi.driver_guid = d.driver_guid;

CREATE VIEW friends_leagues_summary AS
	SELECT fl.league_guid, fl.league_name, fl.laps_per_race, fl.last_opened_client_date_ticks,
		   fl.server_max_chat_message_seq_num, fl.max_chat_message_seq_num_fetched,
	       lrc.num_completed_races, lrc.total_races, ld.joined_date_ticks,
	       fl.created_by_driver_guid,
	       creator_driver.pc_display_name as 'created_by_display_name',
	       creator_driver.nationality as 'created_by_nationality'
	FROM friends_league fl
	JOIN league_race_counts lrc ON lrc.league_guid = fl.league_guid
	JOIN league_driver ld ON ld.league_guid = fl.league_guid
	JOIN player_driver pd ON pd.driver_guid = ld.driver_guid
	LEFT OUTER JOIN driver creator_driver ON creator_driver.driver_guid = fl.created_by_driver_guid;

CREATE VIEW race_result_fullinfo AS
    select r.league_guid, r.race_sequence_number, r.race_id, d.*,
           rr.best_lap_time_seconds, rr.total_race_time_seconds, rr.did_forfeit, rr.points_awarded,
           rr.start_grid_pos, rr.race_car_code, rr.replay_guid, rr.retry_count, rr.time_scale
	 from race r
	 join league_driver ld on ld.league_guid = r.league_guid
	 join driver d on d.driver_guid = ld.driver_guid
	 left outer join race_result rr on rr.race_id = r.race_id and rr.driver_guid = ld.driver_guid;

CREATE VIEW player_race_result_needing_sync AS
	select r.league_guid, r.league_type, r.race_sequence_number, r.track_code, r.num_laps, gml.level_number as gm_level, rr.*
	from race_result rr
	join race_with_league_type r on r.race_id=rr.race_id
	join player_driver pd on pd.driver_guid=rr.driver_guid
    left outer join global_multiplayer_league gml on gml.league_guid=r.league_guid
	where rr.needs_sync=1;

CREATE VIEW race_result_with_league_and_seq_num AS
    select rr.*, r.league_guid, r.race_sequence_number
  	  from race_result rr
  	  join race r on r.race_id=rr.race_id;

CREATE VIEW league_totals_by_driver AS
	select ld.league_guid, ld.driver_guid,
	    sum(rr.points_awarded) as 'total_points_awarded',
	    sum(rr.total_race_time_seconds) as 'time_over_all_races_in_league'
	  from league_driver ld
	  left outer join race r on r.league_guid = ld.league_guid
	  left outer join race_result rr on rr.race_id = r.race_id and rr.driver_guid = ld.driver_guid
	  group by ld.league_guid, ld.driver_guid;

-- Note: Need to keep rank_sort_order logic in sync with equivalent in MultiplayerLeagueTableRow for consistency.
-- Exact numerical values don't need to match, but resulting sort order should do.
CREATE VIEW league_totals_by_driver_fullinfo AS
	select ltbd.*,
	 ifnull(ltbd.total_points_awarded, -1) + 0.9 / (1.0 + ifnull(ltbd.time_over_all_races_in_league, 0.0) / 1000.0) AS rank_sort_order,
	 d.*
	 from league_totals_by_driver ltbd
	 join driver d on d.driver_guid = ltbd.driver_guid;

CREATE VIEW chat_message_fullinfo AS
  select msg.*, d.*
  from chat_message msg
  join driver d on d.driver_guid = msg.driver_guid;

CREATE VIEW invite_received_outstanding AS
	SELECT ir.* FROM invite_received ir
	  LEFT OUTER JOIN player_driver pd
	  LEFT OUTER JOIN league_driver ld ON ld.driver_guid = pd.driver_guid and ld.league_guid = ir.league_guid   
	 WHERE ir.league_guid is not null and ir.invite_status = 'new' and ld.league_guid IS NULL;

CREATE VIEW unfetched_short_code_invites AS
    select invite_short_code from invite_received
     where invite_short_code is not null and invite_guid is null;

-- If this view is not empty, then it's possible that polling the server for invites will return something.
-- If it is empty, there's definitely no reason to poll.
CREATE VIEW invite_may_be_received AS
    select 1 from friends_league
	union
	select 1 from unfetched_short_code_invites
	limit 1;

CREATE VIEW invite_received_matching_local_league AS
    select inv.invite_guid, l.league_guid
    from invite_received inv
    join league l on l.league_guid = inv.league_guid;

CREATE VIEW player_career_league_history AS
    select cl.* from career_league cl
  join league_driver ld on ld.league_guid = cl.league_guid
  join player_driver pd on pd.driver_guid = ld.driver_guid;

CREATE VIEW career_league_track_selection_stats AS
select track_code, sum(weighted_usage) as 'avoidance_weight' from (
            -- Older versions of this code used to ensure we preserved the same choice of tracks if you stayed in the same
            -- league, and even reverted to earlier choices corresponding to lower leagues if you got demoted.
            -- This worked by filtering the set of seasons under consideration to just those where you [1] got promoted and
            -- [2] were earlier than the first season in which you ever reached your current league code.
            -- However, this turns out to be quite boring. If you fail to get promoted, it's discouraging to have to race
            -- the same tracks again. Players will get bored less quickly if we at least mix up the track selection.
            -- So now the rule is reduced to:
            --   - For each season, get the list of tracks used, and calculate a weighting factor so that more-recently-used
            --     tracks have a higher avoidance weight than less-recently-ones. The 82/((x+9)^2 + 1) formula is an
            --     approximation to 0.85^n as in the Excel spreadsheet (as SQLite doesn't have a 'pow' function)
            --   - Add up the avoidance weights by track to get the final prioritied list of tracks
            --     Note that this doesn't include tracks you've never used, so the invoking code needs to
            --     add unlocked-but-unused tracks with an avoidance weight of zero, and optionally also
            --     filter out locked tracks, in case it's somehow possible to have used a track that's now
            --     locked.
            select cast(82 as real) / ((pccl.season_number - pclh.season_number + 9)*(pccl.season_number - pclh.season_number + 9) + 1) as 'weighted_usage', r.track_code
              from player_career_league_history pclh
              join race r on r.league_guid=pclh.league_guid
              join player_current_career_league pccl
        )
    group by track_code
    order by avoidance_weight desc;

-- These career leagues are of no further interest as they can't influence the present or future.
-- Deleting them from 'league' cascade-deletes from 'career_league', 'league_driver', 'race', 'race_result', ...
CREATE VIEW career_league_to_delete AS
	select cl.league_guid,
	       cl.season_number,
	       (case when cl.season_number = pccl.season_number then 1 else 0 end) as 'is_current_season',
	       (case when ld.league_guid is null then 0 else 1 end) as 'involved_player'
	  from career_league cl
	  join player_current_career_league pccl
	  join player_driver pd
	  left outer join league_driver ld on ld.league_guid = cl.league_guid and ld.driver_guid = pd.driver_guid
	  where is_current_season = 0 and involved_player = 0;

-- These career league driver records are of no further interest as they can't influence the present or future.
-- Deleting these catches those not handled when deleting career_league_to_delete because they were NPCs involved
-- past-season leagues alongside the player.
CREATE VIEW career_league_driver_to_delete AS
	select ld.driver_guid || ld.league_guid as 'row_identifier',
	       (case when pd.driver_guid is null then 0 else 1 end) as 'is_player',
	       (case when cl.season_number = pccl.season_number then 1 else 0 end) as 'is_current_season'
	  from league_driver ld
	  join career_league cl on cl.league_guid = ld.league_guid
	  left outer join player_driver pd on ld.driver_guid = pd.driver_guid
	  join player_current_career_league pccl
	  where is_player = 0 and is_current_season = 0;

-- These race results are of no further interest as they can't influence the present or future. These are race
-- results for drivers that are not in the league that the race is for. Such entries exist only because we deleted
-- the league_driver associations for NPCs for prior seasons. They don't get cascade-deleted automatically because
-- both the race and driver still exist - we just don't care about results for this particular (league, driver)
-- pair any more.
CREATE VIEW race_result_to_delete AS
	select rr.race_id || '_' || rr.driver_guid as row_identifier, rr.race_id, rr.driver_guid
	  from race_result rr
	  join race r on r.race_id = rr.race_id
	  left outer join league_driver ld on ld.driver_guid = rr.driver_guid and r.league_guid = ld.league_guid
	  where ld.driver_guid is null;

CREATE VIEW player_current_global_multiplayer_league AS
    SELECT *
      FROM global_multiplayer_league
     ORDER BY creation_sequence DESC
     LIMIT 1;

CREATE VIEW player_current_global_multiplayer_league_race AS
    SELECT 'global' as league_type, r.*
    FROM player_current_global_multiplayer_league pcgml
    JOIN race r ON r.league_guid = pcgml.league_guid;

CREATE VIEW player_current_global_multiplayer_league_table AS
	select ifnull(league_points.total_points, 0) as total_points,
       ifnull(league_points.total_time, 0) as total_time,
	   pcgml.league_guid,
       d.*
	from player_current_global_multiplayer_league pcgml
	join league_driver ld on ld.league_guid=pcgml.league_guid
	join driver d on d.driver_guid=ld.driver_guid
	left outer join (
	    select rr.driver_guid,
	           sum(ifnull(rr.points_awarded, 0)) as total_points,
	           sum(ifnull(rr.total_race_time_seconds, 6000)) as total_time
	    from player_current_global_multiplayer_league pcgml
	    join race r on r.league_guid=pcgml.league_guid
	    join race_result rr on rr.race_id = r.race_id
	    group by rr.driver_guid
	) league_points on league_points.driver_guid=d.driver_guid;

CREATE VIEW global_multiplayer_drivers_except_player AS
	select ld.ROWID as league_driver_rowid, ld.driver_guid
	from global_multiplayer_league gml
	join league_driver ld on ld.league_guid=gml.league_guid
	left outer join player_driver pd on pd.driver_guid=ld.driver_guid
	where pd.driver_guid is null;

CREATE VIEW player_global_multiplayer_league_history AS
	select gl.* from global_multiplayer_league gl
	  join league_driver ld on ld.league_guid = gl.league_guid
	  join player_driver pd on pd.driver_guid = ld.driver_guid;

CREATE VIEW global_multiplayer_league_track_selection_stats AS
	select track_code, sum(weighted_usage) as 'avoidance_weight' from (
	            -- Essentially the same logic as career_league_track_selection_stats
	            select cast(82 as real) / ((pcgml.creation_sequence - pglh.creation_sequence + 9)*(pcgml.creation_sequence - pglh.creation_sequence + 9) + 1) as 'weighted_usage', r.track_code
	              from player_global_multiplayer_league_history pglh
	              join race r on r.league_guid=pglh.league_guid
	              join player_current_global_multiplayer_league pcgml
	        )
	    group by track_code
	    order by avoidance_weight desc;

CREATE VIEW ready_to_unlock_item_candidates AS
    select rtu.*
	from ready_to_unlock_item rtu
	left outer join unlocked_item ui on ui.item_sku = rtu.item_sku
	where ui.item_sku is null;


COMMIT TRANSACTION;

PRAGMA foreign_keys = on;
		";

	/// <summary>
	/// Same view definitions as the schema script, run by RecreateAllViews after migrations;
	/// statements must stay separated by blank lines, and the two scripts must match so fresh and
	/// upgraded databases get the same views.
	/// </summary>
	const string createViewsSql = @"
-- View: player_driver
CREATE VIEW player_driver AS
    SELECT d.*
      FROM driver d
           JOIN
           player_pref pp ON pp.pref_value = d.driver_guid AND 
                             pp.pref_key = 'player_driver_guid';

-- View: player_current_career_league
CREATE VIEW player_current_career_league AS
    SELECT cl.*
      FROM career_league cl
     ORDER BY season_number DESC
     LIMIT 1;

-- View: league_total_times_by_driver
CREATE VIEW league_total_times_by_driver AS
    SELECT r.league_guid,
           rr.driver_guid,
           sum(rr.total_race_time_seconds) AS time_over_all_races_in_league
      FROM race_result rr
           JOIN
           race r ON r.race_id = rr.race_id
     GROUP BY rr.driver_guid,
              r.league_guid;

-- View: career_league_table_fullinfo
CREATE VIEW career_league_table_fullinfo AS
    SELECT d.*,
           clt.points,
           ifnull(lttbd.time_over_all_races_in_league, 0.0) AS time_over_all_races_in_league,
           clt.points + 0.9 / (1.0 + ifnull(lttbd.time_over_all_races_in_league, 0.0) / 1000.0) AS rank_sort_order
      FROM career_league_table clt
           JOIN
           driver d ON d.driver_guid = clt.driver_guid
           LEFT OUTER JOIN
           player_current_career_league pccl
           LEFT OUTER JOIN
           league_total_times_by_driver lttbd ON lttbd.driver_guid = clt.driver_guid AND 
                                                 lttbd.league_guid = pccl.league_guid
     ORDER BY rank_sort_order DESC;

CREATE VIEW race_with_league_type AS
	select r.*,
	    case when cl.league_guid is not null then 'career'
             when fl.league_guid is not null then 'friends'
             when gl.league_guid is not null then 'global'
             else null
	    end as 'league_type'
	from race r
	left outer join career_league cl on cl.league_guid = r.league_guid
	left outer join friends_league fl on fl.league_guid = r.league_guid
	left outer join global_multiplayer_league gl on gl.league_guid = r.league_guid;

CREATE VIEW league_next_race AS
	SELECT rwlt.*
      FROM race_with_league_type rwlt
           JOIN
           (
               SELECT r.league_guid,
                      min(r.race_sequence_number) AS race_sequence_number
                 FROM race r
                WHERE r.next_race_candidate = 1
                GROUP BY r.league_guid
           )
           AS next_race ON next_race.league_guid = rwlt.league_guid AND 
                           next_race.race_sequence_number = rwlt.race_sequence_number;

CREATE VIEW league_race_counts AS
    SELECT league_guid,
           sum(1) AS total_races,
           sum(CASE WHEN next_race_candidate = 0 THEN 1 ELSE 0 END) AS num_completed_races,
           sum(CASE WHEN next_race_candidate = 1 THEN 1 ELSE 0 END) AS num_remaining_races
      FROM race
     GROUP BY league_guid;

CREATE VIEW league_status_overview AS
    SELECT l.league_guid,
           lrc.total_races,
           lrc.num_completed_races,
           lrc.num_remaining_races,
		   lnr.league_guid AS next_race_league_guid,
           lnr.race_id AS next_race_race_id,
           lnr.race_sequence_number AS next_race_race_sequence_number,
           lnr.track_code AS next_race_track_code,
           lnr.num_laps as next_race_num_laps,
		   lnr.race_status as next_race_race_status,
           lnr.league_type as next_race_league_type
      FROM league l
           LEFT OUTER JOIN
           league_next_race lnr ON lnr.league_guid = l.league_guid
           LEFT OUTER JOIN
           league_race_counts lrc ON lrc.league_guid = l.league_guid;

CREATE VIEW player_current_career_league_status_overview AS
    SELECT lso.*
      FROM league_status_overview lso
           JOIN
           player_current_career_league pccl ON pccl.league_guid = lso.league_guid;

-- This provides all the info you need to apply promotions/demotions at the end of the season
CREATE VIEW player_career_league_end_of_season_info AS
SELECT cl.league_guid,
           cl.league_code,
           cltfi.rank_sort_order,
           d.*
      FROM player_current_career_league pccl
      JOIN career_league cl on cl.league_guid = pccl.league_guid
           JOIN
           league_driver ld ON ld.league_guid = cl.league_guid
           JOIN
           driver d ON d.driver_guid = ld.driver_guid
           LEFT OUTER JOIN
           career_league_table_fullinfo cltfi ON cltfi.driver_guid = d.driver_guid;

CREATE VIEW friends_leagues_summary AS
	SELECT fl.league_guid, fl.league_name, fl.laps_per_race, fl.last_opened_client_date_ticks,
		   fl.server_max_chat_message_seq_num, fl.max_chat_message_seq_num_fetched,
	       lrc.num_completed_races, lrc.total_races, ld.joined_date_ticks,
	       fl.created_by_driver_guid,
	       creator_driver.pc_display_name as 'created_by_display_name',
	       creator_driver.nationality as 'created_by_nationality'
	FROM friends_league fl
	JOIN league_race_counts lrc ON lrc.league_guid = fl.league_guid
	JOIN league_driver ld ON ld.league_guid = fl.league_guid
	JOIN player_driver pd ON pd.driver_guid = ld.driver_guid
	LEFT OUTER JOIN driver creator_driver ON creator_driver.driver_guid = fl.created_by_driver_guid;

CREATE VIEW race_result_fullinfo AS
    select r.league_guid, r.race_sequence_number, r.race_id, d.*,
           rr.best_lap_time_seconds, rr.total_race_time_seconds, rr.did_forfeit, rr.points_awarded,
           rr.start_grid_pos, rr.race_car_code, rr.replay_guid, rr.retry_count, rr.time_scale
	 from race r
	 join league_driver ld on ld.league_guid = r.league_guid
	 join driver d on d.driver_guid = ld.driver_guid
	 left outer join race_result rr on rr.race_id = r.race_id and rr.driver_guid = ld.driver_guid;

CREATE VIEW player_race_result_needing_sync AS
	select r.league_guid, r.league_type, r.race_sequence_number, r.track_code, r.num_laps, gml.level_number as gm_level, rr.*
	from race_result rr
	join race_with_league_type r on r.race_id=rr.race_id
	join player_driver pd on pd.driver_guid=rr.driver_guid
    left outer join global_multiplayer_league gml on gml.league_guid=r.league_guid
	where rr.needs_sync=1;

CREATE VIEW race_result_with_league_and_seq_num AS
    select rr.*, r.league_guid, r.race_sequence_number
  	  from race_result rr
  	  join race r on r.race_id=rr.race_id;

CREATE VIEW league_totals_by_driver AS
	select ld.league_guid, ld.driver_guid,
	    sum(rr.points_awarded) as 'total_points_awarded',
	    sum(rr.total_race_time_seconds) as 'time_over_all_races_in_league'
	  from league_driver ld
	  left outer join race r on r.league_guid = ld.league_guid
	  left outer join race_result rr on rr.race_id = r.race_id and rr.driver_guid = ld.driver_guid
	  group by ld.league_guid, ld.driver_guid;

-- Note: Need to keep rank_sort_order logic in sync with equivalent in MultiplayerLeagueTableRow for consistency.
-- Exact numerical values don't need to match, but resulting sort order should do.
CREATE VIEW league_totals_by_driver_fullinfo AS
	select ltbd.*,
	 ifnull(ltbd.total_points_awarded, -1) + 0.9 / (1.0 + ifnull(ltbd.time_over_all_races_in_league, 0.0) / 1000.0) AS rank_sort_order,
	 d.*
	 from league_totals_by_driver ltbd
	 join driver d on d.driver_guid = ltbd.driver_guid;

CREATE VIEW chat_message_fullinfo AS
  select msg.*, d.*
  from chat_message msg
  join driver d on d.driver_guid = msg.driver_guid;

CREATE VIEW invite_received_outstanding AS
	SELECT ir.* FROM invite_received ir
	  LEFT OUTER JOIN player_driver pd
	  LEFT OUTER JOIN league_driver ld ON ld.driver_guid = pd.driver_guid and ld.league_guid = ir.league_guid   
	 WHERE ir.league_guid is not null and ir.invite_status = 'new' and ld.league_guid IS NULL;

CREATE VIEW unfetched_short_code_invites AS
    select invite_short_code from invite_received
     where invite_short_code is not null and invite_guid is null;

-- If this view is not empty, then it's possible that polling the server for invites will return something.
-- If it is empty, there's definitely no reason to poll.
CREATE VIEW invite_may_be_received AS
    select 1 from friends_league
	union
	select 1 from unfetched_short_code_invites
	limit 1;

CREATE VIEW invite_received_matching_local_league AS
    select inv.invite_guid, l.league_guid
    from invite_received inv
    join league l on l.league_guid = inv.league_guid;

CREATE VIEW player_career_league_history AS
    select cl.* from career_league cl
  join league_driver ld on ld.league_guid = cl.league_guid
  join player_driver pd on pd.driver_guid = ld.driver_guid;

CREATE VIEW career_league_track_selection_stats AS
select track_code, sum(weighted_usage) as 'avoidance_weight' from (
            -- Older versions of this code used to ensure we preserved the same choice of tracks if you stayed in the same
            -- league, and even reverted to earlier choices corresponding to lower leagues if you got demoted.
            -- This worked by filtering the set of seasons under consideration to just those where you [1] got promoted and
            -- [2] were earlier than the first season in which you ever reached your current league code.
            -- However, this turns out to be quite boring. If you fail to get promoted, it's discouraging to have to race
            -- the same tracks again. Players will get bored less quickly if we at least mix up the track selection.
            -- So now the rule is reduced to:
            --   - For each season, get the list of tracks used, and calculate a weighting factor so that more-recently-used
            --     tracks have a higher avoidance weight than less-recently-ones. The 82/((x+9)^2 + 1) formula is an
            --     approximation to 0.85^n as in the Excel spreadsheet (as SQLite doesn't have a 'pow' function)
            --   - Add up the avoidance weights by track to get the final prioritied list of tracks
            --     Note that this doesn't include tracks you've never used, so the invoking code needs to
            --     add unlocked-but-unused tracks with an avoidance weight of zero, and optionally also
            --     filter out locked tracks, in case it's somehow possible to have used a track that's now
            --     locked.
            select cast(82 as real) / ((pccl.season_number - pclh.season_number + 9)*(pccl.season_number - pclh.season_number + 9) + 1) as 'weighted_usage', r.track_code
              from player_career_league_history pclh
              join race r on r.league_guid=pclh.league_guid
              join player_current_career_league pccl
        )
    group by track_code
    order by avoidance_weight desc;

-- These career leagues are of no further interest as they can't influence the present or future.
-- Deleting them from 'league' cascade-deletes from 'career_league', 'league_driver', 'race', 'race_result', ...
CREATE VIEW career_league_to_delete AS
	select cl.league_guid,
	       cl.season_number,
	       (case when cl.season_number = pccl.season_number then 1 else 0 end) as 'is_current_season',
	       (case when ld.league_guid is null then 0 else 1 end) as 'involved_player'
	  from career_league cl
	  join player_current_career_league pccl
	  join player_driver pd
	  left outer join league_driver ld on ld.league_guid = cl.league_guid and ld.driver_guid = pd.driver_guid
	  where is_current_season = 0 and involved_player = 0;

-- These career league driver records are of no further interest as they can't influence the present or future.
-- Deleting these catches those not handled when deleting career_league_to_delete because they were NPCs involved
-- past-season leagues alongside the player.
CREATE VIEW career_league_driver_to_delete AS
	select ld.driver_guid || ld.league_guid as 'row_identifier',
	       (case when pd.driver_guid is null then 0 else 1 end) as 'is_player',
	       (case when cl.season_number = pccl.season_number then 1 else 0 end) as 'is_current_season'
	  from league_driver ld
	  join career_league cl on cl.league_guid = ld.league_guid
	  left outer join player_driver pd on ld.driver_guid = pd.driver_guid
	  join player_current_career_league pccl
	  where is_player = 0 and is_current_season = 0;

-- These race results are of no further interest as they can't influence the present or future. These are race
-- results for drivers that are not in the league that the race is for. Such entries exist only because we deleted
-- the league_driver associations for NPCs for prior seasons. They don't get cascade-deleted automatically because
-- both the race and driver still exist - we just don't care about results for this particular (league, driver)
-- pair any more.
CREATE VIEW race_result_to_delete AS
	select rr.race_id || '_' || rr.driver_guid as row_identifier, rr.race_id, rr.driver_guid
	  from race_result rr
	  join race r on r.race_id = rr.race_id
	  left outer join league_driver ld on ld.driver_guid = rr.driver_guid and r.league_guid = ld.league_guid
	  where ld.driver_guid is null;

CREATE VIEW player_current_global_multiplayer_league AS
    SELECT *
      FROM global_multiplayer_league
     ORDER BY creation_sequence DESC
     LIMIT 1;

CREATE VIEW player_current_global_multiplayer_league_race AS
    SELECT 'global' as league_type, r.*
    FROM player_current_global_multiplayer_league pcgml
    JOIN race r ON r.league_guid = pcgml.league_guid;

CREATE VIEW player_current_global_multiplayer_league_table AS
	select ifnull(league_points.total_points, 0) as total_points,
       ifnull(league_points.total_time, 0) as total_time,
	   pcgml.league_guid,
       d.*
	from player_current_global_multiplayer_league pcgml
	join league_driver ld on ld.league_guid=pcgml.league_guid
	join driver d on d.driver_guid=ld.driver_guid
	left outer join (
	    select rr.driver_guid,
	           sum(ifnull(rr.points_awarded, 0)) as total_points,
	           sum(ifnull(rr.total_race_time_seconds, 6000)) as total_time
	    from player_current_global_multiplayer_league pcgml
	    join race r on r.league_guid=pcgml.league_guid
	    join race_result rr on rr.race_id = r.race_id
	    group by rr.driver_guid
	) league_points on league_points.driver_guid=d.driver_guid;

CREATE VIEW global_multiplayer_drivers_except_player AS
	select ld.ROWID as league_driver_rowid, ld.driver_guid
	from global_multiplayer_league gml
	join league_driver ld on ld.league_guid=gml.league_guid
	left outer join player_driver pd on pd.driver_guid=ld.driver_guid
	where pd.driver_guid is null;

CREATE VIEW player_global_multiplayer_league_history AS
	select gl.* from global_multiplayer_league gl
	  join league_driver ld on ld.league_guid = gl.league_guid
	  join player_driver pd on pd.driver_guid = ld.driver_guid;

CREATE VIEW global_multiplayer_league_track_selection_stats AS
	select track_code, sum(weighted_usage) as 'avoidance_weight' from (
	            -- Essentially the same logic as career_league_track_selection_stats
	            select cast(82 as real) / ((pcgml.creation_sequence - pglh.creation_sequence + 9)*(pcgml.creation_sequence - pglh.creation_sequence + 9) + 1) as 'weighted_usage', r.track_code
	              from player_global_multiplayer_league_history pglh
	              join race r on r.league_guid=pglh.league_guid
	              join player_current_global_multiplayer_league pcgml
	        )
	    group by track_code
	    order by avoidance_weight desc;

CREATE VIEW ready_to_unlock_item_candidates AS
    select rtu.*
	from ready_to_unlock_item rtu
	left outer join unlocked_item ui on ui.item_sku = rtu.item_sku
	where ui.item_sku is null;
";
	/// <summary>
	/// File name inside the internal storage path that Connect looks up on the foreground thread.
	/// </summary>
	const string GameDbFilename = "game.db";
	/// <summary>
	/// SQLite enforces foreign keys per connection, so every connection must switch them on for the
	/// ON DELETE CASCADE deletes used throughout this class to work.
	/// </summary>
	const string ScriptToExecuteForEachNewConnection = @"
		PRAGMA foreign_keys = ON;
	";

	/// <summary>
	/// Runs the full schema script and records the highest migration version, so none of the
	/// existing migrations run on a fresh database. At least one migration class must exist, since
	/// indexing the last element of an empty list throws.
	/// </summary>
	void CreateNewDatabase(SQLiteDBConnection/*!*/ connection) {
		var migrationsToRun = GetOutstandingMigrations(newerThanSchemaVersion: 0);
		GameDb.ExecuteStatementsSequentiallyBySplittingOnBlankLines(connection, CreateSchemaSql);
		var latestSchemaVersion = migrationsToRun[migrationsToRun.Count - 1].SchemaVersion;
		this.WritePref(connection, dbSchemaVersionPrefKey, (int?)latestSchemaVersion);
	}

	/// <summary>
	/// Splits on two consecutive Environment.NewLine sequences, so statements must be separated by
	/// a blank line in the platform's line endings and one statement must not contain a blank line.
	/// Each piece is trimmed and stepped once, so a statement returning rows only executes its
	/// first step.
	/// </summary>
	public static void ExecuteStatementsSequentiallyBySplittingOnBlankLines(SQLiteDBConnection/*!*/ connection, string/*!*/ script) {
		string [] statements = script.Split(new string[] { Environment.NewLine + Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < statements.Length; i++) {
			var thisStatement = statements[i].Trim();
			if (!string.IsNullOrEmpty(thisStatement)) {
				using (var q = new SQLiteQuery(connection.Db, thisStatement)) {
					q.Step();
				}
			}
		}
	}

	void ExecuteQueryVoid(SQLiteDBConnection/*!*/ connection, string/*!*/ sql) {
		using (var q = new SQLiteQuery(connection.Db, sql)) {
			q.Step();
		}
	}

	/// <summary>
	/// Returns the named column of the first row, or null when there is no row.
	/// </summary>
	string ExecuteQueryString(SQLiteDBConnection/*!*/ connection, string/*!*/ sql, string/*!*/ resultColName) {
		using (var q = new SQLiteQuery(connection.Db, sql)) {
			return q.Step() ? q.GetString(resultColName) : null;
		}
	}

	/// <summary>
	/// Does nothing without a database file, since a new one is created at the latest version. Each
	/// migration commits together with its version, so a crash leaves applied migrations recorded;
	/// views are rebuilt once at the end, and the pending flag keeps the rebuild due until it
	/// commits.
	/// </summary>
	public void ApplyAnyOutstandingMigrations() {
		using (var connection = Connect(returnNullIfDatabaseDoesNotExist: true)) {
			if (connection == null) {
				return;
			}
			int currentSchemaVersion = this.ReadPrefInt(connection, dbSchemaVersionPrefKey);
			var migrationsToRun = GetOutstandingMigrations(newerThanSchemaVersion: currentSchemaVersion);
			foreach (var migration in migrationsToRun) {
				this.ExecuteQueryVoid(connection, "begin transaction;");
				migration.MigrateUp(connection);
				WritePref(connection, dbSchemaVersionPrefKey, (int?)migration.SchemaVersion);
				WritePref(connection, dbSchemeMustRecreateViewsKey, (int?)1);
				this.ExecuteQueryVoid(connection, "end transaction;");
			}
			if (this.ReadPrefInt(connection, dbSchemeMustRecreateViewsKey) == 1) {
				this.ExecuteQueryVoid(connection, "begin transaction;");
				this.RecreateAllViews(connection);
				this.DeletePref(connection, dbSchemeMustRecreateViewsKey);
				this.ExecuteQueryVoid(connection, "end transaction;");
			}
		}
	}

	/// <summary>
	/// Finds every non-interface type implementing ISchemaMigration in that interface's assembly
	/// and creates it with its parameterless constructor; only versions above the given one are
	/// kept, sorted ascending.
	/// </summary>
	static IList<ISchemaMigration> GetOutstandingMigrations(int newerThanSchemaVersion) {
		var migrationTypeInterface = typeof(ISchemaMigration);
		var classTypes = migrationTypeInterface.Assembly.GetTypes();
		var migrationObjects = new List<ISchemaMigration>();
		for (int i = 0; i < classTypes.Length; i++) {
			var thisClassType = classTypes[i];
			if (!thisClassType.IsInterface && migrationTypeInterface.IsAssignableFrom(thisClassType)) {
				var thisMigrationObject = (ISchemaMigration)Activator.CreateInstance(thisClassType);
				if (thisMigrationObject.SchemaVersion > newerThanSchemaVersion) {
					migrationObjects.Add(thisMigrationObject);
				}
			}
		}
		return migrationObjects.OrderBy(m => m.SchemaVersion).ToList();
	}

	/// <summary>
	/// Drops every view by name, doubling any embedded double quote so the name stays one quoted
	/// identifier, then runs createViewsSql.
	/// </summary>
	void RecreateAllViews(SQLiteDBConnection/*!*/ conn) {
		var allViews = conn.Query("select name from sqlite_master where type='view'").Exec(r => r.GetString("name"));
		for (int i = 0; i < allViews.Count; i++) {
			conn.Query("drop view \"" + allViews[i].Replace("\"", "\"\"") + "\"").ExecVoid();
		}
		GameDb.ExecuteStatementsSequentiallyBySplittingOnBlankLines(conn, createViewsSql);
	}

	/// <summary>
	/// Version-gated data fixes for databases from before 0.6.1: remaps the current career league's
	/// code for two old prefixes and replaces unknown track codes in races not yet started.
	/// </summary>
	public void PerformSchemaAndDataUpgrades(Version fromExistingSchemaVersion) {
		using (var conn = Connect(returnNullIfDatabaseDoesNotExist: true)) {
			if (conn == null) {
				return;
			}

			if (fromExistingSchemaVersion < new Version("0.6.1")) {
				// Older versions used league codes that no longer exist, so map the current career league onto a valid one
				var currentCareerLeagueInfo = conn.Query("select * from career_league order by season_number desc limit 1")
					.ExecSingle(r => new { leagueGuid = r.GetString("league_guid"), leagueCode = r.GetString("league_code") });
				if (currentCareerLeagueInfo != null) {
					// Only codes with one of these two prefixes are changed; any other code leaves
					// the league as it is.
					string newCareerLeagueCodeIfAffected = currentCareerLeagueInfo.leagueCode.StartsWith("ent-") ? "reg-d" : currentCareerLeagueInfo.leagueCode.StartsWith("mas-") ? "leg-d" : null;
					if (newCareerLeagueCodeIfAffected != null) {
						conn.Query("update career_league set league_code=? where league_guid=?")
							.Bind(newCareerLeagueCodeIfAffected)
							.Bind(currentCareerLeagueInfo.leagueGuid)
							.ExecVoid();
					}
				}
				var racesByStatusWhichMightContainDeprecatedTracks = conn.Query("select * from race where race_status = 'not_started'").Exec(r => new { raceId = r.GetInteger("race_id"), trackCode = r.GetString("track_code") });
				foreach (var row in racesByStatusWhichMightContainDeprecatedTracks) {
					// With false, Tracks.Find returns null for a code it doesn't know.
					var invalidTrack = Tracks.Find (row.trackCode, false) == null;

					if (invalidTrack) {
						conn.Query("update race set track_code=? where race_id=?")
							.Bind("highlands_2")
							.Bind(row.raceId)
							.ExecVoid();
					}
				}
			}
		}
	}

	public IList<UnlockedItem> GetUnlockedItems(string skuPrefix) {
		using (var conn = Connect()) {
			return GetUnlockedItems(conn, skuPrefix);
		}
	}
	/// <summary>
	/// LIKE prefix match; a null prefix matches every item.
	/// </summary>
	IList<UnlockedItem> GetUnlockedItems(SQLiteDBConnection/*!*/ conn, string skuPrefix) {
		return conn.Query("select * from unlocked_item where item_sku like ?")
			.Bind((skuPrefix ?? string.Empty) + "%")
			.Exec(r => new UnlockedItem(r));
	}

	// Note that ItemSkus are prefixed by SkuPrefix strings, which are used for queries.
	public void MarkItemsAsUnlocked(string[] itemSkus, UnlockReasonForAnalytics reasonForAnalytics) {
		// Each SKU is handled on its own with no coins recorded as spent.
		using (var conn = Connect()) {
			foreach (var itemSku in itemSkus) {
				MarkItemAsUnlocked(conn, itemSku, reasonForAnalytics, 0);
			}
		}
	}
	public void MarkItemAsUnlocked(string itemSku, UnlockReasonForAnalytics reasonForAnalytics) {
		using (var conn = Connect()) {
			MarkItemAsUnlocked(conn, itemSku, reasonForAnalytics, coinsSpentInfoForAnalytics: 0);
		}
	}

	/// <summary>
	/// An already-unlocked item returns true without charging. Otherwise the deduction and the
	/// unlock happen in one transaction; when the player can't afford it nothing is written and
	/// false is returned.
	/// </summary>
	public bool TryMarkItemAsUnlockedViaSpendingCoinsIfCanAfford(string itemSku, int priceCoins, UnlockReasonForAnalytics reasonForAnalytics) {
		using (var conn = Connect()) {
			var isAlreadyMarkedAsUnlocked = IsItemMarkedAsUnlocked(conn, itemSku);
			if (isAlreadyMarkedAsUnlocked) {
				return true;
			}
			
			ExecuteQueryVoid(conn, "begin transaction;");
			bool canAfford = AdjustCoinsBalance(conn, deltaFromShortLivedVariable: -1 * priceCoins, failIfIsDeductionAndCannotAfford: true);
			if (canAfford) {
				MarkItemAsUnlocked(conn, itemSku, reasonForAnalytics, coinsSpentInfoForAnalytics: priceCoins);
			}
			ExecuteQueryVoid(conn, "end transaction;");
			return canAfford;
		}
	}

	/// <summary>
	/// Inserts the SKU if new and always removes it from ready_to_unlock_item; analytics,
	/// achievements and track bookkeeping run only for a new unlock.
	/// </summary>
	void MarkItemAsUnlocked(SQLiteDBConnection/*!*/ conn, string itemSku, UnlockReasonForAnalytics reasonForAnalytics, int coinsSpentInfoForAnalytics) {
		var isAlreadyMarkedAsUnlocked = IsItemMarkedAsUnlocked(conn, itemSku);
		if (!isAlreadyMarkedAsUnlocked) {
			conn.Query("insert into unlocked_item (item_sku) values (?)")
			    .Bind(itemSku)
				.ExecVoid();
		}
		
		// If it was marked in ready_to_unlock_item, it doesn't need to be now
		conn.Query ("delete from ready_to_unlock_item where item_sku = ?")
			.Bind (itemSku)
			.ExecVoid ();

		if (isAlreadyMarkedAsUnlocked) {
			// No point in doing the below work
			return;
		}

		var playerDriver = LoadPlayerDriver(conn);
		BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(delegate {
			AnalyticsService.RecordItemUnlock(playerDriver != null ? playerDriver.DriverGuid : null, itemSku, reasonForAnalytics, coinsSpentInfoForAnalytics);
		});

		if (itemSku.StartsWith(UnlockedItem.SkuPrefix.Car)) {
			var unlockedCarsDict = this.GetUnlockedItems(conn, UnlockedItem.SkuPrefix.Car).ToDictionary(x => x.ItemSku, x => x);
			// Counts only models that carry an unlock SKU; e.g. 3 of 12 unlocked gives 100 × 3 /
			// 12 = 25.
			var numCarsInGame = CarModels.ModelsExpectedForPlayerProgress.Count(m => m.UnlockableItemSkuOrNull != null);
			var numCarsUnlocked = CarModels.ModelsExpectedForPlayerProgress.Count(m => m.UnlockableItemSkuOrNull != null && unlockedCarsDict.ContainsKey(m.UnlockableItemSkuOrNull));
			var percentageCarsUnlocked = MadeUpRaceResult_ApproxTimePerLap * numCarsUnlocked / numCarsInGame;
			BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(delegate {
				GameServiceUtil.UnlockAchievement(AchievementType.CarUnlockedOne);
				GameServiceUtil.UnlockAchievementIncremental(AchievementType.CarUnlockedAll, percentageCarsUnlocked);
			});
		} else if (itemSku.StartsWith(UnlockedItem.SkuPrefix.Track)) {
			var unlockedTracksDict = this.GetUnlockedItems(conn, UnlockedItem.SkuPrefix.Track).ToDictionary(x => x.ItemSku, x => x);
			// Same calculation for tracks, over Tracks.AllTracks.
			var numTracksInGame = Tracks.AllTracks.Count(t => t.UnlockableItemSkuOrNull != null);
			var numTracksUnlocked = Tracks.AllTracks.Count(t => t.UnlockableItemSkuOrNull != null && unlockedTracksDict.ContainsKey(t.UnlockableItemSkuOrNull));
			var percentageTracksUnlocked = MadeUpRaceResult_ApproxTimePerLap * numTracksUnlocked / numTracksInGame;
			BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(delegate {
				GameServiceUtil.UnlockAchievementIncremental(AchievementType.TrackUnlockedAll, percentageTracksUnlocked);
			});

			// Used for the online 'explanation why track is locked' feature, which doesn't need to be 100% reliable from a database POV
			this.MarkTrackAsRecentlyUnlockedForGlobalMultiplayer(itemSku);

			// Records when any track was last unlocked
			BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(() => {
				// UnityPrefs is written on the foreground thread.
				UnityPrefs.LastUnlockedAnyTrackDateTicks = NumericUtils.GetClientDateNowJavaScriptTicks();
			});
		}
	}

	bool IsItemMarkedAsUnlocked(SQLiteDBConnection/*!*/ conn, string/*!*/ itemSku) {
		return conn.Query("select 1 from unlocked_item where item_sku=?").Bind(itemSku).Exec(r => r).Any();
	}

	/// <summary>
	/// Unlocks not yet linked to a game-service user.
	/// </summary>
	public IList<UnlockedItem> GetUnlocksNeedingSync() {
		using (var conn = Connect()) {
			return conn.Query("select * from unlocked_item where synced_as_gameservice_user_id is null")
				.Exec(r => new UnlockedItem(r));
		}
	}

	/// <summary>
	/// 0 when the user has no synced items, since max over no rows is NULL.
	/// </summary>
	public int GetMaxUnlockSequenceNumber(string gameServiceUserId) {
		using (var conn = Connect()) {
			return conn.Query("select max(synced_as_sequence_number) as max_seq_num from unlocked_item where synced_as_gameservice_user_id = ?")
				.Bind(gameServiceUserId)
				.ExecSingle(row => row.GetIntegerWithNullCheck("max_seq_num") ?? 0);
		}
	}

	/// <summary>
	/// replace into overwrites any local row for the SKU, linking it to the user and the server's
	/// sequence number.
	/// </summary>
	public void SyncUnlocksIntoLocalDb(string gameServiceUserId, Sync.UnlockedItemFromServer[] items) {
		using (var conn = Connect()) {
			for (int i = 0; i < items.Length; ++i) {
				var item = items[i];
				conn.Query("replace into unlocked_item (item_sku, synced_as_gameservice_user_id, synced_as_sequence_number) values (?, ?, ?)")
					.Bind(item.itemSku)
					.Bind(gameServiceUserId)
					.Bind(item.sequenceNumber)
					.ExecVoid();
			}
		}
	}

	#endregion

	/// <summary>
	/// Opening and disposing a connection releases the lock again; no file is created.
	/// </summary>
	public bool DatabaseExists() {
		using (var connection = Connect(returnNullIfDatabaseDoesNotExist: true)) {
			return connection != null;
		}
	}

	/// <summary>
	/// With requireMultiplayerEnabled, returns null unless the multiplayer pref is true; an unset
	/// pref counts as false.
	/// </summary>
	public PcDriver LoadPlayerDriver(bool requireMultiplayerEnabled = false) {
		using (var conn = Connect()) {
			if (requireMultiplayerEnabled && !IsPlayerDriverMultiplayerEnabled(conn)) {
				return null;
			}
			return LoadPlayerDriver(conn);
		}
	}

	/// <summary>
	/// Runs on the foreground thread and blocks until it returns; it doesn't touch the database.
	/// </summary>
	public CarCode LoadPlayerCurrentCarCode() {
		return BackgroundWorker.Instance.ExecuteForegroundTaskAndBlock(() => UnityPrefs.GetCurrentCarCodeForMenu());
	}

	public bool IsPlayerDriverMultiplayerEnabled() {
		using (var conn = Connect()) {
			return IsPlayerDriverMultiplayerEnabled(conn);
		}
	}
	public void SetIsPlayerDriverMultiplayerEnabled(bool isMultiplayerEnabled) {
		using (var conn = Connect()) {
			WritePref(conn, PrefKey_PlayerDriverMultiplayerEnabled, (bool?)isMultiplayerEnabled);
		}
	}
	bool IsPlayerDriverMultiplayerEnabled(SQLiteDBConnection/*!*/ conn) {
		return this.ReadPrefBool(conn, PrefKey_PlayerDriverMultiplayerEnabled);
	}
	/// <summary>
	/// Null when the pref or the matching driver row is missing.
	/// </summary>
	PcDriver LoadPlayerDriver(SQLiteDBConnection/*!*/ conn) {
		using (var q = new SQLiteQuery(conn.Db, "select * from player_driver")) {
			return q.Step() ? new PcDriver(q) : null;
		}
	}
	/// <summary>
	/// Builds a PcDriver from any driver row with that GUID.
	/// </summary>
	PcDriver LoadPcDriver(SQLiteDBConnection/*!*/ conn, string driverGuid) {
		using (var q = new SQLiteQuery(conn.Db, "select * from driver where driver_guid=?")) {
			q.Bind(driverGuid);
			return q.Step() ? new PcDriver(q) : null;
		}
	}
	public void SavePcDriver(PcDriver/*!*/ driver) {
		using (var conn = Connect()) {
			SavePcDriver(conn, driver);
		}
	}
	/// <summary>
	/// Inserts or updates depending on whether the GUID exists; on update a null level keeps the
	/// stored one through coalesce. Location columns are written only when a location is given.
	/// </summary>
	void SavePcDriver(SQLiteDBConnection/*!*/ conn, PcDriver/*!*/ driver) {
		var isNewDriver = LoadPcDriver(conn, driver.DriverGuid) == null;
		var sql = isNewDriver ? "insert into driver (driver_type, pc_display_name, nationality, pc_gm_level, driver_guid) values (?, ?, ?, ?, ?)" : "update driver set driver_type=?, pc_display_name=?, nationality=?, pc_gm_level=coalesce(?, pc_gm_level) where driver_guid=?";
		conn.Query(sql)
			.Bind("pc")
			.Bind(driver.DisplayName)
			.Bind(driver.Nationality)
			.Bind(driver.GlobalMultiplayerLevel)
			.Bind(driver.DriverGuid)
			.ExecVoid();
		if (driver.LocationOrNull != null) {
			conn.Query("update driver set pc_loc_city=?, pc_loc_region=?, pc_loc_country=?, pc_loc_continent=? where driver_guid=?")
				.Bind(driver.LocationOrNull.City)
				.Bind(driver.LocationOrNull.Region)
				.Bind(driver.LocationOrNull.Country)
				.Bind(driver.LocationOrNull.Continent)
				.Bind(driver.DriverGuid)
				.ExecVoid();
		}
	}
	public void InsertOrUpdatePcDriver(SQLiteDBConnection/*!*/ conn, PcDriver/*!*/ driver) {
		SavePcDriver(conn, driver);
	}
	/// <summary>
	/// Returns the driver built from the given values after saving it.
	/// </summary>
	public PcDriver InsertOrUpdatePcDriver(SQLiteDBConnection/*!*/ conn, string driverGuid, string/*!*/ displayName, string/*!*/ countryCode) {
		var newDriver = new PcDriver(driverGuid, countryCode, displayName);
		SavePcDriver(conn, newDriver);
		return newDriver;
	}

	public Driver[]/*!*/ GetDriversByLeague(string leagueGuid) {
		using (var conn = Connect()) {
			return GetDriversByLeague(conn, leagueGuid);
		}
	}
	/// <summary>
	/// Every driver linked to the league, each built as its detected type.
	/// </summary>
	public Driver[]/*!*/ GetDriversByLeague(SQLiteDBConnection/*!*/ conn, string leagueGuid) {
		var sql = @"select d.* from league_driver ld
  					  join driver d on d.driver_guid = ld.driver_guid
					 where ld.league_guid = ?";

		var result = new List<Driver>();
		using (var q = new SQLiteQuery(conn.Db, sql)) {
			q.Bind(leagueGuid);			
			while (q.Step()) {
				result.Add(Driver.FromCurrentRowDetectingType(q));
			}
		}
		return result.ToArray();
	}

	/// <summary>
	/// Holds the connection lock for the whole deletion so no connection opens meanwhile; deletes
	/// subdirectories recursively and all files, keeping the root directory.
	/// </summary>
	public void ResetAllStorageToFactoryCondition(string persistentDataPath) {
		// Wait for all connections to be closed etc, and also stop new ones from being possible until we've finished
		Monitor.Enter(_connectionLock);
		try {
			// It may or may not be possible to delete everything in persistentDataPath directly; not sure, so going one level deeper for safety
			var di = new DirectoryInfo(persistentDataPath);
			foreach (var childDir in di.GetDirectories()) {
				childDir.Delete(true);
			}
			foreach (var childFile in di.GetFiles()) {
				childFile.Delete();
			}
		} finally {
			Monitor.Exit(_connectionLock);
		}
	}

	/// <summary>
	/// isNew uses replace into, overwriting a row with the same GUID; otherwise a plain update.
	/// Positions 1–7 match the column order of both statements.
	/// </summary>
	void SaveNpcDriver(SQLiteDBConnection/*!*/ conn, NpcDriver/*!*/ driver, bool isNew) {
		var sql = isNew ?
			"replace into driver (driver_type, npc_firstname, npc_lastname, npc_skill, nationality, npc_car_code, driver_guid) values (?, ?, ?, ?, ?, ?, ?)" :
			"update driver set driver_type=?, npc_firstname=?, npc_lastname=?, npc_skill=?, nationality=?, npc_car_code=? where driver_guid=?";
		using (var sqlite = new SQLiteQuery(conn.Db, sql)) {
			sqlite.BindAt("npc", 1);
			sqlite.BindAt(driver.FirstName, 2);
			sqlite.BindAt(driver.LastName, 3);
			sqlite.BindAt((double)driver.Skill, 4);
			sqlite.BindAt(driver.Nationality, 5);
			sqlite.BindAt(driver.CarCode.SerializeAsString(), 6);
			sqlite.BindAt(driver.DriverGuid, 7);
			sqlite.Step();
		}
	}

	/// <summary>
	/// Deletes drivers with no league link except the player; their results, points rows and chat
	/// messages go with them through the cascades.
	/// </summary>
	void DeleteDriversExceptPlayerWhoAreNotInAnyLeague(SQLiteDBConnection connection) {
		ExecuteQueryVoid(connection, /*lang=sql*/ @"
			delete from driver where not driver_guid in (
				select driver_guid from league_driver
			) and not driver_guid in (
				select driver_guid from player_driver
			)
		");
	}

	/// Creates a connection based on the SQLiteDB instance owned by this class. The connection lock stays held
	/// until the returned connection is disposed, so there are no concurrent accesses to the database.
	private SQLiteDBConnection Connect(bool returnNullIfDatabaseDoesNotExist = false) {
		// Connections may only be opened from the background thread.
		BackgroundWorker.AssertOnBackgroundThread();

		Monitor.Enter(this._connectionLock);
		try {
			// The storage path is read on the foreground thread while this thread waits.
			var storagePath = BackgroundWorker.Instance.ExecuteForegroundTaskAndBlock(() => StoragePaths.GetInternalStoragePath_CallOnUIThread());
			string gameFilePath = Path.Combine(storagePath, GameDbFilename);
			if (!File.Exists(gameFilePath)) {
				// Releases the lock here, since no connection will be disposed to do it; a using
				// block over the returned null then does nothing.
				if (returnNullIfDatabaseDoesNotExist) {
					Monitor.Exit (this._connectionLock);
					return null;
				}
				try {
					// The setup connection gets no lock object; the monitor stays held by this
					// method until the connection below takes it over.
					using (var connectionForSetup = new SQLiteDBConnection(_sharedDbInstanceDoNotUseDirectly, gameFilePath, null)) {
						CreateNewDatabase(connectionForSetup);
					}
				} catch {
					File.Delete(gameFilePath); // Avoids stuckness because otherwise we haven't really created the DB; then rethrow
					throw;
				}
			}
			var openedConn = new SQLiteDBConnection(_sharedDbInstanceDoNotUseDirectly, gameFilePath, this._connectionLock);
			ExecuteQueryVoid(openedConn, ScriptToExecuteForEachNewConnection);
			return openedConn;
		} catch {
			// In the event of an exception thrown, it's important we never leave the lock in a locked state
			Monitor.Exit(this._connectionLock);
			throw;
		}
	}
}
