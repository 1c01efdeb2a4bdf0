using System.Collections.Generic;
using LinqUtils;

/// <summary>
/// All career leagues, ordered by seniority, and a lookup of them by league code.
/// </summary>
public static class CareerLeagues {
	/// <summary>
	/// Seniority follows the order of AllCareerLeagueGroups and, within each group, the order of
	/// its Leagues array.
	/// </summary>
	public static CareerLeagueInfo[] LeaguesSortedBySeniorityAscending = CareerLeagueGroup.AllCareerLeagueGroups
		.SelectMany(x => x.Leagues).ToArray();
	/// <summary>
	/// ToDictionary throws if two leagues end up with the same LeagueCode.
	/// </summary>
	public static IDictionary<string, CareerLeagueInfo> LeaguesByCode = LeaguesSortedBySeniorityAscending
		.ToDictionary(x => x.LeagueCode, x => x);

}
