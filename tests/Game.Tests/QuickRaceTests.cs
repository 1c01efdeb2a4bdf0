/*
 * Drives the main menu as a player would and checks what the quick race panes produce. The first
 * test clicks through game mode, quick race and car selection, then reads the pending race's start
 * info and checks its league, laps, track, grid, drivers and prize. The second funds the player,
 * unlocks a locked track from the quick race picker, and checks the coins spent, the stored unlock
 * and flags, and that the track can then be chosen. Both read private pane fields by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class QuickRaceTests
{
	[Fact]
	public void AQuickRaceFromTheMenuPutsEightDriversOnAnOpenTrackWithThePlayersCar()
	{
		MenuTests.WithMenu((menu, server) =>
		{
			// GetOrCreatePlayerDriverGuid is called again after saving, and that guid must match
			// the grid's only PcDriver later on.
			string playerGuid = TestGame.RunOnBackgroundThread(() =>
			{
				GameDb.Instance.SavePcDriver(new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), "GB", "Test Driver"));
				return GameDb.Instance.GetOrCreatePlayerDriverGuid();
			});

			// The game mode pane's Quick race button, then one more lap, then Race.
			((Pane_GameMode)menu.Panes.Pane_GameMode).QuickRace();
			var quickRace = (Pane_QuickRace)menu.Panes.Pane_QuickRace;
			MenuTests.StepUntilShown(menu, quickRace);
			quickRace.OnIncreaseLapsClicked();
			quickRace.OnRaceClicked();
			// The race goes to the car selection, which starts it once a car is chosen.
			var carSelection = (Pane_PreRaceCarSelection)menu.Panes.Pane_PreRaceCarSelection;
			MenuTests.StepUntilShown(menu, carSelection);

			// The race has not started yet, so its start info is read from the car selection
			// pane's private field, which is only filled once the pane is shown.
			var race = (LevelLoader.RaceStartInfo)typeof(Pane_PreRaceCarSelection).GetField("nextRaceWithAdHocData", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(carSelection);
			Assert.Equal(LeagueType.QuickRace, race.RaceLeagueType);
			Assert.Equal(-3, race.RaceId);
			Assert.Equal(3, race.NumLapsInRace);
			// A new player has only the free tracks.
			Assert.Null(race.Track.UnlockableItemSkuOrNull);
			// The eight drivers must fill grid slots 0 to 7, in that order, with none missing.
			Assert.Equal(Enumerable.Range(0, 8), race.Drivers.Select(d => d.StartGridPos.Value));
			var player = Assert.Single(race.Drivers, d => d.Driver is PcDriver);
			Assert.Equal(playerGuid, player.Driver.DriverGuid);
			Assert.Equal(UnityPrefs.GetCurrentCarCodeForMenu().SerializeAsString(), player.CarCode.SerializeAsString());
			Assert.All(race.Drivers.Where(d => d.Driver is NpcDriver), d => Assert.False(string.IsNullOrEmpty(((NpcDriver)d.Driver).LastName)));
			// The prize follows the difficulty: Easy 1400 up to Extreme 3000.
			var difficulties = new[] { "Easy", "Medium", "Hard", "Pro", "Extreme" };
			// Each step up in difficulty adds 400: Hard is index 2, so 1400 + 400 × 2 = 2200, and
			// Extreme is index 4, giving 3000.
			Assert.Equal(1400 + 400 * Array.IndexOf(difficulties, race.QuickRaceDifficultyForAnalytics), race.QuickRaceMaxPrize);
		});
	}

	[Fact]
	public void ALockedTrackUnlockedFromTheQuickRacePickerCostsItsPriceAndCanThenBeChosen()
	{
		MenuTests.WithMenu((menu, server) =>
		{
			TestGame.RunOnBackgroundThread(() =>
			{
				GameDb.Instance.SavePcDriver(new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), "GB", "Test Driver"));
				// Winnings enough for the dearest track.
				GameDb.Instance.AdjustCoinsBalance(20000);
				// The 0 only gives the lambda a result; nothing reads it.
				return 0;
			});
			// The balance is read after the top-up, so the expected drop is exactly the track's
			// price.
			int balanceBefore = TestGame.RunOnBackgroundThread(() => GameDb.Instance.GetCoinsBalance());
			((Pane_GameMode)menu.Panes.Pane_GameMode).QuickRace();
			var quickRace = (Pane_QuickRace)menu.Panes.Pane_QuickRace;
			MenuTests.StepUntilShown(menu, quickRace);

			quickRace.OnChangeTrackClicked();
			var entries = quickRace.TrackPicker.GetComponentsInChildren<QuickRaceTrackPickerEntry>();
			Assert.Equal(Tracks.AllTracksInPickerOrder.Count, entries.Length);
			// The first entry in picker order that still has an unlock SKU is used; its unlock
			// info must be showing while it is locked.
			var locked = entries.First(e => e.TrackInfo.UnlockableItemSkuOrNull != null);
			Assert.True(locked.UnlockInfoContainer.activeSelf);

			// Clicking it offers the unlock; confirming spends the coins.
			locked.OnPickerButtonClicked();
			var unlockOverlay = locked.UnlockTrackOverlay;
			TestGame.StepUntil(() => unlockOverlay.gameObject.activeInHierarchy, 10f);
			unlockOverlay.OnUnlockClicked();
			// The unlock info hiding marks the purchase as done, so the database reads below see
			// it.
			TestGame.StepUntil(() => !locked.UnlockInfoContainer.activeSelf, 10f);

			string sku = locked.TrackInfo.UnlockableItemSkuOrNull;
			var after = TestGame.RunOnBackgroundThread(() => new {
				balance = GameDb.Instance.GetCoinsBalance(),
				unlocked = Tracks.GetKnownUnlockedTracksBySku(),
				recentForGlobalMultiplayer = GameDb.Instance.WasTrackRecentlyUnlockedForGlobalMultiplayer(sku, false),
			});
			Assert.Equal(balanceBefore - locked.TrackInfo.UnlockPriceCoins, after.balance);
			Assert.Contains(sku, after.unlocked.Keys);
			Assert.True(after.recentForGlobalMultiplayer);
			// Remembered so that the get-more-tracks offer holds off for a while.
			Assert.True(UnityPrefs.LastUnlockedAnyTrackDateTicks > 0);

			// Now unlocked, clicking it chooses it for the race.
			locked.OnPickerButtonClicked();
			// A second click on the same entry, now unlocked, sets the pane's chosen track instead
			// of offering the unlock.
			Assert.Equal(locked.TrackInfo.TrackCode, ChosenTrack(quickRace));
		});
	}

	static TrackCode ChosenTrack(Pane_QuickRace pane)
	{
		return (TrackCode)typeof(Pane_QuickRace).GetField("chosenTrack", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pane);
	}
}
