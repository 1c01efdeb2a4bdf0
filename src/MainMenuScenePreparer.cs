using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds the menu backdrop: every selectable car is spawned driving the track as a ghost, and the
/// one matching the saved menu car becomes the player car.
/// </summary>
public class MainMenuScenePreparer : MonoBehaviour
{
    public ParticleSystem GravelEmitterPrefab;
    public NationalityService NationalityService;

    private SceneSetup sceneSetup;
    private long renderedFrameCountOnStart;

    internal readonly List<CarWithMeshesShifter> SelectableCarInstances = new List<CarWithMeshesShifter>();

    private void Start()
    {
        UnityPrefs.HasCompletedTutorialFlag = true; // Because we purposely do the race while not in "fresh install" mode.

        // Recorded so Update can tell when at least one frame has been rendered since Start.
        renderedFrameCountOnStart = Time.renderedFrameCount;

        sceneSetup = FindObjectOfType<SceneSetup>();
        // The backdrop race never ends, so cars keep lapping for as long as the menu is open.
        sceneSetup.NumLapsInRace = int.MaxValue;
        sceneSetup.WaypointsSpline.RefreshImmediately(waitUntilBaked: true, favourReuseOfOldMeshIfAvailable: false);

        var waypointsContainer = new GameObject("WaypointsContainer", new[] { typeof(WaypointsContainer) }).GetComponent<WaypointsContainer>();
        var checkpointsContainer = new GameObject("CheckpointsContainer", new[] { typeof(CheckpointsContainer) }).GetComponent<CheckpointsContainer>();
        checkpointsContainer.WaypointsContainer = waypointsContainer;

        // Now let's try creating the cars.
        var carFactory = new CarFactory(sceneSetup: sceneSetup,
            playerCarJoystick: null, respawnButton: null, carDirectionArrowPrefab: null,
            raceResultsDisplay: null, raceStartManager: null, nameBubblePrefab: null, waypointsContainer: waypointsContainer, checkpointsContainer: checkpointsContainer,
            miniMap: null, replayRecorder: null, gravelEmitterPrefab: GravelEmitterPrefab, nationalityService: NationalityService);
        var carsContainer = new GameObject("Cars").transform;
        // One instance per selectable model, all in their default paint; only the chosen car is
        // repainted below.
        SelectableCarInstances.AddRange(CarModels.SelectableModels.Select(model =>
        {
            var carScript = AddCarToScene(carFactory, carsContainer, new CarCode(model, model.DefaultPaintStyle));
            return new CarWithMeshesShifter(carScript, sceneSetup);
        }));

        // Now pick the current selected car for use as the player.
        var menuCarCode = UnityPrefs.GetCurrentCarCodeForMenu();
        // Matches by prefab name only, so a saved car whose paint differs still finds its model
        // here.
        var anyMatchingCar = SelectableCarInstances.FirstOrDefault(
            x => x.Car.CarCode.Model.PrefabName == menuCarCode.Model.PrefabName);
        if (anyMatchingCar == null)
        {
            // Falls back to the first selectable car when the saved model is not selectable; this
            // throws if there are no selectable models.
            anyMatchingCar = SelectableCarInstances[0];
        }

        var carScriptForPlayer = sceneSetup.PlayerCar = anyMatchingCar.Car;
        carScriptForPlayer.gameObject.SetActive(true);
        // Gives the player car an initial speed of 25 units per second along its backward
        // direction.
        carScriptForPlayer.GetComponent<Rigidbody>().velocity = -carScriptForPlayer.transform.forward * 25f;

        // Paint is applied after selection because every instance was built with the model's
        // default paint style.
        anyMatchingCar.CarPainter.PaintStyle = menuCarCode.PaintStyle;
        anyMatchingCar.CarPainter.UpdateMeshColor();

        // These run after PlayerCar is set, since they may read it.
        FindObjectOfType<MainMenuManager>().InitAndEnable(this);
        FindObjectOfType<MonitorNearestCars>().Init();
        FindObjectOfType<OptimisationManager>().Init();

        // Ensure pops don't occur if they're not expected to.
        AudioListener.pause = false;

        // To avoid wasting an ad unnecessarily nor show an ad which is already stale, refresh it once we get to the main menu.
        AdService.TryFetchNextAd(isAppStartup: false);

        MenuMusic.EnsurePlaying();
    }

    private void Update()
    {
        // Once we've been displayed once, wait for all cars to be rendered,
        // then disable all unselected car scripts. This reduces the frame rate impact
        // of having many cars in the scene.
        if (Time.renderedFrameCount > renderedFrameCountOnStart)
        {
            for (var i = 0; i < SelectableCarInstances.Count; ++i)
            {
                var carScript = SelectableCarInstances[i].Car;
                // The player car stays active; every other car is hidden after its first rendered
                // frame.
                if (carScript != sceneSetup.PlayerCar)
                {
                    carScript.gameObject.SetActive(false);
                }
            }

            // Disables this component so the check runs only once.
            enabled = false;
        }
    }

    private CarScript AddCarToScene(CarFactory carFactory, Transform carsContainer, CarCode carCode)
    {
        var driverInfo = CreateBlankDriverInfo(carCode);
        var carScript = carFactory.AddRaceCar(
            gridStartPos: null,
            driverInfo: driverInfo,
            minNpcSkillInRace: 0.0f,
            maxNpcSkillInRace: 1.0f,
            carCode: driverInfo.CarCode,
            distanceOnSpline: sceneSetup.WaypointsSpline.Length - 10,
            lateralDistance: 0,
            allowLodSwitching: false,
            addToContainer: carsContainer,
            increasedDifficultyAdjustment: 0f,
            raceStartManager: null,
            playerRacesFinishedCount: 0);

        carScript.CarTypeConfig.EnableFakeSuspension = false;
        carScript.TransparencyManager.SetShaderMode(MeshTransparencyManager.ShaderMode.AlphaPlusHalf);

        // Cars must all be in ghost state and under .. or maybe share the .. track AIU, otherwise
        // there's too many collisions to process to update AIU in time.
        var npcController = carScript.GetComponent<NpcController>();
        // Each car's NPC controller points at its own progress watcher, because no real player car
        // exists in this scene.
        npcController.PlayerCar = carScript.GetComponent<LapProgressWatcher>();
        npcController.DrivingMode = NpcController.NpcDrivingMode.JustGoAroundTrack;
        // The ghost layer keeps these cars from colliding with one another.
        carScript.transform.SetLayerWithDescendants(LayerMask.NameToLayer(GhostCarScript.GhostCarLayerName));

        return carScript;
    }

    private static NpcDriver CreateBlankDriverInfo(CarCode carCode)
    {
        // A driver with no name or identity; only the car code matters in the menu scene.
        return new NpcDriver(null, null, carCode, string.Empty, string.Empty, 1.0f);
    }
}
