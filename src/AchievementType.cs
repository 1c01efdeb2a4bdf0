/// <summary>
/// The game service achievements. The member name is the achievement id sent to the service.
/// </summary>
public enum AchievementType {
	RaceWon,
	RespawnedOften,
	DamageHigh,
	DamageZero,
	CarUnlockedOne,
	CarUnlockedAll,
	TrackUnlockedAll,
	FriendsLeagueCreated,
	FriendsLeagueJoined,
	SinglePlayerPromotedOne,
	SinglePlayerReachedRegional,
	SinglePlayerReachedNational,
	SinglePlayerReachedContenders,
	SinglePlayerReachedPro,
	SinglePlayerReachedLegends,
	SinglePlayerTopLeagueWon
}
