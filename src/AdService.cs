using System;

/// <summary>
/// Wraps the rewarded-video ad network: keeps one ad fetched ahead, and plays it on request.
/// All members are called on the UI thread.
/// </summary>
public static class AdService
{
	public class AdServiceVideoResult
	{
		public bool AdWasAvailable;
		public bool UserCompletedVideo;
	}

	/// <summary>
	/// Does nothing while an ad is already waiting to be played. isAppStartup is passed by the
	/// callers for the network's sake; this network needs no different start-up fetch.
	/// </summary>
	public static void TryFetchNextAd(bool isAppStartup)
	{
		if (!RewardedVideoAdNetwork.IsAdReady)
		{
			RewardedVideoAdNetwork.FetchAd();
		}
	}

	public static bool IsVideoAdAvailable()
	{
		return RewardedVideoAdNetwork.IsAdReady;
	}

	/// <summary>
	/// The callback always runs on the UI thread, with AdWasAvailable false when no ad was
	/// fetched. The next ad is fetched straight after this one.
	/// </summary>
	public static void PlayVideoAd_CallOnForegroundThread(Action<AdServiceVideoResult> callback)
	{
		BackgroundWorker.AssertOnForegroundThread();
		if (!RewardedVideoAdNetwork.IsAdReady)
		{
			TryFetchNextAd(isAppStartup: false);
			callback(new AdServiceVideoResult { AdWasAvailable = false, UserCompletedVideo = false });
			return;
		}

		RewardedVideoAdNetwork.ShowAd(watchedToEnd =>
		{
			TryFetchNextAd(isAppStartup: false);
			callback(new AdServiceVideoResult { AdWasAvailable = true, UserCompletedVideo = watchedToEnd });
		});
	}
}
