/*
 * Drives the main menu as a player would. WithMenu starts the game against a per-test server from
 * TestGame.WithServer, waits for the first pane and hands over the MainMenuManager. Each test then
 * calls pane and overlay handlers directly and steps frames until the expected pane or state
 * appears. Database setup and checks go through Run on the background thread, and the current pane
 * is read from the menu's private field by reflection. Errors and exceptions logged from any
 * thread are collected in a shared list and fail the test at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// The main menu's panes and overlays driven as a player does, through the handlers the scene wires to their
/// buttons, in the menu scene the host builds.
public class MenuTests
{
	[Fact]
	public void TheMenuBackdropRacesACarOfEachSelectableModelAndKeepsOnlyTheMenuCarInView()
	{
		WithMenu((menu, server) =>
		{
			var preparer = UnityEngine.Object.FindObjectOfType<MainMenuScenePreparer>();
			// SelectableCarInstances is private, so reflection reads the preparer's list of
			// wrappers and takes each wrapped car.
			var cars = ((System.Collections.Generic.List<CarWithMeshesShifter>)typeof(MainMenuScenePreparer).GetField("SelectableCarInstances", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(preparer)).Select(c => c.Car).ToArray();
			var playerCar = UnityEngine.Object.FindObjectOfType<SceneSetup>().PlayerCar;

			// There is one backdrop car per selectable model, in the same order as
			// CarModels.SelectableModels.
			Assert.Equal(CarModels.SelectableModels, cars.Select(c => c.CarCode.Model));
			Assert.Same(UnityPrefs.GetCurrentCarCodeForMenu().Model, playerCar.CarCode.Model);
			// Every backdrop car, the menu car included, drives in the JustGoAroundTrack mode.
			Assert.All(cars, c => Assert.Equal(NpcController.NpcDrivingMode.JustGoAroundTrack, c.GetComponent<NpcController>().DrivingMode));
			// Only the menu car's object is active; all the others are inactive.
			Assert.Equal(new[] { playerCar }, cars.Where(c => c.gameObject.activeSelf));
		});
	}

	[Fact]
	public void TheGameModeHubAsksADriverWithoutMultiplayerToRegisterButGoesStraightToTheCareer()
	{
		WithMenu((menu, server) =>
		{
			// Saves a driver without the server registration and multiplayer flag that
			// RegisterPlayer adds.
			SaveDriver("Ann", "GB");
			var gameMode = (Pane_GameMode)menu.Panes.Pane_GameMode;

			// Friends leagues need a multiplayer driver, so the name entry pane opens, prefilled
			// with the saved name.
			gameMode.FriendsMultiplayer();
			var nameEntry = (Pane_NameEntry)menu.Panes.Pane_NameEntry;
			StepUntilShown(menu, nameEntry);
			Assert.Equal("Ann", nameEntry.NameField.text);

			nameEntry.BackButtonClick();
			StepUntilShown(menu, gameMode);
			// The career needs no registration and goes straight to the single player leagues
			// list.
			gameMode.SinglePlayer();
			StepUntilShown(menu, menu.Panes.Pane_SinglePlayerLeaguesList);
		});
	}

	[Fact]
	public void RegisteringForFriendsLeaguesAsksForAFlagThenSavesTheNameTheServerAccepted()
	{
		WithMenu((menu, server) =>
		{
			((Pane_GameMode)menu.Panes.Pane_GameMode).FriendsMultiplayer();
			var nameEntry = (Pane_NameEntry)menu.Panes.Pane_NameEntry;
			StepUntilShown(menu, nameEntry);

			// Whitespace at the ends is trimmed and the inner run of spaces and tab is collapsed,
			// so "  Ann \t Lee " is saved as "Ann Lee".
			nameEntry.NameField.text = "  Ann \t Lee ";
			nameEntry.OKButtonClick();
			// No flag yet: the picker opens, and picking one sends the form on.
			Assert.True(menu.IsTopmostVisibleOverlay(nameEntry.FlagSelector));
			// Clicks the first flag button that is not the template the picker clones its buttons
			// from.
			nameEntry.FlagSelector.GetComponentsInChildren<Button>().First(b => !ReferenceEquals(b, nameEntry.FlagSelector.ButtonTemplate)).onClick.Invoke();
			Assert.False(menu.IsTopmostVisibleOverlay(nameEntry.FlagSelector));
			StepUntilShown(menu, menu.Panes.Pane_MultiplayerHome);

			var driver = Run(() => GameDb.Instance.LoadPlayerDriver(true));
			Assert.Equal("Ann Lee", driver.DisplayName);
			// The first flag in the picker belongs to the first nationality in GDP order, and that
			// nationality becomes the driver's.
			Assert.Equal(nameEntry.NationalityService.NationalitiesByGdpDecending.First().CountryCode, driver.Nationality);
			// The server logged the driver registration request.
			Assert.Contains("POST /account/driver", server.Requests);
		});
	}

	[Fact]
	public void TheFriendsHomeListsThePlayersLeaguesAndSyncsTheirStandings()
	{
		WithMenu((menu, server) =>
		{
			RegisterPlayer("Ann", "GB");
			CreateLeague("Ann's League");

			var home = OpenFriendsHome(menu);
			// Only active rows count, because the template row the list clones from stays
			// inactive.
			var rows = home.FriendsLeagueItemTemplate.transform.parent.GetComponentsInChildren<FriendsLeagueSummaryItem>().Where(r => r.gameObject.activeSelf).ToArray();
			Assert.Equal("Ann's League", Assert.Single(rows).LeagueName.text);
			Assert.False(home.FriendsLeagueNoneYetLabel.activeSelf);
			Assert.Equal("Ann", home.PlayerNameLabel.text);
			// Opening the home also syncs standings, and the request shows up in the server's log.
			TestGame.StepUntil(() => server.Requests.Contains("POST /multiplayer/standings"), 20f);
		});
	}

	[Fact]
	public void OpeningAFriendsLeagueShowsItsRacesAndItsRaceAndLeagueResultsTabs()
	{
		WithMenu((menu, server) =>
		{
			var table = OpenAnnsNewLeague(menu);

			Assert.Equal("Ann's League", table.LeagueName.text);
			Assert.True(table.NextRacePanel.activeSelf);
			// Race tabs are the tab buttons cloned beside the template, excluding the template and
			// the fixed results and chat tabs. CreateLeague used three tracks, so three tabs
			// appear.
			var raceTabs = table.RaceTabButtonTemplate.transform.parent.GetComponentsInChildren<TabButton>().Where(t => t != table.RaceTabButtonTemplate && t != table.ResultsTabButton && t != table.ChatTabButton).ToArray();
			Assert.Equal(3, raceTabs.Length);
			// The league results tab button starts disabled.
			Assert.False(table.ResultsTabButton.IsEnabled);

			// Once synced, the selected race's tab shows: not yet raced, so the watermark hides the order.
			TestGame.StepUntil(() => table.StartNextRaceButton.interactable && Rows(table.RaceResultsTab.RowTemplate) == 1, 20f);
			// A further second of stepping lets the tab finish updating before the watermark is
			// read.
			StepFor(1f);
			Assert.True(table.RaceResultsTab.NotYetRacedWatermark.activeSelf);
			table.ShowLeagueResultsTab();
			// Switching to the league results tab hides the race results tab and fills one league
			// row.
			TestGame.StepUntil(() => Rows(table.LeagueResultsTab.RowTemplate) == 1, 10f);
			Assert.False(table.RaceResultsTab.gameObject.activeSelf);
			Assert.True(table.LeagueResultsTab.gameObject.activeSelf);
		});
	}

	[Fact]
	public void TheLeagueOptionsEditTheDriverAndComeBackToTheSameLeague()
	{
		WithMenu((menu, server) =>
		{
			var table = OpenAnnsNewLeague(menu);

			table.OnOptionsClicked();
			// The options open as an overlay above the league table.
			Assert.True(menu.IsTopmostVisibleOverlay(table.FriendsLeagueOptionsOverlay));
			table.FriendsLeagueOptionsOverlay.OnEditDriverClicked();
			var nameEntry = (Pane_NameEntry)menu.Panes.Pane_NameEntry;
			StepUntilShown(menu, nameEntry);
			// Moving to the name entry pane closes the options overlay.
			Assert.False(table.FriendsLeagueOptionsOverlay.gameObject.activeSelf);
			Assert.Equal("Ann", nameEntry.NameField.text);

			nameEntry.NameField.text = "Annie";
			nameEntry.OKButtonClick();
			// Saving returns to the league table the player came from, not to the multiplayer
			// home.
			StepUntilShown(menu, table);
			Assert.Equal("Ann's League", table.LeagueName.text);
			// The new name is stored in the database, read back with the same call as the
			// registration test.
			Assert.Equal("Annie", Run(() => GameDb.Instance.LoadPlayerDriver(true)).DisplayName);
		});
	}

	[Fact]
	public void TheGlobalHomeFinishesALeftRaceUploadsItAndShowsTheLevelsTable()
	{
		WithMenu((menu, server) =>
		{
			RegisterPlayer("Ann", "GB");
			var home = OpenGlobalHomeWithARaceLeftMidway(menu);

			Assert.Equal("Ann", home.PlayerNameLabel.text);
			// Opening the global home finalises the race left in progress and uploads its result,
			// after which nothing Global waits for sync.
			TestGame.StepUntil(() => server.Requests.Contains("POST /sync/raceResults"), 20f);
			Assert.Empty(Run(() => GameDb.Instance.GetRaceResultsNeedingSync(LeagueType.Global)));
			// The next race area appears once the home has loaded the league after the upload.
			TestGame.StepUntil(() => home.NextRaceInfoArea.gameObject.activeSelf, 20f);
			Assert.True(home.NextRacePanel.activeSelf);
		});
	}

	[Fact]
	public void RestartingTheGlobalLevelFromItsOptionsDropsTheLeagueAndStartsTheLevelAgain()
	{
		WithMenu((menu, server) =>
		{
			RegisterPlayer("Ann", "GB");
			var home = OpenGlobalHomeWithARaceLeftMidway(menu);
			// Waits for the league to load, because the options need it before they offer a
			// restart.
			TestGame.StepUntil(() => home.NextRaceInfoArea.gameObject.activeSelf, 20f);

			home.OnOptionsClicked();
			var options = home.GlobalMultiplayerOptionsOverlay;
			Assert.True(menu.IsTopmostVisibleOverlay(options));
			Assert.True(options.RestartLevelButton.gameObject.activeSelf);
			options.OnRestartLevelClicked();
			var prompt = options.RestartLevelConfirmationPrompt;
			Assert.True(menu.IsTopmostVisibleOverlay(prompt));
			// The prompt names the level being restarted, here 1.
			Assert.Equal("Restart level 1?", prompt.Title.text);
			prompt.OnConfirmClicked();
			StepUntilShown(menu, menu.Panes.Pane_GlobalMultiplayerLevelStarting);

			Assert.False(prompt.gameObject.activeSelf);
			// The level-starting pane makes the new league; the old one is gone.
			var league = Run(() => GameDb.Instance.GetCurrentGlobalMultiplayerLeague());
			// The level-starting pane may not have made the new league yet, so either there is
			// none or it is level 1 again.
			Assert.True(league == null || league.LevelNumber == 1);
			// No league with a started race remains, so the old league and its finished race are
			// gone.
			Assert.False(Run(() => GameDb.Instance.HasGlobalMultiplayerLeagueWithSomeRaceStarted()));
		});
	}

	[Fact]
	public void StartingTheNextCareerRaceMidSeasonPicksACarThenLoadsThatRace()
	{
		WithMenu((menu, server) =>
		{
			SaveDriver("Ann", "GB");
			// The first race of the season was left midway, and finished as a forfeit.
			var nationalityService = UnityEngine.Object.FindObjectOfType<NationalityService>();
			Run(() =>
			{
				GameDb.Instance.EnsureCareerIsStarted(nationalityService);
				GameDb.Instance.MarkRaceAsInProgress(GameDb.Instance.GetCurrentCareerLeagueStatusOverview().NextRace.RaceId, false);
				GameDb.Instance.FinaliseAllInProgressRaces();
				return 0;
			});
			((Pane_GameMode)menu.Panes.Pane_GameMode).SinglePlayer();
			var leagues = (Pane_SinglePlayerLeaguesList)menu.Panes.Pane_SinglePlayerLeaguesList;
			StepUntilShown(menu, leagues);
			leagues.OnStartClicked();
			var table = (Pane_SinglePlayerLeagueTable)menu.Panes.Pane_SinglePlayerLeagueTable;
			StepUntilShown(menu, table);

			var next = Run(() => GameDb.Instance.GetCurrentCareerLeagueStatusOverview().NextRace);
			// Race 1 was finalised as a forfeit, so the next career race is the second.
			Assert.Equal(2, next.SequenceNumber);
			table.OnStartRaceClicked();
			var cars = (Pane_PreRaceCarSelection)menu.Panes.Pane_PreRaceCarSelection;
			StepUntilShown(menu, cars);
			string lastScene = null;
			Action<string> onLoaded = name => lastScene = name;
			EngineHost.SceneLoaded += onLoaded;
			try
			{
				// The menu car of a new player is locked: the first tap brings an unlocked one in.
				cars.OnStartRaceClicked();
				TestGame.StepUntil(() => cars.SelectedCar.IsUnlocked, 20f);
				cars.OnStartRaceClicked();
				// Loading goes through LevelLoader's loading scene, so seeing that scene means the
				// race start has begun.
				TestGame.StepUntil(() => lastScene == LevelLoader.LoadingSceneName, 30f);
			}
			finally
			{
				EngineHost.SceneLoaded -= onLoaded;
			}
			// LevelLoader holds what the race scene will load: a career race with the id of race
			// 2.
			Assert.Equal(LeagueType.Career, LevelLoader.NextRaceStartInfo.RaceLeagueType);
			Assert.Equal(next.RaceId, LevelLoader.NextRaceStartInfo.RaceId);
		});
	}

	[Fact]
	public void TheCarCarouselSavesAnUnlockedCarAsTheMenuCarAndWillNotRaceALockedOne()
	{
		WithMenu((menu, server) =>
		{
			// Next to the menu car: one the player has bought, then one still locked.
			var models = CarModels.SelectableModels;
			// Finds the menu car's position among the selectable models; the test needs two more
			// models after it.
			int first = Array.IndexOf(models, UnityPrefs.GetCurrentCarCodeForMenu().Model);
			// The model two places on must have an unlock SKU, so it can stay locked through the
			// test.
			Assert.NotNull(models[first + 2].UnlockableItemSkuOrNull);
			Run(() =>
			{
				// Unlocks only the next model, paid with coins, so the first tap lands on an
				// unlocked car and the second on a locked one.
				GameDb.Instance.MarkItemAsUnlocked(models[first + 1].UnlockableItemSkuOrNull, UnlockReasonForAnalytics.SpentCoins);
				return 0;
			});
			var cars = OpenCarSelection(menu);
			Assert.Same(models[first], cars.SelectedCar.Car.CarCode.Model);

			// A tap on the right of the screen brings the next car in.
			TapRight(cars);
			TestGame.StepUntil(() => cars.SelectedCar.Car.CarCode.Model == models[first + 1], 20f);
			// An unlocked car becomes the menu car in the prefs as soon as it is brought in.
			Assert.Same(models[first + 1], UnityPrefs.GetCurrentCarCodeForMenu().Model);

			// The locked one is shown but kept off the menu car and the grid.
			TapRight(cars);
			TestGame.StepUntil(() => cars.SelectedCar.Car.CarCode.Model == models[first + 2], 20f);
			// A locked car cannot start a race, and it does not replace the saved menu car.
			Assert.False(cars.StartNextRaceButton.interactable);
			Assert.Same(models[first + 1], UnityPrefs.GetCurrentCarCodeForMenu().Model);
			// Tapping start on a locked car moves back to the nearest unlocked car instead of
			// leaving the pane.
			cars.OnStartRaceClicked();
			TestGame.StepUntil(() => cars.SelectedCar.Car.CarCode.Model == models[first + 1], 20f);
			Assert.Same(cars, CurrentPane(menu));
		});
	}

	[Fact]
	public void MoreStuffReplaysTheTutorial()
	{
		WithMenu((menu, server) =>
		{
			var gameMode = (Pane_GameMode)menu.Panes.Pane_GameMode;
			gameMode.OpenMoreStuffMenu();
			Assert.True(menu.IsTopmostVisibleOverlay(gameMode.GameModeMoreStuffOverlay));
			Assert.True(gameMode.GameModeMoreStuffOverlay.gameObject.activeInHierarchy);

			// The tutorial scene must be the last scene loaded after the overlay's tutorial button
			// is pressed.
			Assert.Equal(LevelLoader.TutorialSceneName, ScenesLoadedAfter(() => gameMode.GameModeMoreStuffOverlay.PlayTutorial()).Last());
		});
	}

	[Fact]
	public void ResettingAllGameDataFromTheCreditsWipesTheSavedGameAndStartsTheTutorial()
	{
		WithMenu((menu, server) =>
		{
			SaveDriver("Ann", "GB");
			// Saving the driver created the database in internal storage, so its deletion can be
			// checked afterwards.
			string gameDb = Path.Combine(StoragePaths.GetInternalStoragePath_CallOnUIThread(), "game.db");
			Assert.True(File.Exists(gameDb));
			var gameMode = (Pane_GameMode)menu.Panes.Pane_GameMode;
			gameMode.OpenMoreStuffMenu();
			var moreStuff = gameMode.GameModeMoreStuffOverlay;
			moreStuff.ShowCredits();
			Assert.True(menu.IsTopmostVisibleOverlay(moreStuff.CreditsOverlay));
			// Showing the credits hides the More Stuff overlay instead of stacking the credits on
			// top of it.
			Assert.False(moreStuff.gameObject.activeSelf);
			moreStuff.CreditsOverlay.ResetAllGameData();
			var prompt = moreStuff.CreditsOverlay.ResetAllGameDataConfirmationPrompt;
			Assert.True(menu.IsTopmostVisibleOverlay(prompt));

			// Confirming the reset loads the tutorial scene, deletes game.db and clears the
			// tutorial flag.
			Assert.Equal(LevelLoader.TutorialSceneName, ScenesLoadedAfter(() => prompt.ConfirmedResetAllGameData()).Last());
			Assert.False(File.Exists(gameDb));
			Assert.False(UnityPrefs.HasCompletedTutorialFlag);
		});
	}

	[Fact]
	public void ALeagueIsCreatedWithThePlayersNameAndTracksButNotWithAnEmptyName()
	{
		WithMenu((menu, server) =>
		{
			RegisterPlayer("Ann", "GB");
			var home = OpenFriendsHome(menu);
			home.OnCreateFriendsLeagueClicked();
			var creator = home.FriendsLeagueCreator;
			// The creator opens with a prefilled name within the field's character limit.
			Assert.InRange(creator.LeagueNameField.text.Length, 1, creator.LeagueNameField.characterLimit);
			var tiles = creator.TrackPickerItemsContainer.GetComponentsInChildren<TrackPickerEntry>();
			// Picks two tracks; the league's races must come out in the order they were clicked.
			tiles[0].OnTrackClicked();
			tiles[1].OnTrackClicked();

			creator.LeagueNameField.text = "";
			// An empty name is refused before any request: after a second of stepping, the server
			// has logged no create call.
			creator.OnCreateClicked();
			StepFor(1f);
			Assert.DoesNotContain("POST /multiplayer/leagues", server.Requests);

			creator.LeagueNameField.text = "Ann's Cup";
			creator.OnCreateClicked();
			TestGame.StepUntil(() => creator.InviteControls.gameObject.activeSelf, 20f);
			// After a valid name the invite controls show, and the league is saved locally as the
			// only friends league under the typed name.
			var league = Run(() => GameDb.Instance.LoadAllFriendsLeaguesSummaries(5, out _)).Single();
			Assert.Equal("Ann's Cup", league.LeagueName);
			Assert.Equal(new[] { tiles[0].TrackInfo.TrackCode, tiles[1].TrackInfo.TrackCode }, Run(() => GameDb.Instance.GetRacesByLeague(league.LeagueGuid)).Select(r => r.Track.TrackCode));
			Assert.Contains("POST /multiplayer/leagues", server.Requests);

			// One invite sent by SMS: closing keeps the league (the push prompt is skipped) and earns the achievement.
			var achievements = SA_Singleton<UM_GameServiceManager>.Instance;
			// Clears recorded achievements, so the one checked below can only come from this
			// league's invite.
			achievements.ResetAchievements();
			creator.InviteControlsPrefab.SMSButton.onClick.Invoke();
			TestGame.StepUntil(() => creator.InviteControlsPrefab.InvitesSentSinceShow.Count == 1, 20f);
			menu.CloseModalOverlay();
			Assert.False(creator.gameObject.activeSelf);
			Assert.False(UnityPrefs.HasAcceptedPushNotificationPermissionPromptForIOS);
			// RecordedAchievements is read under its own lock, because it can be written from
			// another thread while frames step.
			TestGame.StepUntil(() => { lock (achievements.RecordedAchievements) return achievements.RecordedAchievements.Any(a => a.Key == "FriendsLeagueCreated"); }, 10f);
			Assert.NotNull(Run(() => GameDb.Instance.LoadFriendsLeagueSummary(league.LeagueGuid)));
		});
	}

	[Fact]
	public void TwoMessagesSentInTheLeagueChatAreShownInOrder()
	{
		WithMenu((menu, server) =>
		{
			var table = OpenAnnsNewLeague(menu);
			table.ShowChatTab();
			var chat = table.ChatTab;
			// Each message is sent only after the field has emptied, so the two sends cannot
			// overlap and their order is fixed.
			foreach (string message in new[] { "Hello", "Ready?" })
			{
				chat.MessageInputField.text = message;
				chat.OnSendClicked();
				TestGame.StepUntil(() => chat.MessageInputField.text == "", 20f);
			}
			// A manual refresh reloads the messages from the server before the rows are read.
			chat.OnRefreshRequestedByUser();
			StepFor(1f);
			Assert.Equal(new[] { "Hello", "Ready?" }, chat.MessageTemplate.transform.parent.GetComponentsInChildren<Tab_MultiplayerChat_MessageRow>().Select(r => r.MessageText.text));
			Assert.Equal("Reply:", chat.ReplyLabel.text);
		});
	}

	[Fact]
	public void ALockedPaintIsBoughtWithCoinsFromThePickerAndSavedForTheCar()
	{
		WithMenu((menu, server) =>
		{
			var cars = OpenCarSelection(menu);
			cars.OnStartRaceClicked();   // a new player's menu car is locked: this brings an unlocked one in
			TestGame.StepUntil(() => cars.SelectedCar.IsUnlocked, 20f);
			cars.OnShowPaintClicked();
			Button[] swatches = null;
			// Waits until there is one swatch for each known paint style, and keeps the array for
			// the lookup below.
			TestGame.StepUntil(() => (swatches = cars.PaintPicker.SwatchTemplate.transform.parent.GetComponentsInChildren<Button>()).Length == CarPaintStyle.KnownStyles.Length, 20f);
			// The first paint style that has to be unlocked.
			var paint = CarPaintStyle.KnownStyles.First(p => p.UnlockableItemSkuOrNull != null);
			// Swatches appear in the same order as CarPaintStyle.KnownStyles, so the index picks
			// the matching swatch.
			var swatch = swatches[Array.IndexOf(CarPaintStyle.KnownStyles, paint)];
			// While the paint is locked, its swatch shows the coin price.
			Assert.Contains(paint.UnlockPriceCoins.ToString(), swatch.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

			swatch.onClick.Invoke();
			var unlock = cars.PaintPicker.UnlockPaintOverlay;
			Assert.True(menu.IsTopmostVisibleOverlay(unlock));
			unlock.OnUnlockClicked();
			TestGame.StepUntil(() => !unlock.gameObject.activeSelf, 20f);
			StepFor(1f);
			// After the purchase, the swatch shows the paint's name instead of the price, and the
			// picker shows it as selected.
			Assert.Equal(paint.DisplayName, swatch.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
			Assert.Equal(paint.DisplayName, cars.PaintPicker.SelectedPaintName.text);
			Assert.True(UnityPrefs.GetCurrentCarCodeForMenu().PaintStyle.AppearsIdenticalTo(paint));
			// The paint is saved for this car's model in the database as well as in the menu car
			// prefs.
			Assert.True(Run(() => GameDb.Instance.LoadCarModelPaintStates())[cars.SelectedCar.Car.CarCode.Model.PrefabName].AppearsIdenticalTo(paint));
			// A new player's 3500 coins less the paint's price: a 500-coin paint, for example,
			// leaves 3000.
			Assert.Equal(3500 - paint.UnlockPriceCoins, Run(() => GameDb.Instance.GetCoinsBalance()));
		});
	}

	[Fact]
	public void GetCoinsListsTheStoresPacksAndAnUnpaidPurchaseLeavesTheOverlayOpenWithNothingGranted()
	{
		WithMenu((menu, server) =>
		{
			var cars = OpenCarSelection(menu);
			TestGame.StepUntil(() => cars.BuyCarPanel.gameObject.activeInHierarchy, 20f);
			cars.BuyCarPanel.GetCoinsViaIAPButton.onClick.Invoke();
			var overlay = cars.BuyCarPanel.BuyCoinsOverlay;
			Assert.True(menu.IsTopmostVisibleOverlay(overlay));
			var options = overlay.GetComponentsInChildren<BuyCoinsOptionButton>();
			// The five coin packs in the overlay's own order, each shown with its name and local
			// price.
			Assert.Equal(new[] { "Celebrity Status $29.99", "Quick Boost $0.99", "Level Up $2.99", "Baller Pack $5.99", "Trust Fund $12.99" },
				options.Select(o => o.ProductNameText.text + " " + o.LocalPriceText.text));

			// Buys the second pack; its button stays disabled while the purchase is pending.
			overlay.OnBuyCoinsOptionClicked(options[1]);
			Assert.False(options[1].Button.interactable);
			// The button is enabled again once the unpaid purchase ends, and the overlay can be
			// left but is still open.
			TestGame.StepUntil(() => options[1].Button.interactable, 20f);
			Assert.True(overlay.CanExitNow());
			Assert.True(menu.IsTopmostVisibleOverlay(overlay));
			// The coin balance is unchanged, no product is recorded and no receipt reached the
			// server, so nothing was granted.
			Assert.Equal(3500, Run(() => GameDb.Instance.GetCoinsBalance()));
			Assert.Empty(Run(() => GameDb.Instance.GetDistinctProductIDsPurchased(true)));
			Assert.Empty(server.ReceiptsReceived);
		});
	}

	[Fact]
	public void TheSpecialOfferShowsTheNextCarInTheShowroomAfterTenRaces()
	{
		WithMenu((menu, server) =>
		{
			// Ten races started since the last car purchase makes the special offer due.
			UnityPrefs.NumRacesStartedSinceLastBoughtCar = 10;
			var cars = OpenCarSelection(menu);
			cars.OnStartRaceClicked();   // to an unlocked car, then back: the offer comes as the pane shows with one
			TestGame.StepUntil(() => cars.SelectedCar.IsUnlocked, 20f);
			cars.OnBackClicked();
			// Going back and racing again reopens car selection already showing an unlocked car,
			// which is when the offer appears.
			StepUntilShown(menu, menu.Panes.Pane_QuickRace);
			((Pane_QuickRace)menu.Panes.Pane_QuickRace).OnRaceClicked();
			var offer = cars.CarSpecialOfferOverlay;
			TestGame.StepUntil(() => menu.IsTopmostVisibleOverlay(offer), 20f);
			// Half a second more lets the showroom finish setting up its car and camera.
			StepFor(0.5f);
			Assert.True(offer.CarShowroom.gameObject.activeInHierarchy);
			var car = offer.CarShowroom.CarContainer.GetComponentInChildren<CarScript>();
			Assert.Same(car, offer.CarShowroom.ShowroomCamera.Target);
			// The first selectable model with an unlock SKU is the car on offer.
			var model = CarModels.SelectableModels.First(m => m.UnlockableItemSkuOrNull != null);   // the next locked car
			Assert.StartsWith(model.PrefabName.ToString(), car.name);
			// The deal price is 75% of the unlock price, rounded to the nearest coin: 10000 coins
			// becomes 7500.
			Assert.Equal(Mathf.RoundToInt(model.UnlockPriceCoins.Value * 0.75f).ToString(), offer.DealPriceText.text);
		});
	}

	[Fact]
	public void TheRestartSeasonPromptNamesTheLeague()
	{
		WithMenu((menu, server) =>
		{
			SaveDriver("Ann", "GB");
			Run(() => { GameDb.Instance.EnsureCareerIsStarted(UnityEngine.Object.FindObjectOfType<NationalityService>()); return 0; });
			var career = (Pane_SinglePlayerLeagueTable)menu.Panes.Pane_SinglePlayerLeagueTable;
			// Opens the career table directly rather than through the game mode pane.
			menu.ShowPane(career);
			StepUntilShown(menu, career);
			career.OnOptionsClicked();
			career.CareerOptionsOverlay.OnRestartSeasonClicked();
			var prompt = career.CareerOptionsOverlay.RestartSeasonConfirmationPrompt;
			Assert.True(menu.IsTopmostVisibleOverlay(prompt));
			// The title quotes the league name as the table shows it, in upper case.
			Assert.Equal("Restart the " + career.LeagueNameLabel.text.ToUpper() + " season?", prompt.Title.text);
		});
	}

	[Fact]
	public void TheDebugMenuOpensAfterTheSecretTapsButNotAfterAWrongOne()
	{
		WithMenu((menu, server) =>
		{
			var launcher = UnityEngine.Object.FindObjectOfType<DebugOverlayLauncher>();
			// Taps the launcher's buttons in sequence: 'L' taps the left button and any other
			// letter taps the right.
			Action<string> tap = taps => { foreach (char side in taps) (side == 'L' ? launcher.LeftButton : launcher.RightButton).onClick.Invoke(); };
			tap("RLRRLRRRR");
			tap("RLRRLRRR");
			// The taps so far have not opened the debug menu.
			Assert.Null(UnityEngine.Object.FindObjectOfType<DebugMenuOverlay>());
			// One more left tap completes the sequence, and the debug menu opens on top.
			tap("L");
			var debugMenu = UnityEngine.Object.FindObjectOfType<DebugMenuOverlay>();
			Assert.True(menu.IsTopmostVisibleOverlay(debugMenu));
			// The debug menu shows the running build's bundle version.
			Assert.Equal(BuildInfo.Current.BundleVersion, debugMenu.BundleVersionText.text);
		});
	}

	/// The game started from its first scene with the tutorial done and no database, to the menu's first pane,
	/// talking to a server of its own.
	internal static void WithMenu(Action<MainMenuManager, GameServerHost> test) => WithGame(server =>
	{
		// The test receives the menu only once it shows a pane, so handlers can be called straight
		// away.
		StartGame(server);
		test(WaitForMenu(), server);
	});

	/// A fresh data folder with the tutorial done and a server of its own; the game may log no error.
	internal static void WithGame(Action<GameServerHost> test) => TestGame.WithServer((server, _) =>
	{
		// Drops errors from an earlier test, because the list is static and shared.
		lock (errors)
			errors.Clear();
		// Saved with the tutorial done, so the game starts at the menu rather than in the
		// tutorial.
		UnityPrefs.HasCompletedTutorialFlag = true;
		PlayerPrefs.Save();
		Application.logMessageReceivedThreaded += OnError;
		try
		{
			test(server);
			lock (errors)
				Assert.True(errors.Count == 0, string.Join("\n---\n", errors));
		}
		finally
		{
			// Detached in finally, so a failing test's handler does not collect errors for the
			// next one.
			Application.logMessageReceivedThreaded -= OnError;
		}
	});

	/// Starts the game from its first scene, on the test's server (GameHost points the game at its own).
	internal static void StartGame(GameServerHost server)
	{
		GameHost.Start(EngineHost.DataFolder);
		// Set after GameHost.Start, so the test server's URL replaces the one Start set.
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.BaseUrl);
	}

	internal static MainMenuManager WaitForMenu()
	{
		MainMenuManager menu = null;
		// Gives the menu scene up to 60 seconds to exist and show its first pane.
		TestGame.StepUntil(() => (menu = UnityEngine.Object.FindObjectOfType<MainMenuManager>()) != null && CurrentPane(menu) != null, 60f);
		return menu;
	}

	/// <summary>
	/// Written from whatever thread logs and read by the test thread, so every access locks it.
	/// </summary>
	static readonly System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();

	static void OnError(string message, string stackTrace, LogType type)
	{
		if (type == LogType.Exception || type == LogType.Error)
			lock (errors)
				errors.Add(message + "\n" + stackTrace);
	}

	/// <summary>
	/// Runs game database work on the background thread and returns its result to the test.
	/// </summary>
	internal static T Run<T>(Func<T> work) => TestGame.RunOnBackgroundThread(work);

	static void SaveDriver(string name, string countryCode)
	{
		Run(() =>
		{
			GameDb.Instance.SavePcDriver(new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), countryCode, name));
			return 0;
		});
	}

	/// As the name entry pane does for a multiplayer driver.
	internal static string RegisterPlayer(string name, string countryCode) => Run(() =>
	{
		// The server must accept the driver before it is saved locally and marked as multiplayer.
		Assert.Equal(Sync.UpdatePlayerDriverInfoResult.OK, Sync.UpdatePlayerDriverInfo(name, countryCode));
		GameDb.Instance.SavePcDriver(new PcDriver(GameDb.Instance.GetOrCreatePlayerDriverGuid(), countryCode, name));
		GameDb.Instance.SetIsPlayerDriverMultiplayerEnabled(true);
		// Returns the player's driver guid, the same one the saved driver uses.
		return GameDb.Instance.GetOrCreatePlayerDriverGuid();
	});

	/// <summary>
	/// Creates a league through the server using the first three tracks; the opening test counts
	/// one race tab for each.
	/// </summary>
	static string CreateLeague(string name) =>
		Run(() => FriendsMultiplayer.CreateNewLeague(name, 3, Tracks.AllTracks.Take(3).Select(t => t.TrackCode).ToArray()));

	internal static Pane_MultiplayerHome OpenFriendsHome(MainMenuManager menu)
	{
		((Pane_GameMode)menu.Panes.Pane_GameMode).FriendsMultiplayer();
		var home = (Pane_MultiplayerHome)menu.Panes.Pane_MultiplayerHome;
		StepUntilShown(menu, home);
		return home;
	}

	/// A quick race's car selection, for a player with a driver.
	static Pane_PreRaceCarSelection OpenCarSelection(MainMenuManager menu)
	{
		SaveDriver("Ann", "GB");
		((Pane_GameMode)menu.Panes.Pane_GameMode).QuickRace();
		var quickRace = (Pane_QuickRace)menu.Panes.Pane_QuickRace;
		StepUntilShown(menu, quickRace);
		quickRace.OnRaceClicked();
		var cars = (Pane_PreRaceCarSelection)menu.Panes.Pane_PreRaceCarSelection;
		StepUntilShown(menu, cars);
		return cars;
	}

	static Pane_MultiplayerFriendsLeagueTable OpenAnnsNewLeague(MainMenuManager menu)
	{
		RegisterPlayer("Ann", "GB");
		CreateLeague("Ann's League");
		return OpenLeague(menu, OpenFriendsHome(menu));
	}

	/// The first league row's click.
	internal static Pane_MultiplayerFriendsLeagueTable OpenLeague(MainMenuManager menu, Pane_MultiplayerHome home)
	{
		// Only active rows are considered; the template row stays inactive.
		var row = home.FriendsLeagueItemTemplate.transform.parent.GetComponentsInChildren<FriendsLeagueSummaryItem>().First(r => r.gameObject.activeSelf);
		row.OnShowLeagueClicked();
		var table = (Pane_MultiplayerFriendsLeagueTable)menu.Panes.Pane_MultiplayerFriendsLeagueTable;
		StepUntilShown(menu, table);
		return table;
	}

	/// A level-1 global league whose first race the player left midway (as the race scene leaves it), opened from
	/// the game mode pane.
	internal static Pane_GlobalMultiplayerHome OpenGlobalHomeWithARaceLeftMidway(MainMenuManager menu)
	{
		Run(() =>
		{
			// Creates a level-1 league, so the restart test can expect the prompt to name level 1.
			GlobalMultiplayer.CreateNewGlobalMultiplayerLeague(1);
			// Takes the race with the lowest sequence number, the league's first.
			var race = GameDb.Instance.GetCurrentGlobalMultiplayerLeagueRaces().OrderBy(r => r.SequenceNumber).First();
			GameDb.Instance.MarkRaceAsInProgress(race.RaceId, false);
			return 0;
		});
		((Pane_GameMode)menu.Panes.Pane_GameMode).GlobalMultiplayer();
		var home = (Pane_GlobalMultiplayerHome)menu.Panes.Pane_GlobalMultiplayerHome;
		StepUntilShown(menu, home);
		return home;
	}

	/// The rows cloned beside a template.
	static int Rows(Component template) =>
		template.transform.parent.Cast<Transform>().Count(t => t != template.transform && t.gameObject.activeSelf);

	static void StepFor(float seconds)
	{
		// Steps frames for at least the given wall-clock time. StepUntil gets five seconds more as
		// its limit, so a slow frame does not make it time out.
		var until = DateTime.UtcNow.AddSeconds(seconds);
		TestGame.StepUntil(() => DateTime.UtcNow > until, seconds + 5f);
	}

	static void TapRight(Pane_PreRaceCarSelection cars)
	{
		// A press at 90% of the screen width and half its height counts as a tap on the right
		// side, which brings the next car in.
		var tap = new UnityEngine.EventSystems.PointerEventData(null) { pressPosition = new Vector2(Screen.width * 0.9f, Screen.height * 0.5f) };
		cars.OnDragZoneClicked(tap);
	}

	/// The scenes loaded while stepping after the action, up to the first race or menu scene.
	static string[] ScenesLoadedAfter(Action action)
	{
		var loaded = new System.Collections.Generic.List<string>();
		Action<string> onLoaded = name => loaded.Add(name);
		EngineHost.SceneLoaded += onLoaded;
		try
		{
			action();
			// Stops at the first scene other than the loading scene, so the returned list ends
			// with the scene the game moved to.
			TestGame.StepUntil(() => loaded.Any(s => s != LevelLoader.LoadingSceneName), 30f);
		}
		finally
		{
			EngineHost.SceneLoaded -= onLoaded;
		}
		return loaded.ToArray();
	}

	internal static void StepUntilShown(MainMenuManager menu, MenuPaneBase pane)
	{
		// A pane counts as shown only when the menu has made it current and its object is active
		// in the hierarchy.
		TestGame.StepUntil(() => CurrentPane(menu) == pane && pane.gameObject.activeInHierarchy, 60f);
	}

	/// <summary>
	/// Read by reflection because currentPane is private to MainMenuManager.
	/// </summary>
	internal static MenuPaneBase CurrentPane(MainMenuManager menu) =>
		(MenuPaneBase)typeof(MainMenuManager).GetField("currentPane", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
}
