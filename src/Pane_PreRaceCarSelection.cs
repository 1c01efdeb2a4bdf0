/*
 * Runs a pre-race screen where the player scrolls sideways through a row of spawned cars, picks an
 * unlocked one, and can buy, paint or earn coins for locked ones before the race starts. One of
 * the two SelectCarThenStartRace overloads stores the next race and shows the pane.
 * BeforeShowAsync then loads the player, paint, unlock and coin data on a background thread and
 * applies it to the cars. OnShow picks the starting car. Each frame, LateUpdate turns the
 * ScrollRect's normalized position into a fractional car index that drives the selection, car
 * offsets, fades and the pull towards whole-car stops. Start-race and back both go through
 * ValidateSelectionAndPrepareToExitPane, which makes the chosen car the scene's player car and
 * clears selectedCarIndex, and that ends the per-frame work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LinqUtils;

public class Pane_PreRaceCarSelection : MenuPaneBase
{
	/// <summary>
	/// Shows the manufacturer name (argument 0) in size 12 on its own line, then the model's
	/// display name (argument 1) beneath it.
	/// </summary>
	private const string SelectedCarTextFormat = "<size=12>{0}\n</size>{1}";	//normal size x 0.833

	/// <summary>
	/// Half-lives in unscaled seconds for ExpTween. The first sets how fast the scroll position is
	/// pulled onto a whole-car stop. The second sets how fast the ScrollRect velocity is eased
	/// towards the velocity that pull asks for.
	/// </summary>
	public float ScrollbarClickstopAttractionHalfLife = 0.1f,
				 ScrollbarSpeedCorrectionHalfLife = 0.2f;

	/// <summary>
	/// World-space sideways shift per car index of distance from the view centre, so a car one step
	/// away is drawn 4 metres to the side.
	/// </summary>
	public float GapBetweenCarsInMetres = 4f;
	/// <summary>
	/// Each car step adds this fraction of the viewport width to the scroll content. Normalized
	/// scroll position times maxAllowedScrollToCarIndex is therefore the fractional car index.
	/// </summary>
	private const float GapBetweenCarsDragProportionOfScreen = 0.65f;	//When you drag across a distance that's this proportion of the screen width, you'll have dragged across the gap between two cars
	/// <summary>
	/// Cars within this many indices of the selected one stay active, so the selected car and up to
	/// two neighbours per side can be seen fading at the edges.
	/// </summary>
	private const int NumCarsOnEitherSide = 2;

	public Camera WorldCamera;
	public CameraSwitcher CameraSwitcher;
	public ScrollRect ScrollRect;
	public GameObject SelectedCarInfoPanel,
					  SelectedCarInfo_TopBubble,
					  SelectedCarInfo_RightBubble;
	public TMPro.TextMeshProUGUI SelectedCarText;
	public Pane_RaceStarting RaceStartingPane;
	public Button StartNextRaceButton;
	public PaintPicker PaintPicker;
	public Transform[] ItemsToHideWhenInPaintMode;
	public Button ShowPaintButton,
				  HidePaintButton;
	public BuyCarPanel BuyCarPanel;
	public NextLockedCarPanel NextLockedCarPanel;
	public CarSpecialOfferOverlay CarSpecialOfferOverlay;
	public ButtonSounds ButtonSounds;

	//Right bubble
	public TMPro.TextMeshProUGUI RightBubble_CarName;
	public TMPro.TextMeshProUGUI RightBubble_CarPrice;
	public TMPro.TextMeshProUGUI RightBubble_PlayerCoinsBalance;
	public TMPro.TextMeshProUGUI RightBubble_AdOfferRewardAmount;
	public Button RightBubble_WatchVideoAdButton;

	private SceneSetup sceneSetup;
	private MainMenuScenePreparer mainMenuScenePreparer;
	/// <summary>
	/// Camera mode in use before the pane opened, restored when the pane is left with a valid car.
	/// </summary>
	private CameraSwitcher.CameraMode prevCameraMode;
	/// <summary>
	/// Index into SelectableCarInstances of the car at the view centre. It is null once the pane
	/// has been exited through validation, and LateUpdate does nothing while it is null.
	/// </summary>
	private int? selectedCarIndex;
	/// <summary>
	/// Highest car index the scroll content is sized to reach: one past the last unlocked car, but
	/// never less than the selected index and never past the last car.
	/// </summary>
	private int maxAllowedScrollToCarIndex;
	private RectTransform scrollRectContentTransform,
						  scrollRectViewportTransform;
	/// <summary>
	/// Target index of an automatic scroll. While set, the clickstop pull aims at this car, and
	/// UpdateSelection skips UI refreshes for the cars passed on the way.
	/// </summary>
	private int? autoScrollToIndex;
	/// <summary>
	/// Unscaled time at which OnShow ran, used to delay the fade-in of the non-selected cars.
	/// </summary>
	private float shownAtTimeUnscaled;
	private CanvasGroup selectedCarInfoPanelCanvasGroup;
	private RectTransform selectedCarInfoPanelRectTransform;
	/// <summary>
	/// Exactly one of these two race descriptions is non-null after a SelectCarThenStartRace call.
	/// The DB record comes with league data that matches its league type.
	/// </summary>
	private LevelLoader.RaceStartInfo nextRaceWithAdHocData;
	private RaceWithLeagueType nextRaceWithDbRecord;
	private CareerLeagueInfo nextRaceCareerLeagueInfoOrNull;
	private GlobalMultiplayerLeagueSummary nextRaceGlobalMultiplayerLeagueSummaryOrNull;
	private MenuPaneBase onBackReturnToPane;
	private RectTransform startNextRaceButtonRectTransform;
	private Vector2 origStartNextRaceButtonPos;
	/// <summary>
	/// Downward offset in UI units for the start-race button: 60 while a locked car is selected, 0
	/// otherwise. LateUpdate eases the button towards it.
	/// </summary>
	private float unlockedCarActionButtonsTargetOffset;
	/// <summary>
	/// Set after a successful purchase. It hides the paint button and the next-locked-car panel.
	/// Leaving paint mode while it is set starts the race at once.
	/// </summary>
	private bool hasJustUnlockedNewCar;
	/// <summary>
	/// Reset to true on each show and cleared by the right bubble's "no thanks", which turns off
	/// the watch-ad-to-afford offer for the rest of this visit.
	/// </summary>
	private bool allowRightBubbleSpecialOffer;

	//Data fetched from DB on background thread
	private int playerCoinBalanceForDisplayOnly;
	private VideoAdOffer availabileVideoAd;
	private string playerDriverGuid;

	/// <summary>
	/// Extra offset added to the next-locked-car panel's position. Tweened between 0 (in place) and
	/// 2 (moved aside) when paint mode is entered or left.
	/// </summary>
	private float nextLockedCarPanelPositionOffset;

	/// <summary>
	/// Caches the component lookups used every frame. It also records the start-race button's
	/// resting position, which the locked-car offset is measured from.
	/// </summary>
	void Start()
	{
		mainMenuScenePreparer = FindObjectOfType< MainMenuScenePreparer >();
		sceneSetup = FindObjectOfType< SceneSetup >();
		scrollRectContentTransform = ScrollRect.content.GetComponent< RectTransform >();
		scrollRectViewportTransform = ScrollRect.viewport.GetComponent< RectTransform >();
		selectedCarInfoPanelCanvasGroup = SelectedCarInfoPanel.GetComponent< CanvasGroup >();
		selectedCarInfoPanelRectTransform = selectedCarInfoPanelCanvasGroup.GetComponent< RectTransform >();
		startNextRaceButtonRectTransform = StartNextRaceButton.GetComponent< RectTransform >();
		origStartNextRaceButtonPos = startNextRaceButtonRectTransform.anchoredPosition;
	}

	public override MenuPaneBase.PaneTransitionStyle TransitionStyle
	{
		get
		{
			return PaneTransitionStyle.Zoomed;
		}
	}

	/// <summary>
	/// The car instance at the selected index, or null when there is no selection.
	/// </summary>
	public CarWithMeshesShifter SelectedCar
	{
		get
		{
			return selectedCarIndex == null ?  null : mainMenuScenePreparer.SelectableCarInstances[selectedCarIndex.Value];
		}
	}

	/// <summary>
	/// Entry for an ad hoc race. It clears all DB-record and league fields so the ad hoc data is
	/// the only race description.
	/// </summary>
	public void SelectCarThenStartRace(LevelLoader.RaceStartInfo raceStartInfo, MenuPaneBase onBackReturnToPane)
	{
		nextRaceWithDbRecord = null;
		nextRaceWithAdHocData = raceStartInfo;
		nextRaceCareerLeagueInfoOrNull = null;
		nextRaceGlobalMultiplayerLeagueSummaryOrNull = null;

		ShowSelfAndPrepareBackData(onBackReturnToPane);
	}

	/// <summary>
	/// Entry for a race stored in the DB. It throws unless the career league info is present
	/// exactly when the league type is Career, and the global league summary is present exactly
	/// when it is Global.
	/// </summary>
	public void SelectCarThenStartRace(RaceWithLeagueType nextRaceWithDbRecord, CareerLeagueInfo nextRaceCareerLeagueInfoOrNull, GlobalMultiplayerLeagueSummary nextRaceGlobalMultiplayerLeagueSummaryOrNull, MenuPaneBase onBackReturnToPane)
	{
		var shouldHaveCareerLeagueInfo = nextRaceWithDbRecord.LeagueType == LeagueType.Career;
		var haveCareerLeagueInfo = (nextRaceCareerLeagueInfoOrNull != null);
		if(shouldHaveCareerLeagueInfo != haveCareerLeagueInfo)
			throw new ArgumentException("shouldHaveCareerLeagueInfo is " + shouldHaveCareerLeagueInfo + ", but haveCareerLeagueInfo is " + haveCareerLeagueInfo);

		var shouldHaveGlobalMultiplayerLeagueInfo = nextRaceWithDbRecord.LeagueType == LeagueType.Global;
		var haveGlobalMultiplayerLeagueInfo = (nextRaceGlobalMultiplayerLeagueSummaryOrNull != null);
		if(shouldHaveGlobalMultiplayerLeagueInfo != haveGlobalMultiplayerLeagueInfo)
			throw new ArgumentException("shouldHaveGlobalMultiplayerLeagueInfo is " + shouldHaveGlobalMultiplayerLeagueInfo + ", but haveGlobalMultiplayerLeagueInfo is " + haveGlobalMultiplayerLeagueInfo);

		this.nextRaceWithDbRecord = nextRaceWithDbRecord;
		nextRaceWithAdHocData = null;
		this.nextRaceCareerLeagueInfoOrNull = nextRaceCareerLeagueInfoOrNull;
		this.nextRaceGlobalMultiplayerLeagueSummaryOrNull = nextRaceGlobalMultiplayerLeagueSummaryOrNull;

		ShowSelfAndPrepareBackData(onBackReturnToPane);
	}

	/// <summary>
	/// MenuManager.ShowPane leads to BeforeShowAsync and OnShow on this pane, so the race and
	/// back-target fields must already be set before the call.
	/// </summary>
	private void ShowSelfAndPrepareBackData(MenuPaneBase onBackReturnToPane)
	{
		this.onBackReturnToPane = onBackReturnToPane;

		MenuManager.ShowPane(this);
	}

	/// <summary>
	/// Switches to the slow-motion front camera at once and clears any earlier ad offer. The DB
	/// reads then run on a background thread, and the second lambda applies their results on the
	/// foreground thread.
	/// </summary>
	public override IBackgroundTask BeforeShowAsync()
	{
		prevCameraMode = CameraSwitcher.CurrentMode;
		CameraSwitcher.CurrentMode = global::CameraSwitcher.CameraMode.SlowMoInFront;
		availabileVideoAd = null;

		allowRightBubbleSpecialOffer = true;

		return BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			// A video ad offer is only requested once the player has started at least one race.
			// Otherwise the offer stays null and the availability stays NotSet, so no analytics
			// event is recorded.
			var playerHasStartedAnyRace = GameDb.Instance.HasStartedAtLeastOneRace();
			var adAvailabilityType = AdOffers.AvailabilityType.NotSet;
			var adOfferOrNull = playerHasStartedAnyRace ? AdOffers.TryGetVideoAdOffer_CallOnBackgroundThread(enforceMinRacesSinceLastAd: true, allowExtraRewardIfCloseToBuyingNextCar: true, availabilityType: out adAvailabilityType) : null; 
			return new {
				playerDriver = GameDb.Instance.LoadPlayerDriver(),
				allModelPaintStates = GameDb.Instance.LoadCarModelPaintStates(),
				unlockedCarSkus = GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Car).ToDictionary(x => x.ItemSku, x => x.ItemSku),
				playerCoinBalance = GameDb.Instance.GetCoinsBalance(),
				adOfferOrNull = adOfferOrNull,
				adAvailabilityType = adAvailabilityType
			};
		}, data => {
			playerDriverGuid = data.playerDriver.DriverGuid;

			playerCoinBalanceForDisplayOnly = data.playerCoinBalance;
			availabileVideoAd = data.adOfferOrNull;
			// Analytics gets "offered" when an offer exists and "nofill" only when the ad service
			// failed to fill. Other reasons for having no offer record nothing.
			if(availabileVideoAd != null)
			{
				AnalyticsService.RecordVideoAdAction(playerDriverGuid, "prerace", "offered", null, availabileVideoAd);
			}
			else if(data.adAvailabilityType == AdOffers.AvailabilityType.NotAvailableBecauseAdServiceFailedToFill)
			{
				AnalyticsService.RecordVideoAdAction(playerDriverGuid, "prerace", "nofill", null, null);
			}
			
			for(int i = 0; i < mainMenuScenePreparer.SelectableCarInstances.Count; i++)
			{
				var carShifter = mainMenuScenePreparer.SelectableCarInstances[i];

				//Upon first showing, update mesh colors as necessary when MainMenuScenePreparer hasn't spawned the current car in a random paint
				var carCode = carShifter.Car.CarCode;
				var carModel = carCode.Model;
				var carModelPrefabName = carModel.PrefabName;
				if(data.allModelPaintStates.ContainsKey(carModelPrefabName))
				{
					var carPainter = carShifter.CarPainter;
					var correctPaintState = data.allModelPaintStates[carModelPrefabName];
					// The mesh colours are rebuilt only when the stored paint looks different from
					// the current one, so cars that already match are left alone.
					if(!carPainter.PaintStyle.AppearsIdenticalTo(correctPaintState))
					{
						carPainter.PaintStyle = correctPaintState;
						carPainter.UpdateMeshColor();
					}
				}

				//Also need to update unlocked state, which might have changed due to the purchase, or from mucking about in the paint window
				{
					var carSku = carShifter.Car.CarCode.Model.UnlockableItemSkuOrNull;
					// A model with no unlockable SKU always counts as unlocked. Otherwise it is
					// unlocked only if its SKU appears in the DB's unlocked car items.
					carShifter.IsUnlocked = ((carSku == null) || data.unlockedCarSkus.ContainsKey(carSku));
				}
			}
		});
	}

	/// <summary>
	/// Resets per-visit state, selects the scene's current player car and sizes the scroll range
	/// around it. It then chooses between three openings: an auto-scroll back to an unlocked car,
	/// an auto-scroll forward to an affordable-with-ad locked car, or the normal info panel with an
	/// optional special offer overlay.
	/// </summary>
	public override void OnShow()
	{
		hasJustUnlockedNewCar = false;
		nextLockedCarPanelPositionOffset = 0;
		ScrollRect.enabled = true;
		shownAtTimeUnscaled = Time.unscaledTime;
		StartNextRaceButton.interactable = true;

		var spawnedModels = mainMenuScenePreparer.SelectableCarInstances;
		selectedCarIndex = spawnedModels.FindIndex(c => c.Car == sceneSetup.PlayerCar);
		UpdateSelectableCarsActivation(activateCountOnEitherSide: NumCarsOnEitherSide);
		// Passing true places the scroll exactly on the selected car, e.g. selected 2 of max 4
		// gives normalized position 0.5.
		RestrictScrollingToDesiredRangeOfCars(true);

		//Determine unlock state
		if(!SelectedCar.IsUnlocked)
		{
			//Current car is locked - scroll to left-most unlocked one upon entry
			BackgroundWorker.Instance.CallbackOnForegroundThreadAfterDelay(() => {
				DoAutoScrollToIndex(GetMaxUnlockedCarIndex());
			}, 2f);
			UpdateSelectedCarInfoPanelContents(show: false);
		}
		else
		{
			var firstLockedCarIndex = spawnedModels.FirstIndex(c => !c.IsUnlocked);
			// Jumps ahead only when the first locked car is at index 3 or later and the player
			// could afford it by watching the offered ad, e.g. price 1000, balance 800, reward
			// 250.
			if(firstLockedCarIndex >= 3 && CouldBuyCarIfAcceptedVideoAdOffer(spawnedModels[firstLockedCarIndex]))
			{
				//Current car is unlocked, but the next one is minimum three along,
				//and also where can buy it immediately if one willing to watch ad

				//Scroll to that next locked car thats beyond where we were originailly
				BackgroundWorker.Instance.CallbackOnForegroundThreadAfterDelay(() => {
					DoAutoScrollToIndex(firstLockedCarIndex);
				}, 2f);
				UpdateSelectedCarInfoPanelContents(show: false);
			}
			else
			{
				UpdateSelectedCarInfoPanelContents(show: true);

				//Just show a special offer over the top?
				var nextLockedCarModel = (firstLockedCarIndex >= 0) ? spawnedModels[firstLockedCarIndex].Car.CarCode.Model : null;
				int playerRaceLevel;
				if(nextLockedCarModel != null
					&& global::CarSpecialOfferOverlay.ShouldShowCarSpecialOffer(nextLockedCarModel, playerCoinBalanceForDisplayOnly, nextRaceGlobalMultiplayerLeagueSummaryOrNull, out playerRaceLevel)
				  )
				{
					CarSpecialOfferOverlay.Show(
						playerDriverGuid,
						nextLockedCarModel,
						playerCoinBalanceForDisplayOnly,
						(nextRaceGlobalMultiplayerLeagueSummaryOrNull == null) ? 0 : nextRaceGlobalMultiplayerLeagueSummaryOrNull.LevelNumber,
						playerRaceLevel,
						BuyCarNow
					);
				}
			}
		}
	}

	/// <summary>
	/// The DB record is checked first. Throws when neither race description is set.
	/// </summary>
	private TrackInfo GetNextRaceTrackInfo()
	{
		if(nextRaceWithDbRecord != null)
			return nextRaceWithDbRecord.Track;
		if(nextRaceWithAdHocData != null)
			return nextRaceWithAdHocData.Track;
		throw new InvalidOperationException("Should not happen - on PreRaceCarSelection with no 'next race' data.");
	}

	/// <summary>
	/// Resizes the scroll content so the scroll range covers cars 0 to maxAllowedScrollToCarIndex.
	/// Example: viewport 1000, max index 3 gives content width 1000 × (1 + 3 × 0.65) = 2950, which
	/// is 650 per car. Without a reset it keeps the same pixel offset: at 1300 px, a range change
	/// from 3 to 4 cars moves normalized 0.667 to 0.5, which stays on car 2.
	/// </summary>
	private void RestrictScrollingToDesiredRangeOfCars(bool resetPosition)
	{
		// Example: last unlocked index 2 with selection 1 gives clamp(3, 1, count − 1) = 3, so one
		// locked car can be scrolled to. If the selection is already at locked car 4, the range
		// stretches to 4.
		maxAllowedScrollToCarIndex = Mathf.Clamp(GetMaxUnlockedCarIndex() + 1, selectedCarIndex.GetValueOrDefault(), mainMenuScenePreparer.SelectableCarInstances.Count - 1);

		var viewportWidth = scrollRectViewportTransform.rect.width;
		// Reads the pixel offset before the resize, because the normalized position means a
		// different pixel offset once the content width changes.
		var origScrollPixelPosition = (scrollRectContentTransform.sizeDelta.x - viewportWidth) * ScrollRect.horizontalNormalizedPosition;
		scrollRectContentTransform.sizeDelta = new Vector2(viewportWidth * (1f + maxAllowedScrollToCarIndex * GapBetweenCarsDragProportionOfScreen), 1f);
		if(resetPosition)
			ScrollRect.horizontalNormalizedPosition = (float) selectedCarIndex.Value / maxAllowedScrollToCarIndex;
		else
		{
			// When the content is no wider than the viewport there is no scroll range, so the
			// position is set to 0 instead of dividing by zero or a negative width.
			if(scrollRectContentTransform.sizeDelta.x > viewportWidth)
				ScrollRect.horizontalNormalizedPosition = origScrollPixelPosition / (scrollRectContentTransform.sizeDelta.x - viewportWidth);
			else
				ScrollRect.horizontalNormalizedPosition = 0f;
		}
	}

	/// <summary>
	/// Index of the right-most unlocked car, using FindLastIndex's −1 when no car is unlocked.
	/// </summary>
	private int GetMaxUnlockedCarIndex()
	{
		return mainMenuScenePreparer.SelectableCarInstances.FindLastIndex(x => x.IsUnlocked);
	}

	/// <summary>
	/// Enters paint mode. Items that have a CanvasGroup fade out over 0.3 s and are deactivated
	/// when the fade ends. Items without one are deactivated at once. The next-locked-car panel
	/// slides aside and the camera tilts up.
	/// </summary>
	public void OnShowPaintClicked()
	{
		//Fade out stuff on bottom
		for(int i = 0; i < ItemsToHideWhenInPaintMode.Length; i++)
		{
			var itemToHide = ItemsToHideWhenInPaintMode[i];
			var canvasGroup = itemToHide.GetComponent< CanvasGroup >();
			if(canvasGroup != null)
				StartCoroutine(AnimationUtils.CrossfadeAlpha(canvasGroup, targetAlpha: 0f, duration: 0.3f, completedCallback:() => itemToHide.gameObject.SetActive(false) ));
			else
				itemToHide.gameObject.SetActive(false);
		}

		// Painting can spend coins, so when the picker finishes hiding, the balance is reloaded
		// from the DB and animated in. The result is dropped if the pane has exited by then.
		PaintPicker.Show(onHidePaintPickerFinished: () => {
			//Read latest of coins balance from DB as this may have updated as player bought paints
			BackgroundWorker.Instance.ExecuteBackgroundTask(() => GameDb.Instance.GetCoinsBalance(), OnCoinBalanceChanged, discardResultWhen: this.ExitEvent);
		});

		HidePaintButton.gameObject.SetActive(true);
		ShowPaintButton.gameObject.SetActive(false);
		TransitionNextLockedCarPanelPosition(false);
		CameraSwitcher.CurrentMode = global::CameraSwitcher.CameraMode.SlowMoInFrontTiltUp;
	}

	/// <summary>
	/// Leaves paint mode by reversing OnShowPaintClicked. Items are reactivated before their
	/// fade-in so the coroutine runs on an active object. The paint button returns only for an
	/// unlocked car.
	/// </summary>
	public void OnExitPaintClicked()
	{
		//Fade stuff back in on bottom
		for(int i = 0; i < ItemsToHideWhenInPaintMode.Length; i++)
		{
			var itemToHide = ItemsToHideWhenInPaintMode[i];
			itemToHide.gameObject.SetActive(true);

			var canvasGroup = itemToHide.GetComponent< CanvasGroup >();
			if(canvasGroup != null)
				StartCoroutine(AnimationUtils.CrossfadeAlpha(canvasGroup, 1f, 0.3f));
		}

		PaintPicker.Hide();
		HidePaintButton.gameObject.SetActive(false);
		ShowPaintButton.gameObject.SetActive(SelectedCar.IsUnlocked);
		TransitionNextLockedCarPanelPosition(true);

		CameraSwitcher.CurrentMode = global::CameraSwitcher.CameraMode.SlowMoInFront;

		// After a purchase, closing the paint picker starts the race straight away.
		if(hasJustUnlockedNewCar)
			OnStartRaceClicked();
	}

	/// <summary>
	/// Takes the current offer and clears the field at once, so further clicks do nothing and the
	/// panels stop showing that offer. The button stays disabled for 0.75 s. After that the panel
	/// is rebuilt without the offer and the ad is played. Only a successful result animates the new
	/// balance in.
	/// </summary>
	public void OnWatchVideoAdClicked(Button buttonClicked)
	{
		if(availabileVideoAd != null)
		{
			var offerSnapshot = availabileVideoAd;
			availabileVideoAd = null;
			AnalyticsService.RecordVideoAdAction(playerDriverGuid, "prerace", "accepted", null, offerSnapshot);

			buttonClicked.interactable = false;
			BackgroundWorker.Instance.CallbackOnForegroundThreadAfterDelay(() => {
				//Prevents multi-clicks
				buttonClicked.interactable = true;

				UpdateSelectedCarInfoPanelContents(show: true);

				AdOffers.WatchVideoAdNow_CallOnForegroundThread("prerace", playerDriverGuid, offerSnapshot, (result) => {

					//Video finished and player was rewarded.
					//Update their balance

					if(result.Success)
						OnCoinBalanceChanged(result.NewCoinBalance);
				});
			}, 0.75f);
		}
	}

	/// <summary>
	/// Animates nextLockedCarPanelPositionOffset over 0.5 s with cubic easing: from 2 to 0 when
	/// becoming visible, and from 0 to 2 when hiding.
	/// </summary>
	private void TransitionNextLockedCarPanelPosition(bool visible)
	{
		StartCoroutine(AnimationUtils.Tween01(
			duration: 0.5f,
			frameCallback: (val) => {
				nextLockedCarPanelPositionOffset = 2f * (visible ? 1f - val : val);
			},
			tweening: new AnimationUtils.Tweening(AnimationUtils.easeInOutCubic)
		));
	}

	/// <summary>
	/// Builds a car code from the selected car's model and its current paint, so any repaint made
	/// on this screen is carried into the race. Throws when there is no selection.
	/// </summary>
	private CarCode GetSelectedCarCode()
	{
		if(selectedCarIndex != null)
		{
			var chosenCar = mainMenuScenePreparer.SelectableCarInstances[selectedCarIndex.Value];
			return new CarCode(chosenCar.Car.CarCode.Model, chosenCar.CarPainter.PaintStyle);
		}
		throw new InvalidOperationException("Can't GetSelectedCarCode because selectedCarIndex has no value");
	}

	/// <summary>
	/// Runs every frame while a car is selected. It updates the selection from the scroll position,
	/// places and fades each active car around the view centre, keeps the info panels beside the
	/// selected car, applies the clickstop pull and eases the start button towards its target
	/// position.
	/// </summary>
	void LateUpdate()
	{
		if(selectedCarIndex == null)
			return;

		//Set each car's position to normal
		var unclampedViewTargetCarIndex = ScrollRect.horizontalNormalizedPosition * maxAllowedScrollToCarIndex;
		var newSelectedCarIndex = Mathf.RoundToInt(unclampedViewTargetCarIndex);
		if(newSelectedCarIndex != selectedCarIndex && newSelectedCarIndex >= 0 && newSelectedCarIndex < mainMenuScenePreparer.SelectableCarInstances.Count)
			UpdateSelection(newSelectedCarIndex);

		// 0 until 1.5 s after showing, then rising linearly to 1 at 2.5 s. It delays and then
		// fades in the cars beside the selected one.
		var earlyAppearanceProgress = Mathf.InverseLerp(1.5f, 2.5f, Time.unscaledTime - shownAtTimeUnscaled);

		var spawnedModels = mainMenuScenePreparer.SelectableCarInstances;
		for(int i = 0; i < spawnedModels.Count; i++)
		{
			var car = spawnedModels[i];
			if(car.Car.gameObject.activeSelf == false)
				continue;

			var diffToCenter = i - unclampedViewTargetCarIndex;
			var absDiffToCenter = Mathf.Abs(diffToCenter);
			// Fades linearly with distance from centre: 1 at the centre, 0.5 one car away, 0 two
			// cars away. The smoothstep remap flattens the curve around 0, 0.5 and 1, e.g. 0.75
			// stays 0.75 but 0.55 maps to 0.5. Fades therefore settle on those levels near
			// whole-car positions.
			var alpha01 = (1f - (absDiffToCenter / 2f));
			var alpha01WithSnap = (alpha01 < 0.5) ? Mathf.SmoothStep(0, 0.5f, 0.5f + (2.4f * (alpha01 - 0.25f))) : Mathf.SmoothStep(0.5f, 1, 0.5f + (2.4f * (alpha01 - 0.75f)));

			//Don't fade in selected car
			if(i != selectedCarIndex)
				alpha01WithSnap *= earlyAppearanceProgress;
			
			car.MeshShiftRelativeToScenePlayerCar = Vector3.right * GapBetweenCarsInMetres * diffToCenter;
			car.Car.TransparencyManager.SetAlpha(alpha01WithSnap);
			car.RunPerFrameUpdate();

			if(i == selectedCarIndex)
			{
				// Doubles the distance to the centre so that half a car of scroll becomes ±1 of
				// panel offset.
				var curDiffWorldSpace = diffToCenter * 2f;
				if(SelectedCarInfoPanel.activeSelf)
					UpdateSelectedCarInfoPanelPosition(curDiffWorldSpace);
				if(NextLockedCarPanel.isActiveAndEnabled)
					NextLockedCarPanel.UpdatePosition(curDiffWorldSpace + nextLockedCarPanelPositionOffset);
			}
		}

		ApplyForceTowardsScrollRectClickstops();

		//Button position transition from locked mode to unlocked mode
		var targetButtonPos = origStartNextRaceButtonPos - (Vector2.up * unlockedCarActionButtonsTargetOffset);
		// ExpTween with a 0.1 s half-life moves the button towards its target each frame. The
		// helper below skips writes of tiny moves.
		SetAnchoredPosUnlessCloseAlready(startNextRaceButtonRectTransform, ExpTween.Next(startNextRaceButtonRectTransform.anchoredPosition, targetButtonPos, Time.unscaledDeltaTime, 0.1f));
	}

	/// <summary>
	/// Writes the position only if it would move by more than about 0.22 units (squared distance
	/// 0.05), so the UI is not rebuilt for movements too small to see.
	/// </summary>
	private static void SetAnchoredPosUnlessCloseAlready(RectTransform rectTrans, Vector2 newAnchoredPosition)
	{
		if((rectTrans.anchoredPosition - newAnchoredPosition).sqrMagnitude > 0.05f)
			rectTrans.anchoredPosition = newAnchoredPosition;
	}

	/// <summary>
	/// Activates the cars around the new selection. Unless an auto-scroll is passing through this
	/// car, it also refreshes the info panels, the paint picker and the start button. An unlocked
	/// car is stored as the menu's current car, and landing on a locked car closes paint mode.
	/// </summary>
	private void UpdateSelection(int newSelectedCarIndex)
	{
		selectedCarIndex = newSelectedCarIndex;
		UpdateSelectableCarsActivation(activateCountOnEitherSide: NumCarsOnEitherSide);

		var autoScrollOngoing = autoScrollToIndex != null && autoScrollToIndex.Value != newSelectedCarIndex;
		if(autoScrollOngoing)
			return;	//Avoids panning chaos between cars with no locked car showing

		//Update selected car info panel
		UpdateSelectedCarInfoPanelContents(show: true);
		PaintPicker.OnSelectedCarChanged();

		//Also, update enabled state of Start Race button and position of fixed-position top buttons panel
		var car = SelectedCar;
		// The target offset changes only when the button's interactable state flips. This is the
		// point where the button starts sliding between its unlocked and locked positions.
		var buttonInteractiveStateNeedsUpdating = (StartNextRaceButton.interactable != car.IsUnlocked);
		if(buttonInteractiveStateNeedsUpdating)
		{
			StartNextRaceButton.interactable = car.IsUnlocked;
			unlockedCarActionButtonsTargetOffset = (car.IsUnlocked ? 0 : 60);
		}

		//Also broadcast it as the player's current car to tell the rest of the menu. Only valid choices please.
		if(car.IsUnlocked)
			UnityPrefs.SetCurrentCarCodeForMenu(GetSelectedCarCode());
		else if(HidePaintButton.gameObject.activeSelf)
			OnExitPaintClicked();
	}

	/// <summary>
	/// A car can be bought only if it is locked and within the scrollable range, which reaches at
	/// most one car past the last unlocked car.
	/// </summary>
	private bool CarIsPurchasable(CarWithMeshesShifter car)
	{
		var carIndex = mainMenuScenePreparer.SelectableCarInstances.IndexOf(car);
		return (!car.IsUnlocked && (carIndex <= maxAllowedScrollToCarIndex));
	}

	/// <summary>
	/// True only for a purchasable car that the player cannot afford now but could afford after
	/// adding the ad reward, and only while the right-bubble offer has not been declined. The
	/// &amp;&amp; chain reads the price only for purchasable cars.
	/// </summary>
	private bool CouldBuyCarIfAcceptedVideoAdOffer(CarWithMeshesShifter car)
	{
		var carModel = car.Car.CarCode.Model;
		var purchasable = CarIsPurchasable(car);
		var canAfford = purchasable && (playerCoinBalanceForDisplayOnly >= carModel.UnlockPriceCoins.Value);
		var couldIfHadVideoAd = purchasable && (availabileVideoAd != null) && (playerCoinBalanceForDisplayOnly + availabileVideoAd.RewardCoins.Value >= carModel.UnlockPriceCoins.Value);
		return allowRightBubbleSpecialOffer && purchasable && !canAfford && couldIfHadVideoAd;
	}

	/// <summary>
	/// Hides both info panels, or shows either the right bubble's watch-ad offer or the normal top
	/// bubble with the buy panel and paint button. When the selected car is unlocked and no
	/// purchase has just happened, it also shows the next car's panel if that car is locked.
	/// </summary>
	private void UpdateSelectedCarInfoPanelContents(bool show)
	{
		if(!show)
		{
			SelectedCarInfoPanel.SetActive(false);
			NextLockedCarPanel.Hide();
		}
		else
		{
			SelectedCarInfoPanel.SetActive(true);

			var car = SelectedCar;
			var carModel = car.Car.CarCode.Model;

			if(CouldBuyCarIfAcceptedVideoAdOffer(car))
			{
				//Special offer - 'watch video ad and you'd have enough'

				SelectedCarInfo_TopBubble.SetActive(false);
				SelectedCarInfo_RightBubble.SetActive(true);

				RightBubble_CarName.text = string.Format(SelectedCarTextFormat, carModel.ManufacturerName, carModel.DisplayName);
				RightBubble_CarPrice.text = carModel.UnlockPriceCoins.Value.ToString();
				RightBubble_PlayerCoinsBalance.text = playerCoinBalanceForDisplayOnly.ToString();
				RightBubble_AdOfferRewardAmount.text = availabileVideoAd.RewardCoins.Value.ToString();
				RightBubble_WatchVideoAdButton.interactable = true;
			}
			else
			{
				//Normal

				SelectedCarInfo_TopBubble.SetActive(true);
				SelectedCarInfo_RightBubble.SetActive(false);

				SelectedCarText.text = string.Format(SelectedCarTextFormat, carModel.ManufacturerName, carModel.DisplayName);

				if(!CarIsPurchasable(car))
					BuyCarPanel.Hide();
				else
					BuyCarPanel.UpdateAndShow(carModel, playerCoinBalanceForDisplayOnly, availabileVideoAd, BuyCarNow, OnCoinBalanceChanged);

				// The paint button is hidden while the picker is open and right after a purchase,
				// because paint mode is opened from there anyway.
				ShowPaintButton.gameObject.SetActive(car.IsUnlocked && !PaintPicker.isActiveAndEnabled && !hasJustUnlockedNewCar);
			}

			//Next locked car
			if(car.IsUnlocked && !hasJustUnlockedNewCar)
			{
				var nextCarIndex = selectedCarIndex.Value + 1;
				var spawnedCarModels = mainMenuScenePreparer.SelectableCarInstances;
				if(nextCarIndex < spawnedCarModels.Count)
				{
					var nextCar = spawnedCarModels[nextCarIndex];
					if(nextCar.IsUnlocked)
						NextLockedCarPanel.Hide();
					else
						NextLockedCarPanel.UpdateAndShow(nextCar.Car.CarCode.Model, playerCoinBalanceForDisplayOnly, availabileVideoAd, OnReadyToBuyNextCarClicked, OnCoinBalanceChanged);
				}
				else
					NextLockedCarPanel.Hide();
			}
			else
				NextLockedCarPanel.Hide();
		}
	}

	/// <summary>
	/// Goes through OnWatchVideoAdClicked with the right bubble's own button so that button is the
	/// one disabled against repeat clicks.
	/// </summary>
	public void OnRightBubbleWatchVideoClicked()
	{
		OnWatchVideoAdClicked(RightBubble_WatchVideoAdButton);
	}

	/// <summary>
	/// Declining turns the offer off for this visit and scrolls back to the nearest unlocked car at
	/// or left of the selection.
	/// </summary>
	public void OnRightBubbleNoThanksClicked()
	{
		allowRightBubbleSpecialOffer = false;
		AutoScrollToUnlockedCar();
	}

	/// <summary>
	/// Spends coins on a background thread through a DB call that checks the balance itself. On
	/// success it plays the unlock sound, updates the UI, starts syncing unlocked items and resets
	/// the races-since-last-purchase counter. A model with no SKU is ignored.
	/// </summary>
	private void BuyCarNow(CarModel carModel, int purchasePrice)
	{
		var sku = carModel.UnlockableItemSkuOrNull;
		if(sku == null)
			return;

		BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			var transactionSucceeded = GameDb.Instance.TryMarkItemAsUnlockedViaSpendingCoinsIfCanAfford(sku, priceCoins: purchasePrice, reasonForAnalytics: UnlockReasonForAnalytics.SpentCoins);
			return transactionSucceeded;
		}, transactionSucceeded => {
			if(transactionSucceeded)
			{
				ButtonSounds.PlayUnlockedWithCoinsSound();
				UpdateUIAfterCarPurchaseSucceeded(carModel);
				UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();
				UnityPrefs.NumRacesStartedSinceLastBoughtCar = 0;
			}
			else
				Debug.LogError("OnBuyCarClicked transaction failed. This should not happen, because the player is not granted the option to buy the car unless they can afford it.");
		});
	}

	/// <summary>
	/// Places the panel 110 units per unit of offset to the side, turned −22° per unit around the
	/// vertical axis. Alpha is 1 − √|offset|, e.g. 0.25 gives 0.5, with offsets under 0.03 shown
	/// fully opaque. The move and turn are skipped for changes under 0.5 units.
	/// </summary>
	private void UpdateSelectedCarInfoPanelPosition(float offsetMinusOneToPlusOne)
	{
		const float HorizontalSeparationOffCentre = 110.0f;
		var newAnchoredPosX = HorizontalSeparationOffCentre * offsetMinusOneToPlusOne;
		var origAnchoredPosX = selectedCarInfoPanelRectTransform.anchoredPosition.x;
		if(Mathf.Abs(newAnchoredPosX - origAnchoredPosX) > 0.5f)
		{
			selectedCarInfoPanelRectTransform.anchoredPosition = new Vector2(newAnchoredPosX, selectedCarInfoPanelRectTransform.anchoredPosition.y);
			selectedCarInfoPanelRectTransform.localRotation = Quaternion.Euler(0f, (-22f * offsetMinusOneToPlusOne), 0f);
		}
		var absOffset01 = Mathf.Abs(offsetMinusOneToPlusOne);
		selectedCarInfoPanelCanvasGroup.alpha = (absOffset01 < 0.03) ? 1f : 1f - Mathf.Sqrt(absOffset01);
	}

	/// <summary>
	/// Marks the bought model's car as unlocked and sets hasJustUnlockedNewCar, then opens paint
	/// mode. If the bought car is the selected one, scrolling is turned off and the panels are
	/// refreshed in place. Otherwise the view auto-scrolls to it, and scrolling is turned off once
	/// it comes to rest.
	/// </summary>
	private void UpdateUIAfterCarPurchaseSucceeded(CarModel carModel)
	{
		//Set all on list to unlocked, as all above in list are unlocked when one is bought
		var index = mainMenuScenePreparer.SelectableCarInstances.FirstIndex(c => c.Car.CarCode.Model == carModel);
		var carWithShifter = mainMenuScenePreparer.SelectableCarInstances[index];
		carWithShifter.IsUnlocked = true;
		hasJustUnlockedNewCar = true;

		if(selectedCarIndex != null && selectedCarIndex.Value == index)
		{
			//Our selected car is the one we bought - switch to showing that
			ScrollRect.enabled = false;
			UpdateSelection(index);
		}
		else
		{
			//We chose to buy a car we hadn't been looking at, so scroll that
			//one into view in order to gain attention
			DoAutoScrollToIndex(index);
		}

		OnShowPaintClicked();
	}

	/// <summary>
	/// Animates the shown balance from the old value to the new one over 2 s with ease-out, e.g.
	/// 100 to 300 shows 200 at tween value 0.5. Each frame it calls UpdateSelection so that prices,
	/// affordability and offers follow the counting balance.
	/// </summary>
	private void OnCoinBalanceChanged(int newBalance)
	{
		var oldBalance = playerCoinBalanceForDisplayOnly;
		StartCoroutine(AnimationUtils.Tween01(duration: 2.0f, frameCallback: t => {
			playerCoinBalanceForDisplayOnly = Mathf.RoundToInt(Mathf.Lerp(oldBalance, newBalance, t));
			if(selectedCarIndex != null)
				UpdateSelection(selectedCarIndex.Value);
		}, tweening: new AnimationUtils.Tweening(AnimationUtils.easeOutCubic)));
	}

	/// <summary>
	/// Auto-scrolls one car right, but never past the allowed range.
	/// </summary>
	private void OnReadyToBuyNextCarClicked()
	{
		if(selectedCarIndex != null)
		{
			if(selectedCarIndex.Value < maxAllowedScrollToCarIndex)
				DoAutoScrollToIndex(selectedCarIndex.Value + 1);
		}
	}

	//This gives the effect of some gravity towards nice 'stop' positions. It overrides the momentum of ScrollRect's so that the camera doesn't just sail across to the 5th locked car or whatever.
	private void ApplyForceTowardsScrollRectClickstops()
	{
		// Scrollable width in pixels. With a single allowed car there is nothing to scroll, so no
		// force is applied.
		var maxX = scrollRectContentTransform.rect.width - scrollRectViewportTransform.rect.width;
		if(maxX <= 0f)
			return;

		var curX = ScrollRect.horizontalNormalizedPosition;
		var curXReal = curX * maxX;
		var curVelocityX = ScrollRect.velocity.x;
		var curPositionForScrollbarStopsAsFractional = (curX * (float)maxAllowedScrollToCarIndex);
		// Example: fractional index 2.04 is 0.04 from stop 2, and 2.6 is 0.4 from stop 3.
		var curPositionFractionalPart = Mathf.Abs(curPositionForScrollbarStopsAsFractional - Mathf.Round(curPositionForScrollbarStopsAsFractional));	//i.e. how far are we from the nearest 'clickstop'

		//Where does the player want to get to?
		float whereTheyWantToGoLeftToRightFraction;
		var strongerAttraction = false;
		if(autoScrollToIndex != null)
		{
			whereTheyWantToGoLeftToRightFraction = autoScrollToIndex.Value;

			// The auto-scroll ends only once its target is selected and the scroll has nearly
			// stopped. The range is then resized without moving the view. After a purchase the
			// ScrollRect stays disabled from then on.
			if(selectedCarIndex.Value == autoScrollToIndex.Value)
			{
				//Come to a halt
				if(Mathf.Abs(ScrollRect.velocity.x) < 0.2f)
				{
					autoScrollToIndex = null;
					RestrictScrollingToDesiredRangeOfCars(false);
					if(hasJustUnlockedNewCar)
						ScrollRect.enabled = false;	//Disable the ScrollRect, preventing player dragging more than couple cars and then reaching a 'full' forbidden locked car
				}
			}
			else
			{
				//Go to autoScrollTarget - moving towards this already since the initial auto-scroll call
				if(Mathf.Abs(selectedCarIndex.Value - autoScrollToIndex.Value) > 2)
					strongerAttraction = true;	//Attract over shorter time
			}
		}
		else if(curPositionFractionalPart < 0.1f)
		{
			//Prevent fractional rounding, not so when you're nearly half way between two cars unless automatically scrolling
			whereTheyWantToGoLeftToRightFraction = Mathf.Round(curX * maxAllowedScrollToCarIndex);
		}
		else
		{
			//Left to right flick?
			whereTheyWantToGoLeftToRightFraction = (curVelocityX < 0f) ? Mathf.Ceil(curX * maxAllowedScrollToCarIndex) : Mathf.Floor(curX * maxAllowedScrollToCarIndex);
		}

		//Convert that to an x pos
		whereTheyWantToGoLeftToRightFraction = maxX * Mathf.Clamp01(whereTheyWantToGoLeftToRightFraction / ((float) maxAllowedScrollToCarIndex));

		//Expediate Tweening towards newX
		var origXDiffFromDesired = whereTheyWantToGoLeftToRightFraction - curXReal;
		var attractionHalfLife = strongerAttraction ? ScrollbarClickstopAttractionHalfLife * 3f : ScrollbarClickstopAttractionHalfLife;
		var newXDiffFromDesired = ExpTween.Next(origXDiffFromDesired, 0f, Time.unscaledDeltaTime, halfLifeTime: attractionHalfLife);
		// The pixel step that a half-life approach to the stop would take this frame. Dividing by
		// the frame time gives the velocity that produces that step, and the ScrollRect's own
		// velocity is eased towards it instead of being replaced.
		var newXForce = (newXDiffFromDesired - origXDiffFromDesired);

		var newVelocityX = newXForce / Time.unscaledDeltaTime;
		ScrollRect.velocity = new Vector2(ExpTween.Next(ScrollRect.velocity.x, newVelocityX, Time.unscaledDeltaTime, ScrollbarSpeedCorrectionHalfLife), 0f);
	}

	/// <summary>
	/// Handles taps in the drag area, not drags. A tap on the left 30% of the screen moves one car
	/// left, and a tap on the right 30% moves one car right within the allowed range. The middle
	/// does nothing.
	/// </summary>
	public void OnDragZoneClicked(UnityEngine.EventSystems.BaseEventData baseEvent)
	{
		var pointerEvent = baseEvent as UnityEngine.EventSystems.PointerEventData;
		if(pointerEvent != null && (!pointerEvent.dragging))
		{
			if(selectedCarIndex != null)
			{
				var pressX01 = pointerEvent.pressPosition.x / Screen.width;
				if(pressX01 < 0.3f)
				{
					if(selectedCarIndex != null && selectedCarIndex.Value > 0)
						DoAutoScrollToIndex(selectedCarIndex.Value - 1);
				}
				else if(pressX01 > 0.7f)
				{
					if(selectedCarIndex != null && selectedCarIndex.Value < maxAllowedScrollToCarIndex)
						DoAutoScrollToIndex(selectedCarIndex.Value + 1);
				}
			}
		}
	}

	/// <summary>
	/// Sets the target that ApplyForceTowardsScrollRectClickstops aims at. It also nudges the
	/// normalized position off its exact ends at 0 and 1.
	/// </summary>
	private void DoAutoScrollToIndex(int carIndex)
	{
		autoScrollToIndex = carIndex;

		//Kick off auto-scroll
		if(autoScrollToIndex != null)
			ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.0001f, 0.9999f);
	}

	/// <summary>
	/// Goes back to the stored pane, or to the game mode pane when none is stored. This happens
	/// only if the selected car is unlocked. Otherwise the validation has already started an
	/// auto-scroll to an unlocked car and the pane stays open.
	/// </summary>
	public void OnBackClicked()
	{
		var pane = onBackReturnToPane ?? MenuManager.Panes.Pane_GameMode;
		if(ValidateSelectionAndPrepareToExitPane())
		{
			MenuManager.ShowPane(pane);
			onBackReturnToPane = null;
			nextRaceWithDbRecord = null;
			nextRaceWithAdHocData = null;
		}
	}

	public void OnStartRaceClicked()
	{
		//Race
		if(nextRaceWithDbRecord != null || nextRaceWithAdHocData != null)
		{
			// Read before validation, because ValidateSelectionAndPrepareToExitPane sets
			// selectedCarIndex to null.
			var chosenCarCode = GetSelectedCarCode();
			if(!ValidateSelectionAndPrepareToExitPane())
				return;

			if(nextRaceWithDbRecord != null)
				RaceStartingPane.StartRace(nextRaceWithDbRecord, nextRaceCareerLeagueInfoOrNull, nextRaceGlobalMultiplayerLeagueSummaryOrNull);
			else
			{
				//Use users' chosen car in place of PC's default car if haven't got a DB record to pull it from
				var playerDriverIndex = nextRaceWithAdHocData.Drivers.FirstIndex(x => x.Driver is PcDriver);
				if(playerDriverIndex >= 0)
				{
					var driverWithGridPos = nextRaceWithAdHocData.Drivers[playerDriverIndex];
					driverWithGridPos.CarCode = chosenCarCode;
					nextRaceWithAdHocData.Drivers[playerDriverIndex] = driverWithGridPos;
				}

				//Start ad hoc race
				RaceStartingPane.StartRace(nextRaceWithAdHocData);
			}

			onBackReturnToPane = null;
			nextRaceWithDbRecord = null;

			//Disable further button clicking (reset on enable when returning from race)
			StartNextRaceButton.interactable = false;
		}
	}

	/// <summary>
	/// For an unlocked selection, it sets the car straight and fully opaque, makes it the scene's
	/// player car, resets its controller and points the dolly camera at it. It then clears the
	/// selection and any auto-scroll and restores the earlier camera mode before returning true.
	/// For a locked selection it starts an auto-scroll back to an unlocked car and returns false.
	/// </summary>
	private bool ValidateSelectionAndPrepareToExitPane()
	{
		var carToUse = mainMenuScenePreparer.SelectableCarInstances[selectedCarIndex.Value];
		if(carToUse.IsUnlocked)
		{
			//Update scene camera to follow this car during the race
			carToUse.MeshShiftRelativeToScenePlayerCar = Vector3.zero;
			carToUse.Car.TransparencyManager.SetAlpha(1f);
			carToUse.RunPerFrameUpdate();
			sceneSetup.PlayerCar = carToUse.Car;

			//Reposition to starting position to get a total 'respawn'
			sceneSetup.PlayerCar.CarController.Reset();

			//Point the dolly camera at the chosen car
			var dollyCam = FindObjectOfType< DollyCam >();
			dollyCam.UpdateTargetObject(sceneSetup.PlayerCar.transform);
			selectedCarIndex = null;

			autoScrollToIndex = null;

			CameraSwitcher.CurrentMode = prevCameraMode;

			return true;
		}
		else
		{
			AutoScrollToUnlockedCar();
			return false;
		}
	}

	/// <summary>
	/// Walks left from the selection to the first unlocked car. If no unlocked car is found it
	/// stops at index 0, even when that car is locked.
	/// </summary>
	private void AutoScrollToUnlockedCar()
	{
		var spawnedModels = mainMenuScenePreparer.SelectableCarInstances;
		var newIndex = selectedCarIndex.Value;
		while(newIndex > 0 && !spawnedModels[newIndex].IsUnlocked)
			newIndex--;
		
		DoAutoScrollToIndex(newIndex);
	}

	protected override void OnExitWillOccur()
	{
		//Ensure all cars are deactivated, so that when we place them in the paint picker, we don't see the wrong paint in this screen until the paint fades out
		UpdateSelectableCarsActivation(activateCountOnEitherSide: 0);
	}

	/// <summary>
	/// A car stays active if it is the scene's player car or within the given count of the
	/// selection. Example: selection 3 with count 2 keeps cars 1 to 5 active. Only the selected car
	/// gets its gravel emitters turned on. With no selection, only the player car stays active.
	/// </summary>
	private void UpdateSelectableCarsActivation(int activateCountOnEitherSide)
	{
		var spawnedModels = mainMenuScenePreparer.SelectableCarInstances;
		for(int i = 0; i < spawnedModels.Count; i++)
		{
			var car = spawnedModels[i].Car;
			var activeState = (car == sceneSetup.PlayerCar || (selectedCarIndex.HasValue && Mathf.Abs(selectedCarIndex.Value - i) <= activateCountOnEitherSide));
			if(car.gameObject.activeSelf != activeState)
				car.gameObject.SetActive(activeState);

			var hasGravelEmitter = (selectedCarIndex.HasValue && selectedCarIndex.Value == i);
			car.ToggleGravelEmittersIfAttached(hasGravelEmitter);
		}
	}
}
