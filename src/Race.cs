/*
 * Represents one race in a league, built either from values or from a query row. The row's column
 * names may carry a prefix, so one row can hold columns for several objects. The track is resolved
 * from the stored track code through Tracks.Find. Status is stored as lowercase snake-case text,
 * converted by the two static helpers.
 */
using UnityEngine;
using System;

public class Race {
	public const int NoSuchRaceId = -1;
	public const int TutorialRaceId = -2;
	public const int QuickRaceId = -3;

	public enum RaceStatus {
		NotStarted,
		InProgress,
		Finished,
	}

	public Race(string leagueGuid, int raceId, int sequenceNumber, string trackCode, int numLaps, RaceStatus status) {
		// Only zero is rejected; negative sequence numbers pass.
		if (sequenceNumber == 0) {
			throw new System.ArgumentException("RaceResult should have a nonzero race sequence number");
		}
		this.LeagueGuid = leagueGuid;
		this.RaceId = raceId;
		this.SequenceNumber = sequenceNumber;
		this.Track = Tracks.Find(trackCode, false);
		this.NumLapsInRace = numLaps;
		this.Status = status;
	}

	/// <summary>
	/// A null prefix counts as empty; the prefix "next_race_" reads next_race_league_guid,
	/// next_race_race_id and so on.
	/// </summary>
	public Race(SQLiteQuery fromRow, string columnPrefix = null) 
		: this(fromRow.GetString((columnPrefix ?? "") + "league_guid"), 
		       fromRow.GetInteger((columnPrefix ?? "") + "race_id"), 
		       fromRow.GetInteger((columnPrefix ?? "") + "race_sequence_number"), 
		       fromRow.GetString((columnPrefix ?? "") + "track_code"), 
		       fromRow.GetInteger((columnPrefix ?? "") + "num_laps"),
		       ParseStatusTextFromDb(fromRow.GetString((columnPrefix ?? "") + "race_status")))
		{
	}

	public int RaceId { get; private set; }
	public int NumLapsInRace { get; private set; }	
	public string LeagueGuid { get; private set; }
	public int SequenceNumber { get; private set; }
	public TrackInfo Track { get; private set; }
	public RaceStatus Status { get; private set; }

	/// <summary>
	/// Matching is exact, so any other text, including null, throws ArgumentException.
	/// </summary>
	public static RaceStatus ParseStatusTextFromDb(string statusText) {
		switch (statusText) {
			case "not_started": return RaceStatus.NotStarted;
			case "in_progress": return RaceStatus.InProgress;
			case "finished": return RaceStatus.Finished;
			default: throw new ArgumentException("Unknown race status text: " + (statusText == null ? "(null)" : statusText));
		}
	}

	public static string FormatStatusTextForDb(RaceStatus status) {
		switch (status) {
			case RaceStatus.NotStarted: return "not_started";
			case RaceStatus.InProgress: return "in_progress";
			case RaceStatus.Finished: return "finished";
			default:
				throw new System.ArgumentException("Unexpected race status: " + status.ToString());

		}
	}

}
