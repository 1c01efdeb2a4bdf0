using System;
using UnityEngine;

/// <summary>
/// Keeps the device's push notification token in UnityPrefs and sends it to the server when it is
/// new or changed, so the server can notify the player (e.g. of invites and league activity).
/// </summary>
public static class PushNotificationToken
{
	private const string SyncTokenUrl = "/account/pushToken";

	private class SyncTokenRequest
	{
		public string token;
		public string deviceId;
	}

	public static void RefreshToken_CallOnAppLaunch()
	{
		// Android needs no permission prompt (RequestPushNotificationPermission skips it), so the
		// token is asked for on every launch in case it has changed.
		RequestTokenNow();
	}

	public static void RequestTokenNow()
	{
		PushNotificationService.RegisterForToken(OnTokenReceived);
	}

	private static void OnTokenReceived(string token)
	{
		if (!string.IsNullOrEmpty(token) && token != UnityPrefs.LatestPushNotificationToken)
		{
			UnityPrefs.LatestPushNotificationToken = token;
			UnityPrefs.LatestPushNotificationTokenNeedsSyncing = true;
		}
	}

	/// <summary>
	/// Called after a successful sync with the server. A failure leaves the flag set, so the next
	/// sync tries again.
	/// </summary>
	public static void SyncTokenIfApplicable_CallOnUIThread()
	{
		string token = UnityPrefs.LatestPushNotificationToken;
		if (string.IsNullOrEmpty(token) || !UnityPrefs.LatestPushNotificationTokenNeedsSyncing)
		{
			return;
		}

		var request = new SyncTokenRequest { token = token, deviceId = DeviceUniqueId.Get_CallOnUIThread() };
		BackgroundWorker.Instance.ExecuteBackgroundTask(
			() => ApiRequest.MakeApiRequestVoid(ApiRequestMethod.POST, SyncTokenUrl, request),
			() =>
			{
				// A token that changed while this request was in flight still needs syncing.
				if (UnityPrefs.LatestPushNotificationToken == token)
				{
					UnityPrefs.LatestPushNotificationTokenNeedsSyncing = false;
				}
			},
			ex => Debug.LogWarning("Push notification token not synced: " + ex.Message));
	}
}
