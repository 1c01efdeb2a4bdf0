// Stand-in for Stan's Assets' UM_GameServiceManager: achievements, recorded so a test can read them back, and nothing else.
using System.Collections.Generic;

public class UM_GameServiceManager : SA_Singleton<UM_GameServiceManager>
{
	/// Each unlock (as 100 percent) or increment, in order, until ResetAchievements. Lock it to read.
	public readonly List<KeyValuePair<string, float>> RecordedAchievements = new List<KeyValuePair<string, float>>();

	public void UnlockAchievement(string id)
	{
		IncrementAchievement(id, 100f);
	}

	public void IncrementAchievement(string id, float percentage)
	{
		lock (RecordedAchievements) {
			RecordedAchievements.Add(new KeyValuePair<string, float>(id, percentage));
		}
	}

	/// There is no achievements screen here.
	public void ShowAchievementsUI()
	{
	}

	public void ResetAchievements()
	{
		lock (RecordedAchievements) {
			RecordedAchievements.Clear();
		}
	}
}
