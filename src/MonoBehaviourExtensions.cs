using UnityEngine;

public static class MonoBehaviourExtensions
{
	/// <summary>
	/// Calls the named method of the behaviour every intervalSeconds of game time, the first time
	/// one interval from now. Like any InvokeRepeating, it goes on while the behaviour is disabled
	/// or inactive and ends when it is destroyed.
	/// </summary>
	public static void ScheduleRepeating(this MonoBehaviour behaviour, string methodName, float intervalSeconds)
	{
		behaviour.InvokeRepeating(methodName, intervalSeconds, intervalSeconds);
	}
}
