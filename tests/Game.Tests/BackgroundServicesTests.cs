using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using Xunit;

/// Background services: analytics, error reports, unlock sync, licence check, deep links, push token, threading.
public class BackgroundServicesTests
{
	[Fact]
	public void AnalyticsEventsReachTheEventLoggerInABatchWithTheDevicesSharedInfo()
	{
		var queue = AnalyticsSubmitter.SubmissionQueue;
		TestGame.WithServer((server, _) =>
		{
			KeepSubmitting(queue);
			AnalyticsService.RecordStartedTutorial(true);
			AnalyticsService.RecordInviteResponse("driver-1", false);

			StepUntilSent(() => server.EventBodies.Any(b => b.Contains("RespondedToInvite")), 30f);
			var batch = JsonNode.Parse(server.EventBodies.Single(b => b.Contains("RespondedToInvite")));
			Assert.Equal(DeviceUniqueId.Get_CallOnUIThread(), (string)batch["shared"]["deviceId"]);
			Assert.Equal(BuildInfo.Current.Version, (string)batch["shared"]["client"]);
			var events = batch["events"].AsArray();
			Assert.Equal(new[] { "StartedTutorial", "RespondedToInvite" }, events.Select(e => (string)e["type"]));
			// Values keep their JSON types for the event store.
			Assert.True((bool)events[0]["values"]["firstAttempt"]);
			Assert.False((bool)events[1]["values"]["didAccept"]);
			// Once answered, the sent events leave the queue.
			StepUntilSent(() => { lock (queue.QueuedItems_AccessOnlyWithLock) return queue.QueuedItems_AccessOnlyWithLock.Count == 0; }, 10f);
		});
	}

	[Fact]
	public void RepeatedErrorsAreReportedToTheLogOnceWithTheirCount()
	{
		var queue = GlobalErrorHandler.SubmissionQueue;
		TestGame.WithServer((server, _) =>
		{
			KeepSubmitting(queue);
			GlobalErrorHandler.Init();
			string message = "Test error " + Guid.NewGuid().ToString("N");
			for (int i = 0; i < 3; i++)
			{
				// Logged from one place, on a background thread as much of the game's logging is.
				var logged = new Thread(() => Debug.LogError(message));
				logged.Start();
				logged.Join();
			}
			Debug.Log("Not an error: " + message);

			StepUntilSent(() => server.LogBodies.Any(b => b.Contains(message)), 60f);
			var report = JsonNode.Parse(server.LogBodies.Single(b => b.Contains(message)));
			Assert.Equal(message, (string)report["message"]);
			Assert.Equal(3, (int)report["count"]);
			Assert.Equal(DeviceUniqueId.Get_CallOnUIThread(), (string)report["deviceId"]);
		});
	}

	[Fact]
	public void UnlockedItemsSyncToTheServerAndToAnotherDeviceOfTheSameGameServiceUser()
	{
		string sku = Tracks.TracksUnlockableInCareerOrGlobalMode[2].UnlockableItemSkuOrNull;
		TestGame.WithServer((server, internalStorage) =>
		{
			string gameDb = System.IO.Path.Combine(internalStorage, "game.db");
			// The first device unlocks a track, and the unlock pane starts the sync.
			TestGame.RunOnBackgroundThread(() => { GameDb.Instance.MarkItemAsUnlocked(sku, UnlockReasonForAnalytics.SpentCoins); return 0; });
			UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();
			TestGame.StepUntil(() => TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetUnlocksNeedingSync().Count) == 0, 20f);
			System.IO.File.Delete(gameDb);

			// Another device, signed in as the same user, gets it on its first sync.
			UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();
			TestGame.StepUntil(() => TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Track)).Any(), 20f);
			var unlocked = Assert.Single(TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Track)));
			Assert.Equal(sku, unlocked.ItemSku);
			Assert.Equal(GameServiceUtil.TryGetLoggedInUserId(), unlocked.SyncedAsGameServiceUserId);
			Assert.Equal(1, unlocked.SyncedAsSequenceNumber);
		});
	}

	/// The shipped build never sets mustValidateAppLicense (every build counts as licensed); with it set, as a build
	/// that checks its licence would have it, the licence server's refusal must leave the app unlicensed.
	[Fact]
	public void WhenTheLicenceIsCheckedARefusalLeavesTheAppUnlicensedAndAnEarlierApprovalIsRemembered()
	{
		TestGame.StartWithoutDatabase();
		var mustValidate = typeof(GameServiceUtil).GetField("mustValidateAppLicense", BindingFlags.NonPublic | BindingFlags.Static);
		var confirmed = typeof(GameServiceUtil).GetField("hasConfirmedAndroidLicenseValid", BindingFlags.NonPublic | BindingFlags.Static);
		mustValidate.SetValue(null, true);
		try
		{
			// As the preloader does at launch; the licence stand-in answers "not licensed".
			GameServiceUtil.BeginVerifyAppLicense();
			Assert.False(GameServiceUtil.IsAppLicenseValid());
			Assert.False(UnityPrefs.AndroidLicenseValidated);

			UnityPrefs.AndroidLicenseValidated = true;
			GameServiceUtil.BeginVerifyAppLicense();
			Assert.True(GameServiceUtil.IsAppLicenseValid());
		}
		finally
		{
			mustValidate.SetValue(null, false);
			confirmed.SetValue(null, false);
		}
	}

	[Fact]
	public void TheFirstDeepLinkReferrerIsKeptAndItsInviteCodeIsHandedOutOnce()
	{
		TestGame.StartWithoutDatabase();

		// The preloader starts acquisition tracking and the Branch session; the app was opened from an invite link.
		AcquisitionTracking.Init_CallFromStart();
		Branch.SetLinkParametersForTests(new Dictionary<string, object> { { "invite", "Code1234" } });
		DeepLinkingService.Connect_CallFromStart();
		Assert.Equal("invite:Code1234", UnityPrefs.DeepLinkingReferrer);
		Assert.Equal("Code1234", DeepLinkingService.GetAndClearLatestReceivedInviteShortCode());
		Assert.Null(DeepLinkingService.GetAndClearLatestReceivedInviteShortCode());

		Branch.SetLinkParametersForTests(new Dictionary<string, object> { { "referrer", "campaign-2" } });
		DeepLinkingService.Connect_CallFromStart();
		Assert.Equal("invite:Code1234", UnityPrefs.DeepLinkingReferrer);
		Assert.Null(DeepLinkingService.GetAndClearLatestReceivedInviteShortCode());

		// The advertising ids are kept obfuscated for the analytics batches.
		var obfuscated = Convert.FromBase64String(UnityPrefs.ObfuscatedAdIDs);
		var plain = obfuscated.Select((b, i) => (byte)(b ^ (i % 8 + 1))).ToArray();
		Assert.Equal("fake", (string)JsonNode.Parse(Encoding.UTF8.GetString(plain))["type"]);
	}

	[Fact]
	public void ThePushTokenIsSentOnceTheServerCanBeReached()
	{
		TestGame.StartWithoutDatabase();
		using (var server = GameServerHost.Start())
		{
			string driverGuid = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetOrCreatePlayerDriverGuid());
			PushNotificationToken.RefreshToken_CallOnAppLaunch();
			string token = UnityPrefs.LatestPushNotificationToken;
			Assert.False(string.IsNullOrEmpty(token));
			Assert.True(UnityPrefs.LatestPushNotificationTokenNeedsSyncing);

			string warning = null;
			Application.LogCallback onLog = (condition, stackTrace, type) => { if (type == LogType.Warning && condition.StartsWith("Push notification token not synced")) warning = condition; };
			Application.logMessageReceivedThreaded += onLog;
			try
			{
				string unreachable;
				using (var gone = GameServerHost.Start())
				{
					unreachable = gone.BaseUrl;
				}
				Environment.SetEnvironmentVariable("GAME_SERVER_URL", unreachable);
				PushNotificationToken.SyncTokenIfApplicable_CallOnUIThread();
				TestGame.StepUntil(() => warning != null, 20f);
				Assert.True(UnityPrefs.LatestPushNotificationTokenNeedsSyncing);

				// The next pane that syncs sends it.
				Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.BaseUrl);
				PushNotificationToken.SyncTokenIfApplicable_CallOnUIThread();
				TestGame.StepUntil(() => !UnityPrefs.LatestPushNotificationTokenNeedsSyncing, 20f);
				Assert.Equal(token, server.PushTokensByDriver[driverGuid]);
			}
			finally
			{
				Application.logMessageReceivedThreaded -= onLog;
				Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
			}
		}
	}

	[Fact]
	public void AFailedBackgroundTaskReachesItsHandlerOnTheUIThreadInsteadOfTheContinuation()
	{
		TestGame.StartWithoutDatabase();
		int uiThread = Thread.CurrentThread.ManagedThreadId;
		bool continued = false;
		Exception handled = null;
		int handlerThread = 0;

		var task = BackgroundWorker.Instance.ExecuteBackgroundTask(
			() => { throw new InvalidOperationException("no luck"); },
			() => continued = true,
			ex => { handled = ex; handlerThread = Thread.CurrentThread.ManagedThreadId; });
		TestGame.StepUntil(() => task.IsDone, 10f);

		Assert.False(continued);
		Assert.Equal("no luck", handled.Message);
		Assert.Equal(uiThread, handlerThread);
		// The game's DB refuses the UI thread.
		Assert.Throws<InvalidOperationException>(() => GameDb.Instance.GetCoinsBalance());
	}


	/// QueuedSubmitter schedules its scans on BackgroundWorker, which EngineHost.Reset destroys between tests (in the
	/// game it lives as long as the app); so the next scan is scheduled again on the new one, and what earlier tests
	/// left in the queue is dropped. Call with the submitter read before the reset.
	static void KeepSubmitting<T>(QueuedSubmitter<T> submitter)
	{
		lock (submitter.QueuedItems_AccessOnlyWithLock)
		{
			submitter.QueuedItems_AccessOnlyWithLock.Clear();
		}
		var scheduleNextScan = typeof(QueuedSubmitter<T>).GetMethod("ScheduleNextScan", BindingFlags.NonPublic | BindingFlags.Instance);
		BackgroundWorker.Instance.DispatchToForegroundThreadRegardlessOfCurrentThread(() => scheduleNextScan.Invoke(submitter, null));
	}

	/// Steps the engine a tenth of a second a frame (so the submitters' waits of up to 20 s pass quickly) until sent.
	static void StepUntilSent(Func<bool> sent, float seconds)
	{
		var deadline = DateTime.UtcNow.AddSeconds(seconds);
		while (!sent())
		{
			Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the submission");
			EngineHost.Step(0.1f);
			Thread.Sleep(10);
		}
	}
}
