/*
 * Adds location and global multiplayer level columns to driver. It creates
 * global_multiplayer_league, whose rows are removed by ON DELETE CASCADE when their league is
 * deleted; the unique index allows at most one row per league guid. It also creates a table of
 * recent replay guids, each unique, with an autoincrement sequence number. The statements are
 * passed as one blank-line-separated script.
 */
using UnityEngine;

public class S004_GlobalMultiplayerSchema : ISchemaMigration {
	public int SchemaVersion {  get { return 4; }  }

	public void MigrateUp(SQLiteDBConnection conn) {
		GameDb.ExecuteStatementsSequentiallyBySplittingOnBlankLines(conn, 

			@"
ALTER TABLE driver ADD COLUMN pc_loc_city TEXT;

ALTER TABLE driver ADD COLUMN pc_loc_region TEXT;

ALTER TABLE driver ADD COLUMN pc_loc_country TEXT;

ALTER TABLE driver ADD COLUMN pc_loc_continent TEXT;

ALTER TABLE driver ADD COLUMN pc_gm_level INTEGER;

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
");
	}	
}
