/// <summary>
/// On first use in each run, checks whether prefs record an earlier session, then sets that flag so
/// later runs report false.
/// </summary>
public static class FirstSessionTracker
{
	private static bool isInitialised;

	private static bool isFirstSession;

	public static bool IsFirstSession_CallOnUIThread()
	{
		EnsureInitialised_CallOnUIThread();
		return isFirstSession;
	}

	public static void EnsureInitialised_CallOnUIThread()
	{
		if (!isInitialised)
		{
			isInitialised = true;
			isFirstSession = !UnityPrefs.HasHadPreviousSessionFlag;
			if (isFirstSession)
			{
				UnityPrefs.HasHadPreviousSessionFlag = true;
			}
		}
	}
}
