using System.Collections.Generic;
using UnityEngine;
using LinqUtils;

/// <summary>
/// Either uses scene launch params in LevelLoader.NextRaceStartInfo to initialize the race,
/// or (dev-mode only) directly launches the scene with dev-mode initialization instructions.
/// </summary>
public class GridPreparer : MonoBehaviour
{
    public GameObject CarDirectionArrowPrefab;

    /// <summary>
    /// The distance from the start line to the front grid line.
    /// </summary>
    private const float distanceFromFrontGridLineToStartLine = 5.0f;

    /// <summary>
    /// The distance between the grid lines. 
    /// </summary>
    private const float distanceBetweenGridStartLines = 4.5f;

    private const float lateralDistanceBetweenAlternateGridStartLines = 3.0f;

    /// <summary>
    /// Assigned externally in the Unity IDE.
    /// </summary>
    public WaypointsContainer WaypointsContainer;

    /// <summary>
    /// Assigned externally in the Unity IDE.
    /// </summary>
    public CheckpointsContainer CheckpointsContainer;

    public MiniMap MiniMap;

    /// <summary>
    /// Required: prefab of joystick is injected from the IDE.
    /// </summary>
    public MovableJoystick JoystickPrefab;

    public RespawnButton RespawnButton;

    public RaceResultsDisplay ResultsDisplay;

    public MonitorNearestCars MonitorNearestCars;

    public NameBubblesManager NameBubblesManager;

    public Transform ControllersContainer;

    public GameObject NameBubblePrefab;

    public NationalityService NationalityService;

    public Camera UiCamera;

    public int DevModeNumNpcsInRace = 9;
    public bool DevModeOverrideCarModel = false;
    public CarPrefabName DevModeCarModel;
    public DevModeReplayCar[] DevModeReplayCars;
    public bool DevModeEnableCountdown = true;
    public int DevModeNumLapsInRace = 2;

    /// <summary>
    /// assigned externally when portrait mode on ios. when landscape mode or
    /// on desktop/android it won't be assigned externally. (i think we'd view
    /// from the front view in portrait mode)
    /// HideInInspector so that when it can't be seen no one thinks they should
    /// assign it.
    /// </summary>
    [HideInInspector]
    public bool AssignInitialCameraPositionOnStart = true;

    private SceneSetup sceneSetup;
    private RaceStartManager raceStartManager;
    private CarFactory carFactory;

    // Use this for initialization
    void Start()
    {
        this.sceneSetup = FindObjectOfType<SceneSetup>();

        this.raceStartManager = GetComponent<RaceStartManager>();

        // When no launch params were set by the level loader, the scene was opened directly, so
        // dev-mode settings on this component build a fake race instead.
        LevelLoader.RaceStartInfo startInfo = (LevelLoader.NextRaceStartInfo != null) ? LevelLoader.NextRaceStartInfo : GetFakeRaceStartInfoForDirectSceneLaunchInDevelopment();
        this.sceneSetup.NumLapsInRace = startInfo.NumLapsInRace;
        this.sceneSetup.RaceId = startInfo.RaceId;
        this.sceneSetup.RaceSequenceNumber = startInfo.RaceSequenceNumber;
        this.sceneSetup.RaceLeagueGuid = startInfo.RaceLeagueGuid;
        this.sceneSetup.RaceLeagueType = startInfo.RaceLeagueType;
        this.sceneSetup.RaceCareerLeagueInfoOrNull = startInfo.RaceCareerLeagueInfoOrNull;
        this.sceneSetup.RaceGlobalMultiplayerLeagueSummaryOrNull = startInfo.RaceGlobalMultiplayerLeagueSummaryOrNull;
        this.sceneSetup.QuickRaceMaxPrize = startInfo.QuickRaceMaxPrize;

        MovableJoystick joystick = Instantiate(this.JoystickPrefab).GetComponent<MovableJoystick>();
        joystick.UiCamera = UiCamera;
        joystick.transform.SetParent(this.ControllersContainer, false);
        joystick.transform.SetAsFirstSibling();
        // Movement stays off until the race start callback below, or until the tutorial takes
        // over.
        joystick.EnableMovement = false; // until countdown is completed.

        // Countdown starts exactly as race is loaded. After countdown, player
        // gets control over joystick.
        raceStartManager.Init(!startInfo.SkipCountdown);

        // Since these cars are going to be moved around by specialised, high-performance
        // mechanisms, create a GameObject on which to group them, so that it's easier to
        // see what static position something (e.g. an NPC) is supposed you have.
        this.sceneSetup.RaceCarsContainer = new GameObject("RaceCars").transform;

        ReplayRecorder replayRecorder = FindObjectOfType<ReplayRecorder>();

        this.carFactory = new CarFactory(
            this.sceneSetup,
            joystick,
            this.RespawnButton,
            this.CarDirectionArrowPrefab,
            this.ResultsDisplay,
            raceStartManager,
            this.NameBubblePrefab,
            this.WaypointsContainer,
            this.CheckpointsContainer,
            this.MiniMap,
            replayRecorder,
            null,
            this.NationalityService);

        CarScript playerCar;
        // Must run before the replay recorder and ghost car setup, which both need the player car
        // it returns.
        this.AddRaceCars(startInfo, this.ResultsDisplay, this.sceneSetup.RaceCarsContainer, out playerCar);

        GameObject ghostCarCarsContainerInstance = new GameObject("GhostCars");
        // Ghost cars will not even be updated (so won't create ghost records, won't try and calculate
        // rank to decide whether to update meshes, etc) until they subsequently get switched on.
        replayRecorder.Init(
            this.sceneSetup.RaceCarsContainer.GetComponentsInChildren<CarScript>(),
            ghostCarCarsContainerInstance,
            playerCar,
            raceStartManager);

        // Uses playerCar without a null check, so the start info must contain exactly one player
        // car.
        this.carFactory.AddBestLapGhostCar(
            ghostCarCarsContainerInstance,
            replayRecorder.PlayerCarRecording,
            this.raceStartManager,
            playerCar.CarCode);

        gameObject.AddComponent<CarBodyMeshesTransformInterpolator>().Init(this.sceneSetup.RaceCarsContainer.GetComponentsInChildren<CarScript>());

        this.ResultsDisplay.Init(startInfo.PlayerAllTimeFinishedRacesCount);

        this.MonitorNearestCars.Init();

        this.NameBubblesManager.Init(Camera.main, this.MonitorNearestCars.CarsByDistanceIncludingGhosts);

        // Now that the MonitorNearestCars instance has been initialised, the NPC controller can watch it.
        TutorialOrchestrator tutorialOrchestrator = FindObjectOfType<TutorialOrchestrator>();
        if (tutorialOrchestrator != null)
        {
            // In a tutorial, an NPC controller is built for the player's own car and handed to the
            // orchestrator, which then owns when the joystick is enabled.
            ControllerBase npcController = CreateNpcControllerForCar(playerCar, playerCar.LapProgressWatcher);
            npcController.Init(playerCar);
            tutorialOrchestrator.Init(playerCar, joystick, npcController);
        }
        else
        {
            raceStartManager.OnRaceStart(() =>
                {
                    joystick.EnableMovement = true;
                });
        }

        foreach (CornerVisionMesh cornerVisionMesh in FindObjectsOfType<CornerVisionMesh>())
        {
            cornerVisionMesh.Init(playerCar);
        }

        // Only present in certain modes
        MirrorCamera mirrorCamera = Camera.main.GetComponent<MirrorCamera>();
        // Track is null for direct dev launches, so mirror mode is off there.
        if (mirrorCamera != null)
        {
            mirrorCamera.enabled = startInfo.Track != null && startInfo.Track.IsMirrorMode;
        }

        // set the initial camera position at this point because it's when the cars settle
        // into the grid. race start wasn't a good time since the idle camera relies on
        // player joystick controls and they can't move them yet.
        CameraSwitcher cameraSwitcher = FindObjectOfType<CameraSwitcher>();
        if (this.AssignInitialCameraPositionOnStart)
        {
            cameraSwitcher.CurrentMode = CameraSwitcher.GetDefaultGameplayModeForCurrentController();
        }

        // Maps finished races onto 0..1, saturating at 20: 5 races gives 0.25, 20 or more gives 1.
        cameraSwitcher.PlayerExperienceLevelZeroToOne = Mathf.InverseLerp(0, 20, startInfo.PlayerAllTimeFinishedRacesCount);

        OptimisationManager optimisationManager = FindObjectOfType<OptimisationManager>();
        optimisationManager.Init();
    }

    private void AddRaceCars(
        LevelLoader.RaceStartInfo raceStartInfo,
        RaceResultsDisplay raceResultsDisplay,
        Transform carsContainer,
        out CarScript playerCar)
    {
        CurvySpline spline = this.sceneSetup.WaypointsSpline;

        playerCar = null;

        IEnumerable<NpcDriver> drivers =
            raceStartInfo.Drivers
            .Select(x => x.Driver)
            .OfType<NpcDriver>();
        // With no NPC drivers both bounds fall back to the default rather than throwing.
        float minSkill = drivers.MinOrDefault(x => x.Skill);
        float maxSkill = drivers.MaxOrDefault(x => x.Skill);
        for (int driversIndex = 0; driversIndex < raceStartInfo.Drivers.Length; driversIndex++)
        {
            LevelLoader.DriverWithStartGridPos driverWithStartGridPos = raceStartInfo.Drivers[driversIndex];

            ReplayDriver replayDriver = driverWithStartGridPos.Driver as ReplayDriver;
            // Creation of mandatory replay cars: Exclude cars with an insufficient replay recording.
            // Creation of non-mandatory replay cars: Show "ghosts" of all replay cars - whether the recording is available or not.
            bool hasReplayRecordingOrNotAReplayCar = (replayDriver == null) || !string.IsNullOrEmpty(replayDriver.ReplayGuidIfApplicable);

            CarScript carScript = null;
            if (hasReplayRecordingOrNotAReplayCar)
            {
                // Grid positions are 1-based where set, so position 0 (a missing value) sits one
                // row ahead of the first grid line.
                int startGridPositionZeroToForward = driverWithStartGridPos.StartGridPos.GetValueOrDefault(0);

                // Cars are placed backwards from the spline end, which is the start line: grid pos
                // 2 gives Length - (2*4.5 + 5) = Length - 14 m.
                float distanceMetreToStartPositionFromStartLine =
                    spline.Length
                    - ((startGridPositionZeroToForward * distanceBetweenGridStartLines) + distanceFromFrontGridLineToStartLine);

                // Even positions go 3 m to one side, odd ones 3 m to the other, giving a staggered
                // grid.
                float lateralOffset =
                    lateralDistanceBetweenAlternateGridStartLines *
                    ((startGridPositionZeroToForward % 2 == 0) ? -1 : 1);

                // Only NPC drivers take part in the timer; player and replay drivers do not.
                bool participatesInTimer = driverWithStartGridPos.Driver is NpcDriver;
                carScript = carFactory.AddRaceCar(
                    driverWithStartGridPos.StartGridPos,
                    driverWithStartGridPos.Driver,
                    minSkill,
                    maxSkill,
                    driverWithStartGridPos.CarCode,
                    distanceMetreToStartPositionFromStartLine,
                    lateralOffset,
                    participatesInTimer,
                    carsContainer,
                    raceStartInfo.IncreasedDifficultyAdjustment,
                    this.raceStartManager,
                    raceStartInfo.PlayerAllTimeFinishedRacesCount);

                if ((carScript != null) && carScript.IsPlayerCar)
                {
                    playerCar = this.sceneSetup.PlayerCar = carScript;
                }
            }

            raceResultsDisplay.AddDriver(new RaceResultsDisplay.DriverToDisplay()
            {
                DisplayText = driverWithStartGridPos.Driver.FullNameFormatted,
                IsPlayer = (carScript != null) && carScript.IsPlayerCar,
                LapProgressWatcherOrNull = (carScript != null) ? carScript.LapProgressWatcher : null,
                PrerecordedFinishTime = driverWithStartGridPos.PrerecordedFinishTime
            });
        }

        // Second pass: every NPC must know the player car, which is only known once the whole grid
        // is built.
        CarScript[] carScripts = carsContainer.GetComponentsInChildren<CarScript>();
        // Throws if no player car was created.
        LapProgressWatcher playerCarProgressWatcher = playerCar.GetComponent<LapProgressWatcher>();
        for (int carIndex = 0; carIndex < carScripts.Length; carIndex++)
        {
            NpcController npcController = carScripts[carIndex].GetComponent<NpcController>();
            if (npcController != null)
            {
                npcController.PlayerCar = playerCarProgressWatcher;
            }

            NpcPlusReplayController npcPlusReplayController = carScripts[carIndex].GetComponent<NpcPlusReplayController>();
            if (npcPlusReplayController != null)
            {
                npcPlusReplayController.PlayerCar = playerCarProgressWatcher;
            }
        }
    }

    public ControllerBase CreateNpcControllerForCar(CarScript carScript, LapProgressWatcher playerCarProgressWatcher)
    {
        NpcController npcController = this.carFactory.CreateNpcControllerForCar(carScript);
        npcController.PlayerCar = playerCarProgressWatcher;
        return npcController;
    }

    private LevelLoader.RaceStartInfo GetFakeRaceStartInfoForDirectSceneLaunchInDevelopment()
    {
        // One grid spot per NPC, per replay car, plus one for the player.
        int numGridSpots = this.DevModeNumNpcsInRace + this.DevModeReplayCars.Length + 1;

        // Player prefers grid position 3, or the last spot when there are fewer than three.
        int playerGridPosition = Mathf.Min(3, numGridSpots);
        CarPrefabName? devModeCarModelType = DevModeOverrideCarModel ? (CarPrefabName?)this.DevModeCarModel : null;

        var replayCarsWithRaceResults = this.DevModeReplayCars
            .Select(car => new
            {
                Car = car,
                RaceResultFullInfo = LoadRaceResultForDirectSceneLaunchInDevelopment(car.RaceIdFromLocalDb, car.DriverGuidFromLocalDb)
            })
            .OrderBy(c => c.Car.IsSolid ? 0 : 1)
            .ToList();
        Driver[] drivers = new Driver[numGridSpots];
        CarCode[] driverCarCodes = new CarCode[numGridSpots];

        // First, assign any replay cars that request a specific grid position.
        for (int replayCarsIndex = 0; replayCarsIndex < replayCarsWithRaceResults.Count; replayCarsIndex++)
        {
            var replayCarWithRaceResult = replayCarsWithRaceResults[replayCarsIndex];
            // Stored grid positions are 1-based; a missing position becomes -1 and is left for the
            // later free-slot pass.
            int gridIndex = (replayCarWithRaceResult.RaceResultFullInfo.RaceResult.StartGridPos ?? 0) - 1;
            if ((gridIndex >= 0) && (gridIndex < drivers.Length) && (drivers[gridIndex] == null))
            {
                drivers[gridIndex] = replayCarWithRaceResult.Car.IsSolid ?
                    ReplayDriver.NewAsSolidCar(replayCarWithRaceResult.RaceResultFullInfo.Driver, replayCarWithRaceResult.RaceResultFullInfo.RaceResult.ReplayGuid, replayCarWithRaceResult.RaceResultFullInfo.RaceResult.TimeScale) :
                    ReplayDriver.NewAsGhostCar(replayCarWithRaceResult.RaceResultFullInfo.Driver, replayCarWithRaceResult.RaceResultFullInfo.RaceResult.ReplayGuid);
                driverCarCodes[gridIndex] = replayCarWithRaceResult.RaceResultFullInfo.RaceResult.RaceCarCode;

                // Placed cars are removed so the free-slot pass only sees unplaced ones; the index
                // steps back to stay on the shifted element.
                replayCarsWithRaceResults.RemoveAt(replayCarsIndex);
                replayCarsIndex--;
            }
        }

        // Then assign player.
        // If the preferred grid position has already been taken by a replay car, use the first free one.
        int playerGridIndex = (drivers[playerGridPosition - 1] == null)
            ? (playerGridPosition - 1)
            : drivers.FirstIndex(d => (d == null));
        drivers[playerGridIndex] = new PcDriver(null, "GB", "You");
        driverCarCodes[playerGridIndex] = CarCode.CreateRandomCarCode(devModeCarModelType);

        // Then assign remaining driver slots to either replay cars or normal NPCs.
        for (int numGridSpotsIndex = 0; numGridSpotsIndex < numGridSpots; numGridSpotsIndex++)
        {
            if (drivers[numGridSpotsIndex] == null)
            {
                if (replayCarsWithRaceResults.Count > 0)
                {
                    var replayCarWithRaceResult = replayCarsWithRaceResults[0];
                    replayCarsWithRaceResults.RemoveAt(0);
                    drivers[numGridSpotsIndex] = replayCarWithRaceResult.Car.IsSolid ?
                        ReplayDriver.NewAsSolidCar(replayCarWithRaceResult.RaceResultFullInfo.Driver, replayCarWithRaceResult.RaceResultFullInfo.RaceResult.ReplayGuid, replayCarWithRaceResult.RaceResultFullInfo.RaceResult.TimeScale) :
                        ReplayDriver.NewAsGhostCar(replayCarWithRaceResult.RaceResultFullInfo.Driver, replayCarWithRaceResult.RaceResultFullInfo.RaceResult.ReplayGuid);
                    driverCarCodes[numGridSpotsIndex] = replayCarWithRaceResult.RaceResultFullInfo.RaceResult.RaceCarCode;
                }
                else
                {
                    // Skill is drawn around 0.5 with spread 0.3, then clamped into 0..1.
                    float npcSkill = Mathf.Clamp01(NumericUtils.ThreadSafeRandomNormallyDistributed(0.5f, 0.3f));
                    CarCode carCode = CarCode.CreateRandomCarCodeForNpcSkill(npcSkill, devModeCarModelType);
                    string nationality = NationalityService.GetRandomNationalityForNPC().CountryCode;
                    drivers[numGridSpotsIndex] = new NpcDriver(null, nationality, carCode, "NPC " + (numGridSpotsIndex + 1), "NPC " + (numGridSpotsIndex + 1), npcSkill);
                    driverCarCodes[numGridSpotsIndex] = ((NpcDriver)drivers[numGridSpotsIndex]).CarCode;
                }
            }
        }

        BackgroundWorker.Instance.FakeBackgroundTaskOnForegroundThread_DoNotUseInShippingCode(() =>
            {
                // Although it'd normally preferable to do strings assignment on a background thread, the
                // MonoDevelop debugger is mental and attempts to debug Task instances with restricted stack
                // traces or other works.
                NationalityService nationalityService = UnityEngine.Object.FindObjectOfType<NationalityService>();
                // Names are requested for every slot, but only NPC drivers receive them; the array
                // index matches the grid index.
                PersonInfo[] randomNames = PopulationDb.Instance.GetRandomNames(nationalityService, drivers.Length);
                for (int driversIndex = 0; driversIndex < drivers.Length; driversIndex++)
                {
                    NpcDriver npcDriver = drivers[driversIndex] as NpcDriver;
                    if (npcDriver != null)
                    {
                        npcDriver.FirstName = randomNames[driversIndex].FirstName;
                        npcDriver.LastName = randomNames[driversIndex].LastName;
                    }
                }
            });

        var raceStartInfo = new LevelLoader.RaceStartInfo();
        // Race id -1 makes RaceEndManager skip saving results for this race.
        raceStartInfo.RaceId = -1;
        raceStartInfo.RaceSequenceNumber = 0;
        raceStartInfo.RaceLeagueGuid = string.Empty;
        raceStartInfo.RaceLeagueType = LeagueType.QuickRace;
        raceStartInfo.NumLapsInRace = this.DevModeNumLapsInRace;
        raceStartInfo.Track = null;
        // Grid positions handed on are 1-based, matching the stored race results.
        raceStartInfo.Drivers = drivers.Select((driver, index) => new LevelLoader.DriverWithStartGridPos(index + 1, driver, driverCarCodes[index], null)).ToArray();
        raceStartInfo.SkipCountdown = !this.DevModeEnableCountdown;
        raceStartInfo.PlayerAllTimeFinishedRacesCount = 100;
        raceStartInfo.QuickRaceMaxPrize = 1000.0f;

        return raceStartInfo;
    }

    private RaceResultFullInfo LoadRaceResultForDirectSceneLaunchInDevelopment(int localRaceId, string driverGuid)
    {
        RaceResultFullInfo raceResultFullInfo = null;
        BackgroundWorker.Instance.FakeBackgroundTaskOnForegroundThread_DoNotUseInShippingCode(() =>
            {
                // For some reason the native C# Task debugger treats this call
                // as "external" and doesn't step into it.
                raceResultFullInfo = GameDb.Instance.GetSingleRaceResultFullInfo(localRaceId, driverGuid);
            });

        if (raceResultFullInfo == null)
        {
            // Fails fast so a misconfigured dev replay car is noticed before the race is built.
            throw new System.ArgumentException("In local DB, there's no race result for race " + localRaceId + " and driver " + driverGuid);
        }

        return raceResultFullInfo;
    }
}
