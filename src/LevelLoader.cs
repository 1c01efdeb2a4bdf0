/*
 * Carries the next scene name, race setup and menu entry point across a scene change through
 * static members, then loads that scene from the loading scene. Callers use the static methods,
 * which store their data and open the loading scene. The LevelLoader instance in that scene then
 * unloads unused assets, starts an async load of the stored scene and sizes a progress bar from
 * the load's progress. The static race and menu properties keep their values until they are
 * overwritten. nextLevelToLoad is cleared as soon as loading begins.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


public class LevelLoader : MonoBehaviour {
    public class RaceStartInfo {
        private string analyticsRaceGuid;

        public RaceStartInfo() {
            // Each RaceStartInfo gets its own GUID when it is constructed. The "D" format is 32
            // hex digits in hyphen-separated groups.
            analyticsRaceGuid = System.Guid.NewGuid().ToString("D");  // For GUID, "D" format seems to be standard
        }

        public int RaceId;
        public int RaceSequenceNumber;
        public string RaceLeagueGuid;
        public LeagueType RaceLeagueType;
        public TrackInfo Track;
        public int NumLapsInRace;
        public DriverWithStartGridPos[] Drivers;
        public float IncreasedDifficultyAdjustment;
        public bool SkipCountdown;
        public float QuickRaceMaxPrize;
        public string QuickRaceDifficultyForAnalytics;
        public CareerLeagueInfo RaceCareerLeagueInfoOrNull;
        public GlobalMultiplayerLeagueSummary RaceGlobalMultiplayerLeagueSummaryOrNull;
        public int PlayerAllTimeFinishedRacesCount;

        public string AnalyticsRaceGuid { get { return analyticsRaceGuid; } }
    }
    public struct DriverWithStartGridPos {
        public DriverWithStartGridPos(int? startGridPos, Driver driver, CarCode carCode, float? preRecordedFinishTime) {
            StartGridPos = startGridPos;
            Driver = driver;
            CarCode = carCode;
            PrerecordedFinishTime = preRecordedFinishTime;
        }
        public int? StartGridPos;
        public Driver Driver;
        public CarCode CarCode;
        public float? PrerecordedFinishTime;
    }
    public enum MenuEntryPoint {
        Default,
        CareerStandings,
        MultiplayerFriendsLeagueTable,
        MultiplayerGlobalLeagueTable
    }

    public const string LoadingSceneName = "LoadingScene";
    public const string MainMenuSceneName = "MainMenuScene";
    public const string TutorialSceneName = "TutorialScene";

    /// <summary>
    /// Because of this factor, a progress of about 0.85 already fills the bar: 0.85 × 1.1764705 ≈
    /// 1.0, and anything higher is clamped to 1.
    /// </summary>
    private const float ProgressScaleFactor = 1.1764705f;

    private static string nextLevelToLoad;

    public static void LoadViaLoadingScreen(string levelName) {
        nextLevelToLoad = levelName;
        SceneManager.LoadScene(LoadingSceneName);
    }

    public static void StartRaceViaLoadingScreen(RaceStartInfo raceStartInfo) {
        // Analytics records the race before the info is stored and the loading scene is opened.
        AnalyticsService.RecordStartedRace(raceStartInfo);
        NextRaceStartInfo = raceStartInfo;
        LoadViaLoadingScreen(raceStartInfo.Track.SceneInfo.SceneAssetName);
    }

    public static void ShowMenuSceneViaLoadingScene(MenuEntryPoint menuEntryPoint) {
        NextMenuEntryPoint = menuEntryPoint;
        LoadViaLoadingScreen(MainMenuSceneName);
    }

    /// <summary>
    /// The league guid is stored before the shared menu path runs. That path does not change the
    /// guid.
    /// </summary>
    public static void ShowSpecificLeagueMenuSceneViaLoadingScene(MenuEntryPoint menuEntryPoint, string leagueGuid) {
        NextMenuEntryPointLeagueGuid = leagueGuid;
        ShowMenuSceneViaLoadingScene(menuEntryPoint);
    }

    public static RaceStartInfo NextRaceStartInfo {
        get;
        private set;
    }

    public static MenuEntryPoint NextMenuEntryPoint {
        get;
        private set;
    }

    public static string NextMenuEntryPointLeagueGuid {
        get;
        private set;
    }

    /// <summary>
    /// Stores the race info without loading any scene, for a race that starts in the scene already
    /// open.
    /// </summary>
    public static void StartRaceOnCurrentScene(RaceStartInfo raceStartInfo) {
        NextRaceStartInfo = raceStartInfo;
    }



    public AudioMixer MainMixer;
    public AudioMixerSnapshot TargetMixerSnapshot;

    public RectTransform ProgressValue;

    AsyncOperation operation;

    float progressMaxWidth;

    // Use this for initialization
    void Start() {
        // The bar's full width is the width of its parent, measured once at Start. Later width
        // changes are not picked up.
        progressMaxWidth = ProgressValue.parent.GetComponent<RectTransform>().rect.width;
        SetProgress(0);
        StartCoroutine(DoLoadingAsync());
        // Restores normal time flow in case the previous scene had changed the time scale.
        Time.timeScale = 1;

        // Blends the mixer fully onto the target snapshot over one second.
        MainMixer.TransitionToSnapshots(new AudioMixerSnapshot[] { TargetMixerSnapshot }, new float[] { 1 }, 1f);
        MenuMusic.EnsurePlaying();
    }

    IEnumerator DoLoadingAsync() {
        yield return Resources.UnloadUnusedAssets();

        // With no stored name, as when the loading scene is opened directly, it falls back to the
        // main menu.
        if(string.IsNullOrEmpty(LevelLoader.nextLevelToLoad)) {
            LevelLoader.nextLevelToLoad = MainMenuSceneName;
        }

        operation = SceneManager.LoadSceneAsync(LevelLoader.nextLevelToLoad);
        // Cleared right after the load starts, so a later visit without a new request defaults to
        // the main menu again.
        LevelLoader.nextLevelToLoad = null;
    }

    // Update is called once per frame
    void Update() {
        // operation stays null until the coroutine has finished unloading assets, so the bar stays
        // at zero until then.
        if(operation != null) {
            SetProgress(operation.progress);
        }
    }

    void SetProgress(float proportion) {
        var scaledProportion = Mathf.Clamp(proportion * ProgressScaleFactor, 0f, 1f);
        float progressPosInUnits = scaledProportion * progressMaxWidth;
        ProgressValue.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, progressPosInUnits);
    }
}
