using System;
using UnityEngine;


public static class AcquisitionTracking
{
	// Attempting basic obfuscation of advertising information before storing it within versioned gameData.
	// This is not meant to provide robust encryption, more to deter a user 
	// from editing the file itself (with a basic advertising id ... not a big deal if they do that, just modify their shared data with us).
	static readonly byte[] obfuscationBytes = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
	
	class AdIdData
	{
		public string type;
		public string id;
		public string vendorId;
		public bool? tracking;

		public string ToJSON()
		{
			return "{" + "\"type\":" + SimpleJsonFormattedString(type) + ",\"id\":" + SimpleJsonFormattedString(id) + ",\"vendorId\":" + SimpleJsonFormattedString(vendorId) + ",\"tracking\":" + SimpleJsonFormattedBool(tracking) + "" + "}";
		}

		private static string SimpleJsonFormattedString(string str)
		{
			if (str == null) return "null";
			return "\"" + str.Replace("\"", "\\\"") + "\"";
		}

		private static string SimpleJsonFormattedBool(bool? val)
		{
			if (val == null) return "null";
			return val.Value ? "true" : "false";
		}
	}

	public static void Init_CallFromStart()
	{
		try
		{
			StoreAndSendAdvertisingIDsIfChanged();
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	public static void OnReceivedDeepLinkingReferrer_CallOnUIThread(string referrer)
	{
		if (FirstSessionTracker.IsFirstSession_CallOnUIThread())
		{
			// Only first session acquisition tracking matters .. ignore referrals for returning players
			if (string.IsNullOrEmpty(UnityPrefs.DeepLinkingReferrer)) // Only the first received referrer counts, in case user opens many possible dynamic links and we end up flicking between them
			{
				UnityPrefs.DeepLinkingReferrer = referrer;
				AnalyticsService.RecordUpdatedAquisitionData();
			}
		}
	}

	private static string ObfuscateString(string str)
	{
		var strBytes = System.Text.Encoding.UTF8.GetBytes(str);
		for(int i = 0; i < strBytes.Length; i ++)
		{
			strBytes[i] = (byte)(strBytes[i] ^ obfuscationBytes[i % obfuscationBytes.Length]); // XOR !
		}
		return Convert.ToBase64String(strBytes);
	}

	private static void StoreAndSendAdvertisingIDsIfChanged()
	{
		var currentAdIds = GetCurrentAdvertisingIDs_CallOnUIThread();
		var currentAdIdsObfuscated = ObfuscateString(currentAdIds);
		if (currentAdIdsObfuscated != UnityPrefs.ObfuscatedAdIDs)
		{
			UnityPrefs.ObfuscatedAdIDs = currentAdIdsObfuscated;
			AnalyticsService.RecordUpdatedAquisitionData();
		}
	}

	private static string GetCurrentAdvertisingIDs_CallOnUIThread()
	{
		if (Application.isEditor)
		{
			// When running in the editor, use a 'fake' tracking ID because it can cause JNI exceptions
			return new AdIdData
			{
				type = "fake",
				id = "editor",
				tracking = true
			}.ToJSON();
		}

		{
			#if UNITY_ANDROID
			
			AndroidJavaClass up = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
			AndroidJavaObject context = up.GetStatic<AndroidJavaObject>("currentActivity");

			AndroidJavaClass client = new AndroidJavaClass("com.google.android.gms.ads.identifier.AdvertisingIdClient");
			AndroidJavaObject info = client.CallStatic<AndroidJavaObject>("getAdvertisingIdInfo", context);
			string id = info.Call<string>("getId");
			bool isLimitAdTrackingEnabled = info.Call<bool>("isLimitAdTrackingEnabled");
			bool tracking = !isLimitAdTrackingEnabled;
			return new AdIdData
			{
				type = "adid",
				id = id,
				tracking = tracking
			}.ToJSON();
			
			#else
			
			// Unrecognized platform
			return null;

			#endif
		}
	}
}
