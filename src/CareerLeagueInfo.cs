using System;
using System.Collections.Generic;
using LinqUtils;

public class CareerLeagueInfo {
	private string leagueCodeSuffix;
	private float meanNpcSkill;
	private IRandomDistribution<float> npcSkillDistribution;

	public CareerLeagueInfo(string leagueCodeSuffix, string displayName, int races, int laps, float npcSkill, CareerLeagueGroup.PrizeInfo prizeInfo) {
		this.leagueCodeSuffix = leagueCodeSuffix;
		DisplayName = displayName;
		NumRaces = races;
		NumLaps = laps;
		this.meanNpcSkill = npcSkill;
		// The standard deviation of 0.1 can push samples outside 0..1, which is why
		// GetRandomNpcSkill clamps them.
		npcSkillDistribution = Distribution.Normal(npcSkill, 0.1f);
		MinRacePrize = prizeInfo.MinPrize;
		MaxRacePrize = prizeInfo.MaxPrize;
	}

	/// <summary>
	/// A unique code made of the group's code prefix and this league's suffix, something like
	/// "ama-d".
	/// </summary>
	public string LeagueCode { get; private set; }

	/// <summary>
	/// The league group this league belongs to.
	/// </summary>
	public CareerLeagueGroup LeagueGroup { get; private set; }

	public string DisplayName { get; private set; }

	public int NumRaces { get; private set; }

	public int NumLaps { get; private set; }

	public float MinRacePrize { get; private set; }

	public float MaxRacePrize { get; private set; }

	/// <summary>
	/// Value of DisplayName prefixed with the group DisplayName and a space, e.g. "Amateur League D".
	/// </summary>
	public string DisplayNameIncludingGroup { get { return LeagueGroup.DisplayName + " " + DisplayName; } }

	/// <summary>
	/// Until this is called, LeagueCode and LeagueGroup are null.
	/// </summary>
	public void Setup(CareerLeagueGroup group) {
		LeagueGroup = group;
		LeagueCode = group.CodePrefix + "-" + leagueCodeSuffix;
	}

	public GameDb.CareerLeaguePromotionDemotionDirection? PromotionOutcomeByLeagueRank(int rankOneBased, int numDriversInLeague) {
		// A linear search over all leagues. This returns -1 for an instance that is not in the
		// list.
		int leagueSeniority = Array.IndexOf(CareerLeagues.LeaguesSortedBySeniorityAscending, this);
		// The top two ranks go up unless this is the most senior league. Promotion is checked
		// first, so with four or fewer drivers a rank can promote rather than demote.
		if (rankOneBased <= 2 && leagueSeniority < CareerLeagues.LeaguesSortedBySeniorityAscending.Length - 1) {
			return GameDb.CareerLeaguePromotionDemotionDirection.Up;
		} else if (numDriversInLeague - rankOneBased < 2 && leagueSeniority > 0) {
			return GameDb.CareerLeaguePromotionDemotionDirection.Down;
		} else {
			return null;
		}
	}

	/// <summary>
	/// Samples a random NPC skill for this league, clamped to 0..1.
	/// </summary>
	/// <returns>The next skill.</returns>
	public float GetRandomNpcSkill() {
		return NumericUtils.Clamp01(npcSkillDistribution.GetNext());
	}

	public float ComputePlayerCarUnlocksDeltaVersusTargetForThisLeague() {
		Dictionary<string, UnlockedItem> unlockedCarsDict = GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Car).ToDictionary(x => x.ItemSku, x => x);
		// One plus the index of the last model that is free or unlocked, counted over progress
		// models. This is 0 when none match.
		int playerCarsIndex = 1 + CarModels.ModelsExpectedForPlayerProgress.LastIndex(
			m => m.UnlockableItemSkuOrNull == null || unlockedCarsDict.ContainsKey(m.UnlockableItemSkuOrNull));
		int leagueOrderAssuming11Alpha=1;
		// Example: with 16 progress models and mean skill 0.5, the target is 0.5 × 16 - 1 = 7.
		float targetPlayerCarsIndex = meanNpcSkill * CarModels.ModelsExpectedForPlayerProgress.Length - leagueOrderAssuming11Alpha;
		return playerCarsIndex - targetPlayerCarsIndex;
	}
}
