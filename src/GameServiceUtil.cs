/*
 * Wraps Google Play connection, licensing and achievements; in the editor, connection, display
 * name and user ID return fixed values instead. TryConnect allows one attempt per 30 minutes of
 * Time.time and calls back at once when throttled. License checks reach the platform only when
 * mustValidateAppLicense is true; otherwise the license counts as valid. Achievements are
 * identified by the name of their enum member.
 */
using System;
using UnityEngine;

public static class GameServiceUtil
{
	private static bool hasConfirmedAndroidLicenseValid = false;

	private const string EditorGameServiceUserId = "e:editoruser";

	private const float MinTimeBetweenConnectionAttempts = 1800f;

	private static float? timeWhenLastAttemptedConnection;

	private static bool mustValidateAppLicense;

	public static void TryConnect(Action completedCallback)
	{
		// Example: a last attempt at 100 s throttles every call until 1900 s. Time.time is scaled
		// game time.
		bool isThrottled = timeWhenLastAttemptedConnection.HasValue && Time.time < timeWhenLastAttemptedConnection.Value + MinTimeBetweenConnectionAttempts;
		if (isThrottled)
		{
			completedCallback();
			return;
		}
		timeWhenLastAttemptedConnection = Time.time;
		if (Application.isEditor)
		{
			// The editor never connects; it calls back after 0.5 s.
			BackgroundWorker.Instance.CallbackOnForegroundThreadAfterDelay(completedCallback, 0.5f);
		}
		else
		{
			TryConnect_PlatformImpl(completedCallback);
		}
	}

	private static void TryConnect_PlatformImpl(Action completedCallback)
	{
		BackgroundWorker.Instance.CallbackOnForegroundThreadAfterDelay(delegate
		{
			if (SA_Singleton<GooglePlayConnection>.Instance.IsConnected)
			{
				completedCallback();
			}
			else
			{
				// Declared as null first so the lambda can refer to itself and unsubscribe. It
				// handles only the first result, and it calls completedCallback even when the
				// connection failed.
				Action<GooglePlayConnectionResult> resultReceivedHandler = null;
				resultReceivedHandler = delegate(GooglePlayConnectionResult resultOrNull)
				{
					if (resultOrNull == null)
					{
						Debug.LogError("GooglePlayConnectionResult was null");
					}
					else if (!resultOrNull.IsSuccess)
					{
						Debug.LogError("GooglePlayConnectionResult was failure: " + resultOrNull.code);
					}
					GooglePlayConnection.ActionConnectionResultReceived -= resultReceivedHandler;
					completedCallback();
				};
				GooglePlayConnection.ActionConnectionResultReceived += resultReceivedHandler;
				SA_Singleton<GooglePlayConnection>.Instance.Connect();
			}
		}, 0.5f);
	}

	public static string TryGetLoggedInPublicDisplayName()
	{
		if (Application.isEditor)
		{
			return "Editor User";
		}
		return TryGetLoggedInPublicDisplayName_PlatformImpl();
	}

	private static string TryGetLoggedInPublicDisplayName_PlatformImpl()
	{
		GooglePlayerTemplate player = SA_Singleton<GooglePlayManager>.Instance.player;
		return (player != null) ? player.name : null;
	}

	public static string TryGetLoggedInUserId()
	{
		if (Application.isEditor)
		{
			return EditorGameServiceUserId;
		}
		return TryGetLoggedInUserId_PlatformImpl();
	}

	private static string TryGetLoggedInUserId_PlatformImpl()
	{
		GooglePlayerTemplate player = SA_Singleton<GooglePlayManager>.Instance.player;
		// Returns null when there is no player or the ID is empty; otherwise the platform ID with
		// a "g:" prefix, parallel to the editor's "e:" form.
		return (player != null && !string.IsNullOrEmpty(player.playerId)) ? ("g:" + player.playerId) : null;
	}

	public static void BeginVerifyAppLicense()
	{
		if (mustValidateAppLicense)
		{
			BeginVerifyAppLicense_PlatformImpl();
		}
	}

	private static void BeginVerifyAppLicense_PlatformImpl()
	{
		// A validation already saved in prefs skips the request.
		if (UnityPrefs.AndroidLicenseValidated)
		{
			hasConfirmedAndroidLicenseValid = true;
			return;
		}
		// Assigning replaces any earlier handler. Only RESULT_OK sets the flag, so
		// IsAppLicenseValid stays false until a successful result arrives.
		AN_LicenseManager.OnLicenseRequestResult = delegate(AN_LicenseRequestResult result)
		{
			if (result == AN_LicenseRequestResult.RESULT_OK)
			{
				hasConfirmedAndroidLicenseValid = true;
				UnityPrefs.AndroidLicenseValidated = true;
			}
			else
			{
				Debug.LogError("Android license not validated. Result: " + result);
			}
		};
		SA_Singleton<AN_LicenseManager>.Instance.StartLicenseRequest();
	}

	public static bool IsAppLicenseValid()
	{
		return mustValidateAppLicense ? IsAppLicenseValid_PlatformImpl() : true;
	}

	private static bool IsAppLicenseValid_PlatformImpl()
	{
		return hasConfirmedAndroidLicenseValid;
	}

	public static void UnlockAchievement(AchievementType achievementType)
	{
		SA_Singleton<UM_GameServiceManager>.Instance.UnlockAchievement(achievementType.ToString());
	}

	public static void UnlockAchievementIncremental(AchievementType achievementType, float percentage)
	{
		SA_Singleton<UM_GameServiceManager>.Instance.IncrementAchievement(achievementType.ToString(), percentage);
	}

	public static void ShowAchievementsUI()
	{
		SA_Singleton<UM_GameServiceManager>.Instance.ShowAchievementsUI();
	}

	public static void ResetAchievements()
	{
		SA_Singleton<UM_GameServiceManager>.Instance.ResetAchievements();
	}
}
