/*
 * Extends Race with the league type, read from the same row using the same column prefix. Stored
 * type text maps exactly from "career", "friends" and "global", and any other value throws
 * ArgumentException. The global:: qualifier is needed because the LeagueType property has the same
 * name as the enum.
 */
using UnityEngine;
using System;

public class RaceWithLeagueType : Race {
	public RaceWithLeagueType(SQLiteQuery fromRow, string columnPrefix = null) : base(fromRow, columnPrefix) {
		string leagueTypeString = fromRow.GetString((columnPrefix ?? "") + "league_type");
		this.LeagueType = ParseLeagueTypeTextFromDb(leagueTypeString);
	}

	public LeagueType LeagueType { get; private set; }

	private static LeagueType ParseLeagueTypeTextFromDb(string leagueTypeString) {
		switch (leagueTypeString) {
			case "career": return global::LeagueType.Career;
			case "friends": return global::LeagueType.Friends;
			case "global": return global::LeagueType.Global;
			default: throw new ArgumentException("Unknown league type: " + leagueTypeString);
		}
	}

	public static string FormatLeagueTypeForDb(LeagueType leagueType) {
		switch (leagueType) {
			case global::LeagueType.Career: return "career";
			case global::LeagueType.Friends: return "friends";
			case global::LeagueType.Global: return "global";
			default: throw new ArgumentException("Unexpected league type: " + leagueType.ToString());
		}
	}


}
