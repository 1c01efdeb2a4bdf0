/*
 * Builds configured car GameObjects for a race: the player's joystick-driven car, NPC cars, replay
 * cars that either drive physically or play back as ghosts, and a ghost that replays the player's
 * best lap. AddRaceCar picks a creator by driver type. Every creator starts from CreateGenericCar,
 * which instantiates the model and adds the tag, paint and name bubble. Most creators then attach
 * a LapProgressWatcher that keeps steering locked until the race starts. Finally, AddRaceCar
 * parents the car, optionally pins its LOD and places it on the waypoint spline.
 */
using UnityEngine;

public class CarFactory
{
    /// <summary>
    /// Name-bubble text shown above the ghost that replays the player's best lap.
    /// </summary>
    private const string PlayerBestLapNameLabel = "Your best lap";
    private SceneSetup sceneSetup;
    private MovableJoystick playerCarJoystick;
    private RespawnButton respawnButton;
    private GameObject carDirectionArrowPrefab;
    private RaceResultsDisplay raceResultsDisplay;
    private RaceStartManager raceStartManager;
    private GameObject nameBubblePrefab;
    private WaypointsContainer waypointsContainer;
    private CheckpointsContainer checkpointsContainer;
    private MiniMap miniMap;
    private RacingLineSet sharedRacingLineSet;
    private ParticleSystem gravelEmitterPrefab;
    private NationalityService nationalityService;
    public ReplayRecorder replayRecorder;

    public CarFactory(
        SceneSetup sceneSetup,
        MovableJoystick playerCarJoystick,
        RespawnButton respawnButton,
        GameObject carDirectionArrowPrefab,
        RaceResultsDisplay raceResultsDisplay,
        RaceStartManager raceStartManager,
        GameObject nameBubblePrefab,
        WaypointsContainer waypointsContainer,
        CheckpointsContainer checkpointsContainer,
        MiniMap miniMap,
        ReplayRecorder replayRecorder,
        ParticleSystem gravelEmitterPrefab,
        NationalityService nationalityService)
    {
        this.sceneSetup = sceneSetup;
        this.playerCarJoystick = playerCarJoystick;
        this.respawnButton = respawnButton;
        this.carDirectionArrowPrefab = carDirectionArrowPrefab;
        this.raceResultsDisplay = raceResultsDisplay;
        this.raceStartManager = raceStartManager;
        this.nameBubblePrefab = nameBubblePrefab;
        this.waypointsContainer = waypointsContainer;
        this.checkpointsContainer = checkpointsContainer;
        this.miniMap = miniMap;
        // Built once and handed to every NpcController and NpcPlusReplayController this factory
        // creates, so all of them share one set of racing lines.
        this.sharedRacingLineSet = new RacingLineSet(this.sceneSetup.RacingLineSplines, true);
        this.replayRecorder = replayRecorder;
        this.gravelEmitterPrefab = gravelEmitterPrefab;
        this.nationalityService = nationalityService;

        // Do this early because the InterpolateByDistance function can be slow the first time it's run,
        // perhaps because it builds some reflection cache
        this.sceneSetup.WaypointsSpline.RefreshImmediately(applyColliders: true, refreshControlMarkersToo: false, ignoreStackFrames: true);
    }

    /// <summary>
    /// Returns null only when a replay recording fails to load, so callers must handle a null car.
    /// For a PcDriver, gridStartPos must have a value because .Value is read without a check.
    /// lateralDistance shifts the car sideways from the spline point found at distanceOnSpline.
    /// </summary>
    public CarScript AddRaceCar(int? gridStartPos, Driver driverInfo, float minNpcSkillInRace, float maxNpcSkillInRace, CarCode carCode, float distanceOnSpline, float lateralDistance, bool allowLodSwitching, Transform addToContainer, float increasedDifficultyAdjustment, RaceStartManager raceStartManager, int playerRacesFinishedCount)
    {
        CurvySpline waypointsSpline = sceneSetup.WaypointsSpline;
        Vector3 splinePos = waypointsSpline.InterpolateByDistance(distanceOnSpline);
        Vector3 splineTangent = waypointsSpline.GetTangentByDistance(distanceOnSpline);
        // Cross(up, tangent) points to the right of the direction of travel in Unity's left-handed
        // axes. For example, a tangent of (0,0,1) gives (1,0,0), so a positive lateralDistance
        // moves the car toward +X.
        Vector3 lateralDir = Vector3.Cross(Vector3.up, splineTangent);
        // Yaw in degrees, measured from +Z toward +X. A tangent of (0,0,1) gives 0 and a tangent
        // of (1,0,0) gives 90; SetCarPos passes this on as the angle about Y.
        float carAngle = Mathf.Atan2(splineTangent.x, splineTangent.z) * Mathf.Rad2Deg;
        var isPlayerCar = false;

        CarScript carScript;
        if (driverInfo is PcDriver)
        {
            var autoRespawn = ShouldEnableAutoRespawnForPlayer(playerRacesFinishedCount);
            carScript = CreatePlayerCar(gridStartPos.Value, (PcDriver) driverInfo, playerCarJoystick, carCode, autoRespawn);
            isPlayerCar = true;
        }
        else if (driverInfo is NpcDriver)
        {
            carScript = CreateNpcCar(gridStartPos, (NpcDriver) driverInfo, increasedDifficultyAdjustment, minNpcSkillInRace, maxNpcSkillInRace, carCode, playerRacesFinishedCount);
        }
        else if (driverInfo is ReplayDriver)
        {
            var replayDriverInfo = (ReplayDriver) driverInfo;
            // IsSolid decides between a physically driven car run by NpcPlusReplayController and a
            // GhostCarScript playback car; either creator returns null when the recording can't be
            // loaded.
            carScript = replayDriverInfo.IsSolid
                ? CreateSolidReplayCar(gridStartPos, replayDriverInfo, raceStartManager, carCode)
                : CreateGhostReplayCar(replayDriverInfo, raceStartManager, carCode);

            if (carScript == null)
            {
                // Couldn't load the replay, so car was aborted
                return null;
            }
        }
        else
        {
            // A null driverInfo also matches no branch, but it fails on GetType with a
            // NullReferenceException instead of reaching this message.
            throw new System.ArgumentException("Don't know how to add a race car for driver type " + driverInfo.GetType().FullName);
        }

        if (!allowLodSwitching)
        {
            // We want both cars in a two-player mode always visible, so prevent LOD switching
            var lodGroups = carScript.GetComponentsInChildren<LODGroup>();
            for (var i = 0; i < lodGroups.Length; i++)
            {
                // ForceLOD(0) locks each group to its most detailed level regardless of camera
                // distance.
                lodGroups[i].ForceLOD(0);
            }
        }

        carScript.transform.parent = addToContainer;

        // Don't set the position/rotation for a non-solid replay car - it will set its own pos/rotation when it is next updated,
        // and if it breaks downhill its direction may be that way rather than forwards.
        var isNonSolidReplay = driverInfo is ReplayDriver && !((ReplayDriver) driverInfo).IsSolid;
        if (!isNonSolidReplay)
        {
            // Player, NPC and solid replay cars are moved to the spline point plus the sideways
            // offset. For example, lateralDistance -2 with a +Z tangent places the car toward -X.
            SetCarPos(carScript, splinePos + lateralDistance*lateralDir, carAngle);
        }

        if (isPlayerCar) // Want to make sure this is the first sibling, because GameScenePreparer refers to it as racerCars[0]
        {
            carScript.transform.SetAsFirstSibling();
        }

        return carScript;
    }

    private static bool ShouldEnableAutoRespawnForPlayer(int playerRacesFinishedCount)
    {
        // Auto respawn stays on while the finished-race count is 0 to 9 and turns off from a count
        // of 10.
        return playerRacesFinishedCount < 10; 
    }

    public void AddBestLapGhostCar(GameObject ghostCarsContainer, CarReplayRecording subjectCarRecording, RaceStartManager raceStartManager, CarCode carCode)
    {
        // No flag code is passed, so the bubble shows the label without a flag.
        var ghostCarScript = CreateGhostCar(PlayerBestLapNameLabel, null, carCode);
        ghostCarScript.transform.parent = ghostCarsContainer.transform;

        var ghostGhostCarScript = ghostCarScript.GetComponent<GhostCarScript>();
        var instance = CarReplayRecording.CreateAsGhostForOtherRecording(ghostCarScript, subjectCarRecording, raceStartManager);
        ghostGhostCarScript.Init(instance, replayRecorder);

        var subjectLapProgressWatcher = subjectCarRecording.CarScript.LapProgressWatcher;
        // Runs on each lap start/finish crossing of the subject car. Once bestLapIndexOneBased is
        // above 0, the ghost restarts replaying that lap, so a newly set best lap is picked up at
        // the next crossing. While the index is 0 or less, nothing is replayed.
        subjectLapProgressWatcher.OnLapStartFinish((lapsCompleted, totalLaps) =>
        {
            if (subjectLapProgressWatcher.bestLapIndexOneBased > 0)
            {
                ghostGhostCarScript.BeginReplayingLap(subjectLapProgressWatcher.bestLapIndexOneBased);
            }
        });
    }

    public NpcController CreateNpcControllerForCar(CarScript car)
    {
        // Besides adding the component, this only hands over the shared racing lines; callers
        // still set CarController and the skill values themselves, as CreateNpcCar does.
        var controller = car.gameObject.AddComponent<NpcController>();
        controller.RacingLines = sharedRacingLineSet;
        return controller;
    }

    private CarScript CreatePlayerCar(int gridStartPos, PcDriver driverInfo, MovableJoystick joystick, CarCode carCode, bool autoRespawn)
    {
        // The player car is given no name label text, so CreateGenericCar puts no name bubble
        // above it.
        var carScript = CreateGenericRaceCar(gridStartPos, driverInfo.DriverGuid, "Player car", null, driverInfo.Nationality, carCode);

        carScript.IsPlayerCar = true;

        var lapProgressWatcher = carScript.GetComponent<LapProgressWatcher>();
        lapProgressWatcher.MiniMapColor = Color.red;
        lapProgressWatcher.PlayerName = driverInfo.DisplayName;

        var controller = carScript.gameObject.AddComponent<JoystickController>();
        controller.Joystick = joystick;
        controller.RespawnButton = respawnButton;
        // Pressing the shared on-screen respawn button respawns this car at once through its
        // CarRespawner, in addition to the controller being given the button.
        respawnButton.OnRespawnTriggered.AddListener(() => carScript.CarRespawner.RespawnNow());
        controller.Camera = Camera.main;
        controller.AutoRespawn = autoRespawn;

        // The car and its lap watcher must reference the same controller; the chained assignment
        // sets both in one step.
        carScript.CarController = lapProgressWatcher.CarController = controller;

        carScript.DirectionArrow = Object.Instantiate(carDirectionArrowPrefab).GetComponent<CarDirectionArrow>();
        carScript.DirectionArrow.LapProgressWatcher = lapProgressWatcher;
        // worldPositionStays false keeps the arrow prefab's local offset and rotation relative to
        // the car, rather than its world pose at instantiation.
        carScript.DirectionArrow.transform.SetParent(carScript.transform, worldPositionStays: false);

        // Explicitly need this because only touch devices get them added
        var playerSpeedAdjuster = Object.FindObjectOfType<PlayerSpeedAdjuster>();
        if (playerSpeedAdjuster != null)
        {
            playerSpeedAdjuster.Init(carScript);
        }

        return carScript;
    }

    private CarScript CreateNpcCar(int? gridStartPos, NpcDriver npcDriverInfo, float increasedDifficultyAdjustment, float minNpcSkillInRace, float maxNpcSkillInRace, CarCode carCode, int playerRacesFinishedCount)
    {
        var carScript = CreateGenericRaceCar(gridStartPos, npcDriverInfo.DriverGuid, "NPC car", npcDriverInfo.LastName, npcDriverInfo.Nationality, carCode);
        var lapProgressWatcher = carScript.GetComponent<LapProgressWatcher>();
        lapProgressWatcher.MiniMapColor = Color.white;
        lapProgressWatcher.PlayerName = npcDriverInfo.FullNameFormatted;

        var controller = CreateNpcControllerForCar(carScript);

        carScript.CarController = lapProgressWatcher.CarController = controller;

        // Normalises this NPC's skill across the field. For example, with min 0.2, max 0.6 and
        // skill 0.5 the result is 0.75. When every NPC has the same skill, the midpoint 0.5 is
        // used instead.
        controller.SkillVsOtherNpcsInThisRace = minNpcSkillInRace == maxNpcSkillInRace ? 0.5f : Mathf.InverseLerp(minNpcSkillInRace, maxNpcSkillInRace, npcDriverInfo.Skill);
        controller.SkillVsPlayer = increasedDifficultyAdjustment;
        // Falls linearly as the player gains experience, clamped by InverseLerp: 0 races finished
        // gives 0.8, 6 gives 0.4, and 12 or more gives 0.
        controller.ProbabilityOfDeliberatelyLosingControl = 0.8f * Mathf.InverseLerp(12, 0, playerRacesFinishedCount);

        return carScript;
    }

    private CarScript CreateSolidReplayCar(int? gridStartPos, ReplayDriver replayDriverInfo, RaceStartManager raceStartManager, CarCode carCode)
    {
        // Unlike a ghost, a solid replay car gets a grid position, a driver guid and the full
        // lap-progress setup through CreateGenericRaceCar.
        var carScript = CreateGenericRaceCar(gridStartPos, replayDriverInfo.DriverGuid, "NpcPlusReplay car", replayDriverInfo.FullNameFormatted, replayDriverInfo.Nationality, carCode);

        // This won't handle afterRecordingEndBehaviour for us, we'll attach a StartNewLap callback below that plays all the "race result"
        // UI stuff as well.
        var instance = LoadAndAttachReplayRecording(carScript, replayDriverInfo, raceStartManager);

        if (instance == null)
        {
            // Invalid replay probably, or file was deleted by user after this screen was displayed
            carScript.gameObject.SetActive(false);
            Object.Destroy(carScript.gameObject);
            return null;
        }

        // Currently irrelevant since we don't use the minimap/waypoints. We want to make sure we get any new lap callbacks (from new format recordings), though.
        var lapProgressWatcher = carScript.GetComponent<LapProgressWatcher>();
        lapProgressWatcher.MiniMapColor = Color.white;
        lapProgressWatcher.PlayerName = replayDriverInfo.FullNameFormatted;

        // Setup only continues when the recording loaded; a failed load returns null above, and
        // AddRaceCar's null check only sees what this returns.
        var npcReplayController = carScript.gameObject.AddComponent<NpcPlusReplayController>();
        npcReplayController.ReplayTimeScale = replayDriverInfo.TimeScale;
        npcReplayController.RacingLines = sharedRacingLineSet;
        npcReplayController.ReplayRecording = instance;
        npcReplayController.RaceStartManager = raceStartManager;

        carScript.CarController = lapProgressWatcher.CarController = npcReplayController;

        return carScript;
    }

    private CarScript CreateGhostReplayCar(ReplayDriver replayDriver, RaceStartManager raceStartManager, CarCode carCode)
    {
        // A ghost gets no grid position or driver guid. CreateGhostCar attaches no
        // LapProgressWatcher, so one is added below, and only after the replay has loaded.
        var carScript = CreateGhostCar(replayDriver.FullNameFormatted, replayDriver.Nationality, carCode);

        var instance = LoadAndAttachReplayRecording(carScript, replayDriver, raceStartManager);

        if (instance == null)
        {
            // Invalid replay probably, or file was deleted by user after this screen was displayed
            carScript.gameObject.SetActive(false);
            Object.Destroy(carScript.gameObject);
            return null;
        }

        // We want a LapProgressWatcher as well so the car can display time progress etc. as it drives down the track
        var lapProgressWatcher = AttachLapProgressWatcher(carScript);
        lapProgressWatcher.MiniMapColor = Color.blue;
        lapProgressWatcher.PlayerName = replayDriver.FullNameFormatted;

        var ghostCarScript = carScript.GetComponent<GhostCarScript>();
        ghostCarScript.Init(instance, replayRecorder);
        // Holds the ghost at time 0 of its recording; the race-start callback below then begins
        // playback from that same time.
        ghostCarScript.Pause(0.0f);

        // Don't start playback until the race has actually started
        this.raceStartManager.OnRaceStart(() => ghostCarScript.Play(0.0f));

        return carScript;
    }

    private CarReplayRecording LoadAndAttachReplayRecording(CarScript carScript, ReplayDriver replayDriver, RaceStartManager raceStartManager)
    {
        try
        {
            // After the recording ends, solid replays use DriveFreely while ghost replays use
            // ContinueRecording.
            var afterRecordingEndBehaviour = replayDriver.IsSolid ? AfterEndBehaviour.DriveFreely : AfterEndBehaviour.ContinueRecording;
            return ReplayStore.LoadReplay(carScript, StoragePaths.GetInternalStoragePath_CallOnUIThread(), replayDriver.ReplayGuidIfApplicable, raceStartManager, afterRecordingEndBehaviour);
        }
        catch
        {
            // Any exception thrown during loading is swallowed and turned into null, which both
            // callers treat as an aborted car that they deactivate and destroy.
            return null;
        }
    }

    private CarScript CreateGhostCar(string nameLabelText, string flagCountryCode, CarCode carCode)
    {
        var carScript = CreateGenericCar(null, null, "Ghost car", nameLabelText, flagCountryCode, carCode);

        carScript.gameObject.AddComponent<GhostCarScript>();

        return carScript;
    }

    private CarScript CreateGenericRaceCar(int? gridStartPos, string driverGuid, string gameObjectName, string nameLabelText, string flagCountryCode, CarCode carCode)
    {
        var carScript = CreateGenericCar(gridStartPos, driverGuid, gameObjectName, nameLabelText, flagCountryCode, carCode);

        AttachLapProgressWatcher(carScript);

        return carScript;
    }

    private LapProgressWatcher AttachLapProgressWatcher(CarScript carScript)
    {
        // Also stores the watcher on carScript.LapProgressWatcher, which AddBestLapGhostCar reads
        // from the subject car.
        var lapProgressWatcher = carScript.LapProgressWatcher = carScript.gameObject.AddComponent<LapProgressWatcher>();
        lapProgressWatcher.WaypointsContainer = waypointsContainer;
        lapProgressWatcher.CheckpointsContainer = checkpointsContainer;
        lapProgressWatcher.NoRespawnZonesContainer = sceneSetup.NoRespawnZonesContainer;
        lapProgressWatcher.ShowOnMiniMap = miniMap;
        lapProgressWatcher.ResultsDisplay = raceResultsDisplay;

        // Each car starts with steering locked. The handler below unlocks it and resets the
        // watcher's last-progress time, so that timing starts from the moment the car becomes
        // controllable.
        carScript.PreventSteering = true;

        var setCarControllableAction = new RaceStartManager.RaceStartEventHandler(() =>
        {
            carScript.PreventSteering = false;
            lapProgressWatcher.ResetTimeWhenLastMadeProgressToNow();
        });

        // Uses the factory's own raceStartManager; when it is null, the car is unlocked
        // immediately.
        if (raceStartManager != null)
        {
            raceStartManager.OnRaceStart(setCarControllableAction);
        }
        else
        {
            setCarControllableAction();
        }

        return lapProgressWatcher;
    }

    private CarScript CreateGenericCar(int? gridStartPos, string driverGuid, string gameObjectName, string nameLabelText, string flagCountryCode, CarCode carCode)
    {
        var carScript = carCode.Model.LoadAndInstantiate();
        // CollisionSoundsService maps the "Car" tag to its metal/rock sound list when something
        // hits this car.
        carScript.tag = "Car";
        carScript.CarTypeConfig = carScript.GetComponent<CarTypeConfig>();
        carScript.DriverGuid = driverGuid;
        carScript.StartGridPos = gridStartPos;
        carScript.CarCode = carCode;
        carScript.name = gameObjectName;
        carScript.GravelEmitterPrefabOrNull = gravelEmitterPrefab;

        var carPainter = carScript.GetComponent<CarPainter>();
        if (carPainter == null)
        {
            // It's generally in the prefab, but we want old cars[i] that have had their object destroyed & prefab modified to
            // still use a car painter.
            carPainter = carScript.gameObject.AddComponent<CarPainter>();
        }
        carPainter.PaintStyle = carCode.PaintStyle;

        if (nameLabelText != null && nameBubblePrefab != null)
        {
            var nameBubbleTransform = Object.Instantiate(nameBubblePrefab).transform;
            nameBubbleTransform.SetParent(carScript.transform, worldPositionStays: false);
            nameBubbleTransform.Rotate(Vector3.up, 180); // Need to spin it from the original direction it's facing in

            // A flag is looked up only for a non-empty country code. If the code is empty or the
            // service finds no nationality, the bubble gets a null flag.
            var nationality = string.IsNullOrEmpty(flagCountryCode) ? null : nationalityService.TryFindByCountryCode(flagCountryCode);
            var carCentreOfMass = carScript.GetComponent<Rigidbody>().centerOfMass;
            // The bubble is given the car's transform, the main camera, the car's rigidbody centre
            // of mass and an upward offset of 2 units.
            nameBubbleTransform.GetComponent<NameBubble>().Init(carScript.transform, Camera.main, nameLabelText, nationality != null ? nationality.FlagHires : null, carCentreOfMass, Vector3.up * 2);
        }

        // If this is a merged model then we need to ensure the mesh vertices are loaded
        carScript.EnsureHasMeshinatorIfApplicable();

        return carScript;
    }

    private void SetCarPos(CarScript car, Vector3 pos, float angleAgainstY)
    {
        // Needs a LapProgressWatcher on the car; every car AddRaceCar positions has one from
        // CreateGenericRaceCar, while ghost replay cars skip this call.
        car.GetComponent<LapProgressWatcher>().MoveToPointOnSurfaceUnderLocation(pos, angleAgainstY);
    }
}
