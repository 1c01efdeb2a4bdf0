/*
 * Holds one global multiplayer league's settings and reward range, built either from explicit
 * values or from the current row of an SQLite query. The row constructor reads each column and
 * passes it to the value constructor, so every property is set in one place. Private setters keep
 * the object unchanged after construction.
 */
using UnityEngine;

public class GlobalMultiplayerLeagueSummary {
	public GlobalMultiplayerLeagueSummary(string leagueGuid, int levelNumber, int lapsPerRace, bool wasPromoted,  
		long createdDateTicks, int numUnlockedTracksByPromotion, int? numRacesWithCurrentCarBeforeOffer, float minRewardCoins, float maxRewardCoins) {

		this.LeagueGuid = leagueGuid;
		this.LevelNumber = levelNumber;
		this.LapsPerRace = lapsPerRace;
		this.WasPromoted = wasPromoted;
		this.CreatedDateTicks = createdDateTicks;
		this.NumUnlockedTracksByPromotion = numUnlockedTracksByPromotion;
		this.NumRacesWithCurrentCarBeforeOffer = numRacesWithCurrentCarBeforeOffer;
		this.MinRewardCoins = minRewardCoins;
		this.MaxRewardCoins = maxRewardCoins;
	}

	/// <summary>
	/// was_promoted is true only when the stored value is exactly 1.
	/// num_races_with_current_car_before_offer is read with a null check, so a NULL column stays
	/// null. The two reward doubles are narrowed to float.
	/// </summary>
	public GlobalMultiplayerLeagueSummary (SQLiteQuery fromRow) 
		: this(fromRow.GetString("league_guid"), 
			   fromRow.GetInteger("level_number"), 
		       fromRow.GetInteger("laps_per_race"), 
		       fromRow.GetInteger("was_promoted") == 1, 
			   fromRow.GetLong("created_date_ticks"),
			   fromRow.GetInteger("num_unlocked_tracks_by_promotion"),
			   fromRow.GetIntegerWithNullCheck("num_races_with_current_car_before_offer"),
		       (float)fromRow.GetDouble("min_reward"), 
		       (float)fromRow.GetDouble("max_reward"))
		{
	}

	public string LeagueGuid { get; private set; }
	public int LevelNumber { get; private set; }
	public int LapsPerRace { get; private set; }
	public bool WasPromoted { get; private set; }
	public long CreatedDateTicks { get; private set; }
	public int NumUnlockedTracksByPromotion { get; private set; }
	public int? NumRacesWithCurrentCarBeforeOffer { get; private set; }
	public float MinRewardCoins { get; private set; }
	public float MaxRewardCoins { get; private set; }
}
