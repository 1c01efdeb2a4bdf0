/// <summary>
/// The kinds of league a race can belong to. Career, Friends and Global are stored in the database
/// as text (see RaceWithLeagueType); the names are also sent to analytics.
/// </summary>
public enum LeagueType {
	Career,
	Friends,
	Global,
	QuickRace,
	Tutorial
}
