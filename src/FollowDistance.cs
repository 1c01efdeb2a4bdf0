/// <summary>
/// How far behind its target the follow camera sits (FollowObject.SetParams).
/// </summary>
public enum FollowDistance {
	Close,
	CloseToMid,
	Mid,
	Far
}
