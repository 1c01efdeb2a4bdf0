using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ShopTests
{
	[Fact]
	public void ACarIsBoughtWithCoinsOnlyOnceThePlayerCanAffordItAndIsNeverChargedTwice()
	{
		TestGame.WithServer((server, _) =>
		{
			var car = CarModels.ModelsExpectedForPlayerProgress.First(m => m.UnlockableItemSkuOrNull != null);
			var achievements = SA_Singleton<UM_GameServiceManager>.Instance;
			achievements.ResetAchievements();
			// As the car selection pane's BuyCarNow does it: spend and unlock in one go.
			Func<bool> buy = () => TestGame.RunOnBackgroundThread(() => GameDb.Instance.TryMarkItemAsUnlockedViaSpendingCoinsIfCanAfford(car.UnlockableItemSkuOrNull, car.UnlockPriceCoins.Value, UnlockReasonForAnalytics.SpentCoins));
			Func<int> balance = () => TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCoinsBalance());
			Func<bool> isUnlocked = () => TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Car)).Any(i => i.ItemSku == car.UnlockableItemSkuOrNull);

			// A new player's 3500 coins are short of the first car's 6600: nothing changes.
			Assert.Equal(6600, car.UnlockPriceCoins.Value);
			Assert.False(buy());
			Assert.Equal(3500, balance());
			Assert.False(isUnlocked());

			TestGame.RunOnBackgroundThread(() => { GameDb.Instance.AdjustCoinsBalance(4000); return 0; });
			Assert.True(buy());
			Assert.Equal(900, balance());
			Assert.True(isUnlocked());
			// A second purchase of the same car succeeds without charging.
			Assert.True(buy());
			Assert.Equal(900, balance());

			TestGame.StepUntil(() => { lock (achievements.RecordedAchievements) return achievements.RecordedAchievements.Count >= 2; }, 10f);
			int numCars = CarModels.ModelsExpectedForPlayerProgress.Count(m => m.UnlockableItemSkuOrNull != null);
			lock (achievements.RecordedAchievements)
			{
				Assert.Equal(new[] {
					new KeyValuePair<string, float>("CarUnlockedOne", 100f),
					new KeyValuePair<string, float>("CarUnlockedAll", 100f / numCars),
				}, achievements.RecordedAchievements);
			}
		});
	}

	[Fact]
	public void TheCarSpecialOfferComesAfterEnoughRacesWhenTheNextCarIsOutOfReachAndAtMostOnceADay()
	{
		TestGame.StartWithoutDatabase();
		var car = CarModels.ModelsExpectedForPlayerProgress.First(m => m.UnlockableItemSkuOrNull != null);
		int price = car.UnlockPriceCoins.Value;
		int level = -1;
		Func<int, GlobalMultiplayerLeagueSummary, bool> shouldShow = (balance, league) => CarSpecialOfferOverlay.ShouldShowCarSpecialOffer(car, balance, league, out level);

		UnityPrefs.NumRacesStartedSinceLastBoughtCar = 9;
		Assert.False(shouldShow(0, null));
		// A global multiplayer league may ask for fewer races than the usual ten.
		Assert.True(shouldShow(0, new GlobalMultiplayerLeagueSummary("league", 1, 3, false, 0, 1, 9, 0, 0)));
		UnityPrefs.NumRacesStartedSinceLastBoughtCar = 10;
		Assert.True(shouldShow(price - 1, null));
		Assert.Equal(10, level);
		Assert.False(shouldShow(price, null));
		// Shown under a day ago.
		UnityPrefs.LastShowedCarSpecialOfferDateTicks = DateTime.UtcNow.AddHours(-23).Ticks;
		Assert.False(shouldShow(0, null));
		UnityPrefs.LastShowedCarSpecialOfferDateTicks = DateTime.UtcNow.AddHours(-25).Ticks;
		Assert.True(shouldShow(0, null));
	}

	[Fact]
	public void APaidCoinsPurchaseTheServerFindsInvalidFailsAndGrantsNothing()
	{
		TestGame.WithServer((server, _) =>
		{
			var result = WithPaidPurchases(() => BuyCoins("coinsmedium"));
			Assert.Equal(IAPService.PurchaseValidationResultEventStatus.FailedWithError, result.Status);
			Assert.NotNull(result.TransactionId);
			Assert.Contains(result.TransactionId, Assert.Single(server.ReceiptsReceived));
			AssertReceiptSettledWithNothingGranted();
			Assert.False(UnityPrefs.HasMadeSuccessfulIAP);
		});
	}

	[Fact]
	public void GetMoreTracksOffersTheServersPacksOfLockedTracksAndAPaidPackItFindsInvalidUnlocksNoneNorIsRestored()
	{
		MenuTests.WithMenu((menu, server) =>
		{
			var gameMode = (Pane_GameMode)menu.Panes.Pane_GameMode;
			gameMode.OpenMoreStuffMenu();
			gameMode.GameModeMoreStuffOverlay.GetMoreTracks();
			var overlay = gameMode.GameModeMoreStuffOverlay.GetMoreTracksOverlay;
			TestGame.StepUntil(() => overlay.RestorePurchasesUIContainer.activeInHierarchy, 20f);
			var packs = overlay.GetComponentsInChildren<TrackPackItem>();
			Assert.Equal(new[] { "$1.99", "$1.99", "$2.99" }, packs.Select(p => p.PriceLabel.text));
			var pack = packs.Last().Data;
			var locked = TestGame.RunOnBackgroundThread(() => Tracks.GetRemainingUnlockableTracks()).Select(t => t.UnlockableItemSkuOrNull).ToList();
			Assert.Equal(3, pack.trackSkus.Length);
			Assert.All(pack.trackSkus, sku => Assert.Contains(sku, locked));

			// The pack's tracks go to the server with the receipt, but none is unlocked here.
			WithPaidPurchases(() => AwaitPurchaseResult(() => overlay.OnPurchaseRequested(packs.Last())));
			var receipt = Assert.Single(server.ReceiptsReceived);
			Assert.All(pack.trackSkus, sku => Assert.Contains(sku, receipt));
			Assert.Empty(TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Track)));

			// Restoring finds the store's purchase already settled here; closing tells the server the outcome.
			overlay.OnRestorePurchasesClicked();
			TestGame.StepUntil(() => overlay.RestorePurchasesButton.interactable, 20f);
			Assert.Single(server.ReceiptsReceived);
			overlay.OnCloseButtonClicked();
			TestGame.StepUntil(() => server.Requests.Contains("POST /iap/trackpackoutcome"), 20f);
		});
	}

	[Fact]
	public void APurchaseLeftPendingOfflineIsRetriedByTheMenusBannerOnceTheServerAnswers()
	{
		TestGame.StartWithoutDatabase();
		// No server listens on this address: validation can't be reached, so the receipt stays pending.
		using (var gone = GameServerHost.Start())
		{
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", gone.BaseUrl);
		}
		try
		{
			var result = WithPaidPurchases(() => BuyCoins("coinssmall"));
			Assert.Equal(IAPService.PurchaseValidationResultEventStatus.ValidationStillPending, result.Status);
			Assert.Single(TestGame.RunOnBackgroundThread(() => GameDb.Instance.LoadIAPReceiptsBatchPendingValidation()));

			// The next launch, with the server up: the menu's banner shows, then retries in 5 s.
			UnityPrefs.HasCompletedTutorialFlag = true;
			PlayerPrefs.Save();
			GameHost.Start(EngineHost.DataFolder);
			MainMenuManager menu = null;
			TestGame.StepUntil(() => (menu = UnityEngine.Object.FindObjectOfType<MainMenuManager>()) != null && menu.enabled, 60f);
			var banner = menu.IAPValidationPendingUI;
			TestGame.StepUntil(() => banner.VisibleUI.activeSelf, 10f);
			TestGame.StepUntil(() => !banner.RetryButton.gameObject.activeSelf, 30f);

			// The server finds the receipt unpaid: it is settled, and no coins are granted.
			Assert.Equal("You now have 3500 coins", banner.Description.text);
			AssertReceiptSettledWithNothingGranted();
		}
		finally
		{
			TestGame.Reset();
		}
	}

	[Fact]
	public void WatchingAVideoAdPaysTheOfferedCoinsAndHoldsBackTheNextPreRaceOffer()
	{
		TestGame.WithServer((server, _) =>
		{
			// The preloader fetches an ad at launch.
			AdService.TryFetchNextAd(true);
			string playerGuid = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetOrCreatePlayerDriverGuid());
			var offer = TryGetPreRaceOffer();
			Assert.Equal(AdOffers.AvailabilityType.Available, offer.availability);
			int reward = offer.offer.RewardCoins.Value;
			// Between 1000 and 2500 by the share of cars unlocked, in 50s.
			Assert.InRange(reward, 1000, 2500);
			Assert.Equal(0, reward % 50);

			VideoAdResult watched = null;
			AdOffers.WatchVideoAdNow_CallOnForegroundThread("prerace", playerGuid, offer.offer, r => watched = r);
			TestGame.StepUntil(() => watched != null, 10f);
			Assert.True(watched.Success);
			Assert.Equal(3500 + reward, watched.NewCoinBalance);
			Assert.Equal(3500 + reward, TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCoinsBalance()));
			Assert.InRange(UnityPrefs.RaceCountUntilNextVideoAd, 1, 5);

			// Just accepted, so the pre-race pane gets no offer until the race countdown runs out...
			Assert.Equal(AdOffers.AvailabilityType.NotAvailableBecauseAcceptedTooRecently, TryGetPreRaceOffer().availability);
			UnityPrefs.RaceCountUntilNextVideoAd = 0;
			Assert.Equal(AdOffers.AvailabilityType.Available, TryGetPreRaceOffer().availability);
			// ...while an unlock-track offer pays no coins.
			UnityPrefs.RaceCountUntilNextVideoAd = 3;
			var unlockTrackOffer = TestGame.RunOnBackgroundThread(() => { AdOffers.AvailabilityType a; return AdOffers.TryGetUnlockTrackVideoAdOffer_CallOnBackgroundThread(out a); });
			Assert.Equal(0, unlockTrackOffer.RewardCoins.Value);
		});
	}

	[Fact]
	public void APlayerCloseToTheNextCarIsOfferedJustEnoughToBuyIt()
	{
		TestGame.WithServer((server, _) =>
		{
			AdService.TryFetchNextAd(true);
			var cars = CarModels.ModelsExpectedForPlayerProgress.Where(m => m.UnlockableItemSkuOrNull != null).ToList();
			TestGame.RunOnBackgroundThread(() =>
			{
				GameDb.Instance.MarkItemsAsUnlocked(new[] { cars[0].UnlockableItemSkuOrNull, cars[1].UnlockableItemSkuOrNull }, UnlockReasonForAnalytics.SpentCoins);
				// 1130 short of the third car: that plus 250, rounded up to 200s.
				GameDb.Instance.AdjustCoinsBalance(cars[2].UnlockPriceCoins.Value - 1130 - 3500);
				return 0;
			});
			Assert.Equal(1400, TryGetPreRaceOffer().offer.RewardCoins.Value);
			// A small shortfall still gets the least reward.
			TestGame.RunOnBackgroundThread(() => { GameDb.Instance.AdjustCoinsBalance(1130 - 100); return 0; });
			Assert.Equal(1000, TryGetPreRaceOffer().offer.RewardCoins.Value);
		});
	}

	[Fact]
	public void AnAwardedTrackIsUnlockedAtOnceTheFirstTimeThenOnlyAfterAnAdUnlessThePlayerHasPaid()
	{
		MenuTests.WithMenu((menu, server) =>
		{
			AdService.TryFetchNextAd(true);
			string internalStorage = StoragePaths.GetInternalStoragePath_CallOnUIThread();
			var overlay = ((Pane_SinglePlayerSeasonStarting)menu.Panes.Pane_SinglePlayerSeasonStarting).ReadyToUnlockTrackOverlay;
			var tracks = Tracks.TracksUnlockableInCareerOrGlobalMode;
			TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetOrCreatePlayerDriverGuid());

			// A first promotion awards the first career track: it is unlocked with no overlay.
			AwardTrack(internalStorage, tracks[0]);
			Assert.Equal(tracks[0].UnlockableItemSkuOrNull, UnlockOutstandingTracks(overlay));
			Assert.False(overlay.ShouldShow);
			Assert.Contains(tracks[0].UnlockableItemSkuOrNull, UnlockedTrackSkus());

			// The next one waits for the overlay's video ad.
			AwardTrack(internalStorage, tracks[1]);
			Assert.Null(UnlockOutstandingTracks(overlay));
			Assert.True(overlay.ShouldShow);
			Assert.DoesNotContain(tracks[1].UnlockableItemSkuOrNull, UnlockedTrackSkus());

			// A player who has bought something is spared the ad.
			UnityPrefs.HasMadeSuccessfulIAP = true;
			Assert.Equal(tracks[1].UnlockableItemSkuOrNull, UnlockOutstandingTracks(overlay));
			Assert.False(overlay.ShouldShow);
			Assert.Contains(tracks[1].UnlockableItemSkuOrNull, UnlockedTrackSkus());
		});
	}


	/// The receipt is no longer pending, no product counts as bought and the balance is the starting one.
	static void AssertReceiptSettledWithNothingGranted()
	{
		var after = TestGame.RunOnBackgroundThread(() => new {
			balance = GameDb.Instance.GetCoinsBalance(),
			pending = GameDb.Instance.LoadIAPReceiptsBatchPendingValidation(),
			purchased = GameDb.Instance.GetDistinctProductIDsPurchased(true),
		});
		Assert.Equal(3500, after.balance);
		Assert.Empty(after.pending);
		Assert.Empty(after.purchased);
	}

	static T WithPaidPurchases<T>(Func<T> purchase)
	{
		SA_Singleton<UM_InAppPurchaseManager>.Instance.SimulatePaidPurchasesForTests = true;
		try
		{
			return purchase();
		}
		finally
		{
			SA_Singleton<UM_InAppPurchaseManager>.Instance.SimulatePaidPurchasesForTests = false;
		}
	}

	/// As the buy coins overlay does: connect to the store, list its coin packs, buy one.
	static IAPService.PurchaseValidationResultEventData BuyCoins(string productId)
	{
		IAPServiceConnector.Connect(null);
		var product = IAPService.GetAvailableCoinsProducts_CallOnUIThread().Single(p => p.ProductId == productId);
		return AwaitPurchaseResult(() => IAPServiceTransactionStarter.PurchaseCoins_CallOnUIThread(product));
	}

	static IAPService.PurchaseValidationResultEventData AwaitPurchaseResult(Action startPurchase)
	{
		IAPService.PurchaseValidationResultEventData result = null;
		IAPService.PurchaseValidationCompletedDelegate onCompleted = r => result = r;
		IAPService.OnNewPurchaseTransactionValidationCompleted += onCompleted;
		try
		{
			startPurchase();
			TestGame.StepUntil(() => result != null, 40f);
			return result;
		}
		finally
		{
			IAPService.OnNewPurchaseTransactionValidationCompleted -= onCompleted;
		}
	}

	/// What the car selection pane asks for before it shows.
	static (VideoAdOffer offer, AdOffers.AvailabilityType availability) TryGetPreRaceOffer()
	{
		return TestGame.RunOnBackgroundThread(() =>
		{
			AdOffers.AvailabilityType availability;
			var offer = AdOffers.TryGetVideoAdOffer_CallOnBackgroundThread(true, true, out availability);
			return (offer, availability);
		});
	}

	/// The row a career or global multiplayer promotion leaves for a track awarded to the player.
	static void AwardTrack(string internalStorage, TrackInfo track)
	{
		var db = new SQLiteDB();
		try
		{
			db.Open(Path.Combine(internalStorage, "game.db"));
			using (var q = new SQLiteQuery(db, "insert into ready_to_unlock_item (item_sku, unlock_reason_for_analytics) values (?, ?)"))
			{
				q.Bind(track.UnlockableItemSkuOrNull);
				q.Bind(UnlockReasonForAnalytics.AwardForProgress.ToString());
				q.Step();
			}
		}
		finally
		{
			db.Close();
		}
	}

	/// As the season-starting panes call it; returns the SKU handed to the continuation, which
	/// only runs when no overlay is to be shown.
	static string UnlockOutstandingTracks(ReadyToUnlockTrackOverlay overlay)
	{
		string unlockedSku = null;
		var task = overlay.UnlockOutstandingTracksIfApplicable(sku =>
		{
			unlockedSku = sku;
			return BackgroundWorker.Instance.ExecuteBackgroundTask(() => { });
		});
		TestGame.StepUntil(() => task.IsDone, 20f);
		return unlockedSku;
	}

	static IEnumerable<string> UnlockedTrackSkus()
	{
		return TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Track)).Select(i => i.ItemSku);
	}
}
