/*
 * Exposes device-local settings as typed static members over Unity's PlayerPrefs, each tied to a
 * private key constant. Booleans mostly live as key presence, 64-bit counters and DateTime ticks
 * as decimal strings, and other values as plain ints or strings. Every setter except
 * SetSavedControlMode calls PlayerPrefs.Save at once. DeleteAll wipes the store but can reinstate
 * a chosen set of install and identity values, and VersionUpgrader reads and writes the two
 * bundle-version keys.
 */
using System;
using UnityEngine;

public static class UnityPrefs
{
	// @NOTE: Try not to add new constants to this class. All new prefs should
	// be saved in the main game DB so that we don't need to maintain copies of
	// the key name in multiple places to ensure the DB is completely self-contained.

	const CarPrefabName InitialMenuCarModel = CarPrefabName.StreetPerformanceCar;

	const string NextMenuMusicTrackIndexKey = "NextMenuMusicTrack";
	const string CarCodeForMenuKey = "CarCodeForMenu";

	const string HasCompletedTutorialKey = "HasCompletedTutorial";
	const string OptimisationsManagerStateKey = "Optimisations";

	const string AndroidDeviceUniqueIdKey = "AndroidDeviceId";
	const string AndroidLicenseCheckKey = "AndroidLicenseValidated";

	const string FirstInstalledBundleVersionKey = "FirstInstalledBundleVersion";
	const string CurrentSchemaBundleVersionKey = "CurrentSchemaBundleVersion";
	const string HasAcceptedPushNotificationPermissionPromptForIOSKey = "HasAcceptedPushNotificationPermissionPromptForIOS";
	const string LatestPushNotificationTokenKey = "LatestPushNotificationToken";
	const string LatestPushNotificationTokenNeedsSyncingKey = "LatestPushNotificationTokenNeedsSyncing";

	const string RaceCountUntilNextVideoAdKey = "RaceCountUntilNextVideoAd";
	const string LastVideoAdAcceptedDateTicksKey = "LastVideoAdAcceptedDateTicks";
	const string AllowRequestFeedbackAfterFinishedRaceCountKey = "AllowRequestFeedbackAfterFinishedRaceCount";
	const string HasHadPreviousSessionKey = "HasHadPreviousSession";
	const string DeepLinkingReferrerKey = "DeepLinkingReferrer";
	const string ObfuscatedAdIDsKey = "ObAdIDs";
	const string LastShowedGMLeaderboardsDateTicksKey = "LastShowedGMLeaderboardsDateTicks";
	const string HasStartedAnyGMRaceKey = "HasStartedAnyGMRace";
	const string LastShowedCarSpecialOfferDateTicksKey = "LastShowedCarSpecialOfferDateTicks";
	const string NumRacesStartedSinceLastBoughtCarKey = "NumRacesStartedSinceLastBoughtCar";
	const string HasMadeSuccessfulIAPKey = "HasMadeSuccessfulIAP";
	const string LastUnlockedAnyTrackDateTicksKey = "LastUnlockedAnyTrackDateTicks";
	const string LastAutoShowedGetMoreTracksDateTicksKey = "LastAutoShowedGetMoreTracksDateTicks";

	const string SavedControlModeKey = "SavedControlMode";

	/// <summary>
	/// Returns the stored index and saves index + 1, so the first call on a fresh install returns 0
	/// and the next returns 1. No wrap-around is applied here.
	/// </summary>
	public static int GetAndIncrementNextMenuMusicTrackIndex()
	{
		var toReturn = PlayerPrefs.GetInt(NextMenuMusicTrackIndexKey, 0);
		PlayerPrefs.SetInt(NextMenuMusicTrackIndexKey, toReturn + 1);
		PlayerPrefs.Save();
		return toReturn;
	}

	public static int RaceCountUntilNextVideoAd
	{
		get { return PlayerPrefs.GetInt(RaceCountUntilNextVideoAdKey, 0); }
		set { PlayerPrefs.SetInt(RaceCountUntilNextVideoAdKey, value); PlayerPrefs.Save(); }
	}

	/// <summary>
	/// Reads 0 when the key is missing or not a valid long, which looks the same as a stored zero.
	/// </summary>
	public static long LastVideoAdAcceptedDateTicks
	{
		get { return GetPrefsLongOrDefault(LastVideoAdAcceptedDateTicksKey, 0); }
		set { SetPrefsLong(LastVideoAdAcceptedDateTicksKey, value); }
	}

	public static long LastShowedCarSpecialOfferDateTicks
	{
		get { return GetPrefsLongOrDefault(LastShowedCarSpecialOfferDateTicksKey, 0); }
		set { SetPrefsLong(LastShowedCarSpecialOfferDateTicksKey, value); }
	}

	/// <summary>
	/// Stored through the long-string helpers like the tick values, and the read is cast back to
	/// int.
	/// </summary>
	public static int NumRacesStartedSinceLastBoughtCar
	{
		get { return (int)GetPrefsLongOrDefault(NumRacesStartedSinceLastBoughtCarKey, 0); }
		set { SetPrefsLong(NumRacesStartedSinceLastBoughtCarKey, value); }
	}

	public static long LastShowedGlobalMultiplayerLeaderboardsDateTicks
	{
		get { return GetPrefsLongOrDefault(LastShowedGMLeaderboardsDateTicksKey, 0); }
		set { SetPrefsLong(LastShowedGMLeaderboardsDateTicksKey, value); }
	}

	public static long LastUnlockedAnyTrackDateTicks
	{
		get { return GetPrefsLongOrDefault(LastUnlockedAnyTrackDateTicksKey, 0); }
		set { SetPrefsLong(LastUnlockedAnyTrackDateTicksKey, value); }
	}

	public static long LastAutoShowedGetMoreTracksDateTicks
	{
		get { return GetPrefsLongOrDefault(LastAutoShowedGetMoreTracksDateTicksKey, 0); }
		set { SetPrefsLong(LastAutoShowedGetMoreTracksDateTicksKey, value); }
	}

	/// <summary>
	/// An unset key reads as 0, so this returns true for an unset pref only if 0 is a defined
	/// ControlModeChoice. A stored value matching no member returns false, with result set to the
	/// default.
	/// </summary>
	public static bool TryGetSavedControlMode(out ControlModeChoice result)
	{
		var rawResult = PlayerPrefs.GetInt(SavedControlModeKey, 0);
		if (Enum.IsDefined(typeof(ControlModeChoice), rawResult))
		{
			result = (ControlModeChoice)rawResult;
			return true;
		}
		else
		{
			result = default(ControlModeChoice);
			return false;
		}
	}

	/// <summary>
	/// Unlike the other setters, this doesn't call PlayerPrefs.Save, so the value reaches disk only
	/// on the next save from elsewhere.
	/// </summary>
	public static void SetSavedControlMode(ControlModeChoice choice)
	{
		PlayerPrefs.SetInt(SavedControlModeKey, (int)choice);
	}

	/// <summary>
	/// A missing or empty string falls back to a silver StreetPerformanceCar, which is returned but
	/// not written back.
	/// </summary>
	public static CarCode GetCurrentCarCodeForMenu()
	{
		var fromPrefs = GetPrefsStringOrNull(CarCodeForMenuKey);
		if (string.IsNullOrEmpty(fromPrefs))
		{
			var model = CarModels.Find(UnityPrefs.InitialMenuCarModel, true);
			return new CarCode(model, CarPaintStyle.ByName(CarPaintStyleName.Silver));
		}
		else
		{
			return CarCode.Deserialize(fromPrefs);
		}
	}

	public static void SetCurrentCarCodeForMenu(CarCode carCode)
	{
		PlayerPrefs.SetString(CarCodeForMenuKey, carCode.SerializeAsString());
		PlayerPrefs.Save();
	}

	public static bool HasHadPreviousSessionFlag
	{
		get { return GetPrefsFlag(HasHadPreviousSessionKey); }
		set { SetPrefsFlag(HasHadPreviousSessionKey, value); }
	}

	public static bool HasCompletedTutorialFlag
	{
		get { return GetPrefsFlag(HasCompletedTutorialKey); }
		set { SetPrefsFlag(HasCompletedTutorialKey, value); }
	}

	public static bool HasAcceptedPushNotificationPermissionPromptForIOS
	{
		get { return GetPrefsFlag(HasAcceptedPushNotificationPermissionPromptForIOSKey); }
		set { SetPrefsFlag(HasAcceptedPushNotificationPermissionPromptForIOSKey, value); }
	}

	public static bool HasStartedAnyGlobalMultiplayerRace
	{
		get { return GetPrefsFlag(HasStartedAnyGMRaceKey); }
		set { SetPrefsFlag(HasStartedAnyGMRaceKey, value); }
	}

	public static bool HasMadeSuccessfulIAP
	{
		get { return GetPrefsFlag(HasMadeSuccessfulIAPKey); }
		set { SetPrefsFlag(HasMadeSuccessfulIAPKey, value); }
	}

	public static string LatestPushNotificationToken
	{
		get { return GetPrefsStringOrNull(LatestPushNotificationTokenKey); }
		// Null or empty removes the key instead of storing "", so the getter gives null in both
		// cases.
		set
		{
			if (!string.IsNullOrEmpty(value))
				PlayerPrefs.SetString(LatestPushNotificationTokenKey, value);
			else if (PlayerPrefs.HasKey(LatestPushNotificationTokenKey))
				PlayerPrefs.DeleteKey(LatestPushNotificationTokenKey);
			PlayerPrefs.Save();
		}
	}

	public static bool LatestPushNotificationTokenNeedsSyncing
	{
		get { return GetPrefsFlag(LatestPushNotificationTokenNeedsSyncingKey); }
		set { SetPrefsFlag(LatestPushNotificationTokenNeedsSyncingKey, value); }
	}

	public static int AllowRequestFeedbackAfterFinishedRaceCount
	{
		get { return PlayerPrefs.GetInt(AllowRequestFeedbackAfterFinishedRaceCountKey, 0); }
		set { PlayerPrefs.SetInt(AllowRequestFeedbackAfterFinishedRaceCountKey, value); PlayerPrefs.Save(); }
	}

	public static SavedOptimisationState[] OptimisationsManagerState
	{
		// Parse failures are logged and read as null, the same as a missing key, so a corrupt
		// value never throws to callers.
		get
		{
			var fromPrefs = GetPrefsStringOrNull(OptimisationsManagerStateKey);
			if (!string.IsNullOrEmpty(fromPrefs))
			{
				try
				{
					return JsonUtils.Parse<SavedOptimisationState[]>(fromPrefs);
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
				}
			}
			return null;
		}
		set
		{
			PlayerPrefs.SetString(OptimisationsManagerStateKey, JsonUtils.Stringify(value));
			PlayerPrefs.Save();
		}
	}

	public static string FirstInstalledBundleVersion
	{
		get { return GetPrefsStringOrNull(FirstInstalledBundleVersionKey); }
		set { PlayerPrefs.SetString(FirstInstalledBundleVersionKey, value); PlayerPrefs.Save(); }
	}

	public static string CurrentSchemaBundleVersion
	{
		get { return GetPrefsStringOrNull(CurrentSchemaBundleVersionKey); }
		set { PlayerPrefs.SetString(CurrentSchemaBundleVersionKey, value); PlayerPrefs.Save(); }
	}

	public static string DeepLinkingReferrer
	{
		get { return GetPrefsStringOrNull(DeepLinkingReferrerKey); }
		set { PlayerPrefs.SetString(DeepLinkingReferrerKey, value); PlayerPrefs.Save(); }
	}

	public static string ObfuscatedAdIDs
	{
		get { return GetPrefsStringOrNull(ObfuscatedAdIDsKey); }
		set { PlayerPrefs.SetString(ObfuscatedAdIDsKey, value); PlayerPrefs.Save(); }
	}

	public static string AndroidDeviceUniqueId
	{
		get { return GetPrefsStringOrNull(AndroidDeviceUniqueIdKey); }
		set { PlayerPrefs.SetString(AndroidDeviceUniqueIdKey, value); PlayerPrefs.Save(); }
	}

	/// <summary>
	/// Stored as int 1 or 0 rather than by key presence, so setting false keeps the key, and only
	/// an exact 1 reads as true.
	/// </summary>
	public static bool AndroidLicenseValidated
	{
		get { return PlayerPrefs.GetInt(AndroidLicenseCheckKey, 0) == 1; }
		set { PlayerPrefs.SetInt(AndroidLicenseCheckKey, value ? 1 : 0); PlayerPrefs.Save(); }
	}

	/// <summary>
	/// Only presence counts: a key holding 0 or any string still reads as true.
	/// </summary>
	static bool GetPrefsFlag(string key)
	{
		return PlayerPrefs.HasKey(key);
	}

	static void SetPrefsFlag(string key, bool value)
	{
		// Writes or deletes only when the stored state would change, then saves either way.
		if (value && !PlayerPrefs.HasKey(key))
			PlayerPrefs.SetInt(key, 1);
		else if (!value && PlayerPrefs.HasKey(key))
			PlayerPrefs.DeleteKey(key);
		PlayerPrefs.Save();
	}

	static string GetPrefsStringOrNull(string key)
	{
		// The HasKey check lets a missing key return null, where GetString alone would return an
		// empty string.
		return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetString(key) : null;
	}

	/// <summary>
	/// A missing or unparseable value yields defaultValue.
	/// </summary>
	static long GetPrefsLongOrDefault(string key, long defaultValue)
	{
		long result;
		if (PlayerPrefs.HasKey(key))
		{
			var raw = PlayerPrefs.GetString(key);
			if (raw != null && long.TryParse(raw, out result))
				return result;
		}
		return defaultValue;
	}

	/// <summary>
	/// PlayerPrefs has no 64-bit integer type, so longs such as DateTime ticks are kept as decimal
	/// text. For example, 638000000000000000 is far above int's 2147483647 maximum.
	/// </summary>
	static void SetPrefsLong(string key, long value)
	{
		PlayerPrefs.SetString(key, value.ToString());
		PlayerPrefs.Save();
	}

	public static void DeleteAll(bool preservePersistentItems)
	{
		// The values to keep are read before PlayerPrefs.DeleteAll, because it removes every key,
		// including these.
		var androidDeviceId = AndroidDeviceUniqueId;
		var firstInstalledBundleVersion = FirstInstalledBundleVersion;
		var hasHadPreviousSession = HasHadPreviousSessionFlag;
		var pushNotificationToken = LatestPushNotificationToken;
		var pushNotificationTokenNeedsSyncing = LatestPushNotificationTokenNeedsSyncing;
		var deepLinkingReferrer = DeepLinkingReferrer;
		var obfuscatedAdIds = ObfuscatedAdIDs;

		PlayerPrefs.DeleteAll();
		PlayerPrefs.Save();

		if (preservePersistentItems)
		{
			// The device id and first-installed version are restored only when non-empty, so an
			// absent value stays absent.
			if (!string.IsNullOrEmpty(androidDeviceId))
				AndroidDeviceUniqueId = androidDeviceId;
			if (!string.IsNullOrEmpty(firstInstalledBundleVersion))
				FirstInstalledBundleVersion = firstInstalledBundleVersion;
			// CurrentSchemaBundleVersion is not among the kept values, so the next
			// VersionUpgrader.ApplyUpgrades_CallOnUIThread sees null and takes its first-run path.
			// Keeping FirstInstalledBundleVersion stops that call from overwriting it with the
			// current bundle version.
			HasHadPreviousSessionFlag = hasHadPreviousSession;
			// Restoring through the setter means an empty token deletes the key again rather than
			// writing "".
			LatestPushNotificationToken = pushNotificationToken;
			LatestPushNotificationTokenNeedsSyncing = pushNotificationTokenNeedsSyncing;
			DeepLinkingReferrer = deepLinkingReferrer;
			ObfuscatedAdIDs = obfuscatedAdIds;
		}
	}
}
