// Stand-in for the rewarded-video ad network SDK: a fetch fills one ad, and playing it reports the video as watched to the end (there is no ad to show).
using System;

public static class RewardedVideoAdNetwork
{
	public static bool IsAdReady { get; private set; }

	public static void FetchAd()
	{
		IsAdReady = true;
	}

	/// <summary>
	/// An ad is used up by playing it; onFinished(true) means the user watched it to the end.
	/// </summary>
	public static void ShowAd(Action<bool> onFinished)
	{
		if (!IsAdReady)
		{
			throw new InvalidOperationException("No ad has been fetched");
		}
		IsAdReady = false;
		onFinished(true);
	}
}
