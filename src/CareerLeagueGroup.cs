/*
 * Defines the career ladder of six league groups with four leagues each, in seniority order. Each
 * group's constructor wires its leagues back to itself, which gives each league its group and its
 * code. Every league takes its per-race prize range from PrizeInfosFromSpreadsheet by position,
 * and the static constructor checks that the table and the league count agree.
 */
using System;
using LinqUtils;

public class CareerLeagueGroup {
	public readonly string CodePrefix;
	public readonly string DisplayName;
	public readonly CareerLeagueInfo[] Leagues;
	/// <summary>
	/// The achievement unlocked on entering this group, or null.
	/// </summary>
	public readonly AchievementType? UnlocksAchievementOnEntry;

	/// <summary>
	/// One entry per league in the flattened order of AllCareerLeagueGroups; entry i supplies the
	/// i-th league's minimum and maximum race prize. It is declared above AllCareerLeagueGroups so
	/// its initializer runs first; in the other order, indexing it would hit a null array.
	/// </summary>
	private static PrizeInfo[] PrizeInfosFromSpreadsheet = new[] {
		new PrizeInfo { MinPrize = 1057, MaxPrize = 1857 },
		new PrizeInfo { MinPrize = 1150, MaxPrize = 1971 },
		new PrizeInfo { MinPrize = 1147, MaxPrize = 1988 },
		new PrizeInfo { MinPrize = 1197, MaxPrize = 2060 },
		new PrizeInfo { MinPrize = 1202, MaxPrize = 2086 },
		new PrizeInfo { MinPrize = 1247, MaxPrize = 2152 },
		new PrizeInfo { MinPrize = 1254, MaxPrize = 2179 },
		new PrizeInfo { MinPrize = 1365, MaxPrize = 2311 },
		new PrizeInfo { MinPrize = 1389, MaxPrize = 2356 },
		new PrizeInfo { MinPrize = 1445, MaxPrize = 2433 },
		new PrizeInfo { MinPrize = 1470, MaxPrize = 2479 },
		new PrizeInfo { MinPrize = 1483, MaxPrize = 2513 },
		new PrizeInfo { MinPrize = 1553, MaxPrize = 2603 },
		new PrizeInfo { MinPrize = 1571, MaxPrize = 2642 },
		new PrizeInfo { MinPrize = 1744, MaxPrize = 2836 },
		new PrizeInfo { MinPrize = 1792, MaxPrize = 2905 },
		new PrizeInfo { MinPrize = 1816, MaxPrize = 2950 },
		new PrizeInfo { MinPrize = 1898, MaxPrize = 3053 },
		new PrizeInfo { MinPrize = 1924, MaxPrize = 3100 },
		new PrizeInfo { MinPrize = 2009, MaxPrize = 3205 },
		new PrizeInfo { MinPrize = 2171, MaxPrize = 3388 },
		new PrizeInfo { MinPrize = 2253, MaxPrize = 3492 },
		new PrizeInfo { MinPrize = 2282, MaxPrize = 3541 },
		new PrizeInfo { MinPrize = 2390, MaxPrize = 3670 },
	};

	/// <summary>
	/// Each league's NPC skill is its position in the 24-league order divided by 24, so the first
	/// league is 0, the second 1/24 (0.041666668) and the sixth 5/24 (0.20833333).
	/// </summary>
	public static CareerLeagueGroup[] AllCareerLeagueGroups = new CareerLeagueGroup[] {
		new CareerLeagueGroup("ama", "Amateur", null, new[] {
			new CareerLeagueInfo("d", "League D", 2, 2, 0f, PrizeInfosFromSpreadsheet[0]),
			new CareerLeagueInfo("c", "League C", 2, 2, 0.041666668f, PrizeInfosFromSpreadsheet[1]),
			new CareerLeagueInfo("b", "League B", 2, 2, 0.083333336f, PrizeInfosFromSpreadsheet[2]),
			new CareerLeagueInfo("a", "League A", 2, 2, 0.125f, PrizeInfosFromSpreadsheet[3]),
		}),
		new CareerLeagueGroup("reg", "Regional", AchievementType.SinglePlayerReachedRegional, new[] {
			new CareerLeagueInfo("d", "League D", 2, 2, 0.16666667f, PrizeInfosFromSpreadsheet[4]),	
			new CareerLeagueInfo("c", "League C", 2, 2, 0.20833333f, PrizeInfosFromSpreadsheet[5]),
			new CareerLeagueInfo("b", "League B", 2, 2, 0.25f, PrizeInfosFromSpreadsheet[6]),
			new CareerLeagueInfo("a", "League A", 2, 2, 0.29166666f, PrizeInfosFromSpreadsheet[7]),
		}),
		new CareerLeagueGroup("nat", "National", AchievementType.SinglePlayerReachedNational, new[] {
			new CareerLeagueInfo("d", "League D", 3, 2, 0.33333334f, PrizeInfosFromSpreadsheet[8]),	
			new CareerLeagueInfo("c", "League C", 3, 2, 0.375f, PrizeInfosFromSpreadsheet[9]),
			new CareerLeagueInfo("b", "League B", 3, 2, 0.41666666f, PrizeInfosFromSpreadsheet[10]),
			new CareerLeagueInfo("a", "League A", 3, 2, 0.45833334f, PrizeInfosFromSpreadsheet[11]),
		}),
		new CareerLeagueGroup("con", "Contenders", AchievementType.SinglePlayerReachedContenders, new[] {
			new CareerLeagueInfo("d", "League D", 3, 2, 0.5f, PrizeInfosFromSpreadsheet[12]),	
			new CareerLeagueInfo("c", "League C", 3, 2, 0.5416667f, PrizeInfosFromSpreadsheet[13]),
			new CareerLeagueInfo("b", "League B", 3, 3, 0.5833333f, PrizeInfosFromSpreadsheet[14]),
			new CareerLeagueInfo("a", "League A", 3, 3, 0.625f, PrizeInfosFromSpreadsheet[15]),
		}),
		new CareerLeagueGroup("pro", "Pro", AchievementType.SinglePlayerReachedPro, new[] {
			new CareerLeagueInfo("d", "League D", 4, 3, 0.6666667f, PrizeInfosFromSpreadsheet[16]),	
			new CareerLeagueInfo("c", "League C", 4, 3, 0.7083333f, PrizeInfosFromSpreadsheet[17]),
			new CareerLeagueInfo("b", "League B", 4, 3, 0.75f, PrizeInfosFromSpreadsheet[18]),
			new CareerLeagueInfo("a", "League A", 4, 3, 0.7916667f, PrizeInfosFromSpreadsheet[19]),
		}),
		new CareerLeagueGroup("leg", "Legends", AchievementType.SinglePlayerReachedLegends, new[] {
			new CareerLeagueInfo("d", "League D", 4, 3, 0.8333333f, PrizeInfosFromSpreadsheet[20]),	
			new CareerLeagueInfo("c", "League C", 4, 3, 0.875f, PrizeInfosFromSpreadsheet[21]),
			new CareerLeagueInfo("b", "League B", 4, 3, 0.9166667f, PrizeInfosFromSpreadsheet[22]),
			new CareerLeagueInfo("a", "League A", 4, 3, 0.9583333f, PrizeInfosFromSpreadsheet[23]),
		}),
	};

	/// <summary>
	/// The Amateur group passes a null achievement, so entering it unlocks nothing.
	/// </summary>
	public CareerLeagueGroup(string codePrefix, string displayName, AchievementType? achievementOnEntry, CareerLeagueInfo[] leagues) {
		// CodePrefix must be assigned before the Setup loop, since Setup builds each league code
		// from it; moved later, the codes would start with nothing.
		CodePrefix = codePrefix;
		DisplayName = displayName;
		UnlocksAchievementOnEntry = achievementOnEntry;
		for (int i = 0; i < leagues.Length; i++) {
			leagues[i].Setup(this);
		}
		// The caller's array is stored as is, not copied.
		Leagues = leagues;
	}

	static CareerLeagueGroup() {
		// Runs after all field initializers, so AllCareerLeagueGroups is already built. A mismatch
		// throws here and fails the type's initialization, which makes the first use of
		// CareerLeagueGroup fail.
		if (PrizeInfosFromSpreadsheet.Length != AllCareerLeagueGroups.SelectMany(x => x.Leagues).Count()) {
			throw new InvalidProgramException("PrizeInfosFromSpreadsheet should have one entry per career league");
		}
	}

	/// <summary>
	/// The bounds are copied into each CareerLeagueInfo's MinRacePrize and MaxRacePrize.
	/// </summary>
	public struct PrizeInfo {
		public float MinPrize;
		public float MaxPrize;
	}
}
