/*
 * Sets up a quick race in which the player picks a track, a lap count from 1 to MaxLaps and one of
 * five difficulty levels, then starts it. BeforeShowAsync loads the unlocked tracks on a
 * background thread. After ShowAndResetState, it also picks a random playable track and a
 * difficulty matched to the player's car, and applies all of it on the completion callback. The
 * track picker reports back through two callbacks that change chosenTrack and the shared unlocked
 * dictionary. OnRaceClicked builds the driver grid and prize data off the main thread and passes
 * the result to the car selection pane.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LinqUtils;

public class Pane_QuickRace : MenuPaneBase {
	public TrackPickerEntry ChosenTrackDisplay;
	public QuickRaceTrackPicker TrackPicker;
	public TextMeshProUGUI LapCountText;
	public TextMeshProUGUI LapsSuffixText;
	public Button IncreaseLapsButton;
	public Button DecreaseLapsButton;
	public TextMeshProUGUI DifficultyText;
	public Button IncreaseDifficultyButton;
	public Button DecreaseDifficultyButton;
	public Button StartRaceButton;
	public Pane_PreRaceCarSelection PreRaceCarSelectionPane;
	public NationalityService NationalityService;

	/// <summary>
	/// Starting value only; BeforeShowAsync always overwrites it, either with a random track or
	/// with the current choice.
	/// </summary>
	private TrackCode chosenTrack = TrackCode.highlands_2;
	/// <summary>
	/// Handed to the track picker as the same object, and OnTrackPickerTrackUnlocked adds to it, so
	/// the next picker Show sees tracks unlocked in this visit.
	/// </summary>
	private Dictionary<string, TrackInfo> unlockedTracksBySku;
	/// <summary>
	/// Kept between visits, because neither BeforeShowAsync branch touches it; the lap handlers
	/// hold it in 1..MaxLaps.
	/// </summary>
	private int numLaps = 2;
	private const int MaxLaps = 5;
	private const int NumCarsInQuickRace = 8;
	private static readonly string[] DifficultyDisplayTexts = new string[] { "Easy", "Medium", "Hard", "Pro", "Extreme" };
	/// <summary>
	/// Prize cap per difficulty, read with the same difficultyLevel index as
	/// DifficultyDisplayTexts.
	/// </summary>
	private static readonly float[] DifficultyMaxPrizes = new float[] {
		1400, // "Easy"
		1800, // "Medium"
		2200, // "Hard"
		2600, // "Pro"
		3000  // "Extreme"
	};
	/// <summary>
	/// Index into both difficulty arrays, held in 0..4 by the clamps in the difficulty handlers and
	/// by the rounding in BeforeShowAsync.
	/// </summary>
	private int difficultyLevel = 0;

	/// <summary>
	/// Fails at type initialisation if the two difficulty arrays differ in length, since every use
	/// indexes both with one difficultyLevel.
	/// </summary>
	static Pane_QuickRace() {
		if (DifficultyDisplayTexts.Length != DifficultyMaxPrizes.Length) throw new System.InvalidProgramException("DifficultyDisplayTexts.Length != DifficultyMaxPrizes.Length");
	}

	/// <summary>
	/// Set by ShowAndResetState and cleared by the next BeforeShowAsync, so a reset happens once
	/// per request.
	/// </summary>
	private bool resetStateOnNextDisplay;

	public void ShowAndResetState() {
		this.resetStateOnNextDisplay = true;
		MenuManager.ShowPane(this);
	}

	public override IBackgroundTask BeforeShowAsync() {
		// The car model is read here, before the background task starts, and the lambda uses the
		// captured value.
		CarModel currentMenuCarModel = FindObjectOfType<SceneSetup>().PlayerCar.CarCode.Model;

		return BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			Dictionary<string, TrackInfo> unlockedTracksBySkuLocal = Tracks.GetKnownUnlockedTracksBySku();

			TrackCode newTrackSelection;
			int newDifficulty;

			if (resetStateOnNextDisplay) {
				resetStateOnNextDisplay = false;

				// Initial track should be a free track or one the player has unlocked
				List<TrackInfo> candidateTracks = Tracks.AllTracks.Where((t) => t.UnlockableItemSkuOrNull == null).ToList();
				candidateTracks.AddRange(unlockedTracksBySkuLocal.Values);
				newTrackSelection = NumericUtils.SelectRandomItem(candidateTracks).TrackCode;

				// Difficulty should depend on current career car
				int playerCarIndexInProgressChart = System.Array.IndexOf(CarModels.ModelsExpectedForPlayerProgress, currentMenuCarModel);
				// Progress is the car's index divided by the chart length, or 0.5 if the car is
				// not in the chart. With 12 models, index 0 gives 0 and Easy, and index 6 gives
				// 0.5, times 4 is 2, which is Hard. Index 11 gives 0.917, times 4 is 3.67, which
				// rounds to 4, Extreme. A car that is not listed also lands on Hard.
				float approxPlayerProgress = playerCarIndexInProgressChart < 0 ? 0.5f : Mathf.Clamp01((float)playerCarIndexInProgressChart / CarModels.ModelsExpectedForPlayerProgress.Length);
				newDifficulty = Mathf.RoundToInt(approxPlayerProgress * (DifficultyDisplayTexts.Length - 1));

			} else {
				// Without a reset, the previous track and difficulty are kept.
				newTrackSelection = this.chosenTrack;
				newDifficulty = this.difficultyLevel;
			}

			// All three results travel in one object, so the foreground callback applies them
			// together.
			return new { unlockedTracksBySku = unlockedTracksBySkuLocal, initialTrackSelection = newTrackSelection, initialDifficulty = newDifficulty };

		},
		(data) => {
			this.unlockedTracksBySku = data.unlockedTracksBySku;
			this.chosenTrack = data.initialTrackSelection;
			this.difficultyLevel = data.initialDifficulty;
		});
	}

	public override void OnShow() {
		this.UpdateDisplay();
		// Re-enabled each time the pane shows, undoing the disable done in OnRaceClicked.
		StartRaceButton.interactable = true;
		Pane_SinglePlayerLeagueTable.BeginSinglePlayerSync();
	}

	public void OnBackClicked() {
		MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
	}

	public void OnRaceClicked() {
		// Disabled at once, so repeated taps cannot queue several race builds.
		StartRaceButton.interactable = false;

		BackgroundWorker.Instance.ExecuteBackgroundTask(() => {
			// The mean NPC skill is the difficulty as a fraction of the top level; for example,
			// Pro (3) gives 3/4 = 0.75.
			float meanNpcSkill = Mathf.Clamp01((float)difficultyLevel / (DifficultyDisplayTexts.Length - 1));

			Driver[] drivers = new Driver[NumCarsInQuickRace];
			// This random slot becomes the player's start grid position, because grid positions
			// below are the array index.
			int indexOfPlayer = NumericUtils.ThreadSafeRandomInRange(0, NumCarsInQuickRace);

			CarCode playerCarCode = GameDb.Instance.LoadPlayerCurrentCarCode();
			// One name per slot, read by index i in the loop; the name at the player's slot is
			// never read.
			var npcCarNames = PopulationDb.Instance.GetRandomNames(NationalityService, NumCarsInQuickRace);
			PcDriver dbPlayerDriver = GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
			int playerAllTimeRacesFinishedCount = GameDb.Instance.GetPlayerAllTimeRacesFinishedCount();

			for (int i = 0; i < drivers.Length; i++) {

				if (i == indexOfPlayer) {
					// Player's car at random index
					drivers[i] = new PcDriver(
						driverGuid: (dbPlayerDriver == null ? null : dbPlayerDriver.DriverGuid),
						nationality: (dbPlayerDriver == null ? null : dbPlayerDriver.Nationality),
						displayName: "You");

				} else {
					// NPC cars
					float npcSkill = Mathf.Clamp01(NumericUtils.ThreadSafeRandomNormallyDistributed(meanNpcSkill, 0.10f));
					var personInfo = npcCarNames[i];

					// The skill drawn above, around the mean with spread 0.10 and clamped to 0..1,
					// sets both the NPC's skill and its random car.
					drivers[i] = new NpcDriver(
						driverGuid: null,
						nationality: personInfo.Nationality.CountryCode,
						carCode: CarCode.CreateRandomCarCodeForNpcSkill(npcSkill),
						firstName: personInfo.FirstName,
						lastName: personInfo.LastName,
						skill: npcSkill);

				}
			}

			// NPCs race the car created for them, and every other driver gets the saved current
			// player car. Prize cap and analytics label both come from the difficulty arrays at
			// difficultyLevel.
			var raceStartInfo = new LevelLoader.RaceStartInfo {
				RaceId = Race.QuickRaceId,
				RaceSequenceNumber = 0,
				RaceLeagueGuid = string.Empty,
				RaceLeagueType = LeagueType.QuickRace,
				NumLapsInRace = numLaps,
				Track = Tracks.Find(chosenTrack, true),
				Drivers = drivers.Select((driver, index) => new LevelLoader.DriverWithStartGridPos(startGridPos: index, driver: driver, carCode: driver is NpcDriver ? ((NpcDriver)driver).CarCode : playerCarCode, preRecordedFinishTime: null)).ToArray(),
				QuickRaceMaxPrize = DifficultyMaxPrizes[difficultyLevel],
				QuickRaceDifficultyForAnalytics = DifficultyDisplayTexts[difficultyLevel],
				PlayerAllTimeFinishedRacesCount = playerAllTimeRacesFinishedCount,
			};
			return raceStartInfo;
		},
		(raceStartInfo) => {
			PreRaceCarSelectionPane.SelectCarThenStartRace(raceStartInfo, this);
		});
	}

	public void OnChangeTrackClicked() {
		// Passes the shared unlocked dictionary, so the picker can tell which tracks are still
		// locked.
		this.TrackPicker.Show(this.unlockedTracksBySku, this.OnTrackPickerTrackChosen, this.OnTrackPickerTrackUnlocked);
	}

	public void OnIncreaseLapsClicked() {
		// Clamped to 1..MaxLaps. UpdateDisplay also turns off the button at each bound, so at 5
		// laps Increase is disabled.
		this.numLaps = Mathf.Clamp(this.numLaps + 1, 1, MaxLaps);
		this.UpdateDisplay();
	}

	public void OnDecreaseLapsClicked() {
		this.numLaps = Mathf.Clamp(this.numLaps - 1, 1, MaxLaps);
		this.UpdateDisplay();
	}

	public void OnIncreaseDifficultyClicked() {
		// Clamped to 0..Length-1, so the difficulty arrays stay in bounds when UpdateDisplay and
		// OnRaceClicked index them.
		this.difficultyLevel = Mathf.Clamp(this.difficultyLevel + 1, 0, DifficultyDisplayTexts.Length - 1);
		this.UpdateDisplay();
	}

	public void OnDecreaseDifficultyClicked() {
		this.difficultyLevel = Mathf.Clamp(this.difficultyLevel - 1, 0, DifficultyDisplayTexts.Length - 1);
		this.UpdateDisplay();
	}

	private void UpdateDisplay() {
		TrackInfo trackInfo = Tracks.Find(this.chosenTrack, true);
		this.ChosenTrackDisplay.PopulateWithoutUnlockInfo(trackInfo, null);
		this.LapCountText.text = this.numLaps.ToString();
		// Uses the singular only for exactly one lap.
		this.LapsSuffixText.text = (this.numLaps == 1 ? "lap" : "laps");
		this.DecreaseLapsButton.interactable = this.numLaps > 1;
		this.IncreaseLapsButton.interactable = this.numLaps < MaxLaps;
		this.DifficultyText.text = DifficultyDisplayTexts[this.difficultyLevel];
		this.DecreaseDifficultyButton.interactable = this.difficultyLevel > 0;
		this.IncreaseDifficultyButton.interactable = this.difficultyLevel < DifficultyDisplayTexts.Length - 1;
	}

	private void OnTrackPickerTrackChosen(TrackInfo trackInfo) {
		// Closes the picker overlay, then records and redraws the new track.
		MenuManager.CloseModalOverlay();
		this.chosenTrack = trackInfo.TrackCode;
		this.UpdateDisplay();
	}

	private void OnTrackPickerTrackUnlocked(TrackInfo trackInfo) {
		// Skips free tracks and SKUs already present, so a repeat unlock never reaches
		// Dictionary.Add with an existing key.
		if (trackInfo.UnlockableItemSkuOrNull != null && !this.unlockedTracksBySku.ContainsKey(trackInfo.UnlockableItemSkuOrNull)) this.unlockedTracksBySku.Add(trackInfo.UnlockableItemSkuOrNull, trackInfo);
	}
}
