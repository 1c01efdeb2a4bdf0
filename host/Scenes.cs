// The scenes the code loads by name, as their scene files would hold them: the scripts each scene starts from, the
// objects they look up, and the few values they need. No art: the track is a loop of spline points on flat ground.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public static class Scenes
{
	/// <summary>The one track scene with traffic trucks.</summary>
	public const string TrucksSceneName = "DesertScene";

	public static void Register()
	{
		EngineHost.RegisterScene(GameHost.FirstSceneName, Preloader);
		EngineHost.RegisterScene(LevelLoader.LoadingSceneName, Loading);
		EngineHost.RegisterScene(LevelLoader.MainMenuSceneName, MainMenu);
		EngineHost.RegisterScene(LevelLoader.TutorialSceneName, () => Race(tutorial: true));
		foreach (string scene in Tracks.AllTracks.Select(t => t.SceneInfo.SceneAssetName).Distinct())
			EngineHost.RegisterScene(scene, () => Race(tutorial: false, trucks: scene == TrucksSceneName));
	}

	static void Preloader()
	{
		SceneKit.Begin();
		Transform canvas = Canvas("Canvas");
		var preloader = SceneKit.Add<PreloaderManager>("Preloader", canvas);
		preloader.MinTimeBeforeTransitionToMenu = 2f;
		preloader.ExitFadeOutDuration = 0.5f;
		preloader.ProgressBarBackground = Rect("ProgressBarBackground", canvas, 600f);
		preloader.ProgressBarProgress = Rect("ProgressBarProgress", preloader.ProgressBarBackground, 0f);
		SceneKit.FillAll();
		preloader.HeadphonesNoticeCanvasGroup.gameObject.SetActive(false);
	}

	static void Loading()
	{
		SceneKit.Begin();
		Transform canvas = Canvas("Canvas");
		var loader = SceneKit.Add<LevelLoader>("LevelLoader", canvas);
		loader.MainMixer = new AudioMixer();
		loader.TargetMixerSnapshot = new AudioMixerSnapshot();
		loader.ProgressValue = Rect("ProgressValue", Rect("ProgressBar", canvas, 600f), 0f);
		SceneKit.FillAll();
	}

	static void MainMenu()
	{
		SceneKit.Begin();
		SceneKit.Add<MainMenuScenePreparer>("MainMenuScenePreparer");   // first: its Start makes the cars
		SceneKit.SharedUnfilled<ReplayRecorder>("ReplayRecorder");   // the cars' lap watchers look it up; nothing replays here
		Track();
		Transform worldCamera = CameraRig();
		SceneKit.Shared<NationalityService>("NationalityService");
		SceneKit.Shared<MonitorNearestCars>("MonitorNearestCars");
		SceneKit.Shared<OptimisationManager>("OptimisationManager");

		Transform canvas = Canvas("MenuCanvas");
		var uiCamera = UiCamera();
		var manager = SceneKit.Shared<MainMenuManager>("MainMenuManager");
		manager.enabled = false;   // InitAndEnable enables it
		manager.WorldCamera = worldCamera;
		manager.UICamera = uiCamera.transform;
		manager.UICanvas = canvas;
		manager.MovingContainer = SceneKit.NewObject("MovingContainer", canvas).transform;
		Transform panesContainer = SceneKit.NewObject("Panes", manager.MovingContainer).transform;
		manager.OverlaysContainer = SceneKit.NewObject("Overlays", canvas).transform;
		manager.ModalOverlaysShadow = SceneKit.Add<Image>("ModalOverlaysShadow", manager.OverlaysContainer);
		manager.ModalOverlaysShadow.gameObject.SetActive(false);
		SceneKit.Shared<CanvasElementActivationManager>("CanvasElementActivationManager", canvas);
		var problemBar = SceneKit.Shared<NetworkProblemBar>("NetworkProblemBar", canvas, typeof(Animator));   // its slide animations
		SceneKit.Add<TMPro.TextMeshProUGUI>("Message", problemBar.transform);
		SceneKit.Shared<SyncProgress>("SyncProgress", canvas);
		SceneKit.Shared<NetworkUnavailableOverlay>("NetworkUnavailableOverlay", canvas);
		SceneKit.Shared<IAPValidationPendingUI>("IAPValidationPendingUI", canvas);
		var debugLauncher = SceneKit.Shared<DebugOverlayLauncher>("DebugOverlayLauncher", canvas);
		debugLauncher.LeftButton = LabelledButton("LeftButton", debugLauncher.transform);
		debugLauncher.RightButton = LabelledButton("RightButton", debugLauncher.transform);
		debugLauncher.LeftButton.onClick.AddListener(debugLauncher.ClickedLeft);
		debugLauncher.RightButton.onClick.AddListener(debugLauncher.ClickedRight);
		SceneKit.Shared<TrackLogos>("TrackLogos");   // every track tile's logos
		SceneKit.Shared<DownloadManager>("DownloadManager");   // downloads go on while their overlay is hidden
		RenderSettings.skybox = BlankMaterial();

		// Every pane and overlay, one each, hidden until the menu manager shows it.
		var panes = SceneKit.Shared<MenuPanes>("MenuPanes");
		foreach (Type type in typeof(MenuPaneBase).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(MenuPaneBase)) && !t.IsAbstract))
		{
			bool isPane = type.Name.StartsWith("Pane_");
			GameObject go = SceneKit.NewObject(type.Name, isPane ? panesContainer : manager.OverlaysContainer, ui: true);
			go.SetActive(false);
			var pane = (MenuPaneBase)SceneKit.Share(go.AddComponent(type));
			FieldInfo slot = typeof(MenuPanes).GetField(type.Name);
			if (slot != null)
				slot.SetValue(panes, pane);
		}
		SceneKit.FillAll();
		((Pane_PreRaceCarSelection)panes.Pane_PreRaceCarSelection).SelectedCarInfoPanel.AddComponent<CanvasGroup>();
		var flagPicker = manager.OverlaysContainer.GetComponentInChildren<FlagPicker>(true);   // a scroll list of flag buttons
		flagPicker.gameObject.AddComponent<ScrollRect>();
		flagPicker.ButtonTemplate.gameObject.AddComponent<Image>();
		var leaguesList = (Pane_SinglePlayerLeaguesList)panes.Pane_SinglePlayerLeaguesList;   // groups in the list, leagues in each group
		leaguesList.GroupTemplate.transform.SetParent(leaguesList.GroupsListContainer, false);
		leaguesList.GroupTemplate.LeagueInGroupTemplate.SetParent(leaguesList.GroupTemplate.LeaguesInGroupContainer.transform, false);
		leaguesList.GroupTemplate.LeagueInGroupTemplate.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
		var careerTable = (Pane_SinglePlayerLeagueTable)panes.Pane_SinglePlayerLeagueTable;
		careerTable.PlayerNameLabel.gameObject.AddComponent<LayoutElement>();   // sized to the name
		var careerRow = SceneKit.Add<Image>("Row", careerTable.RowsContainer).transform;
		SceneKit.Add<TMPro.TextMeshProUGUI>("Rank", careerRow);   // the first row, which the others copy
		SceneKit.Add<Image>("Flag", careerRow);
		SceneKit.Add<TMPro.TextMeshProUGUI>("Name", careerRow);
		SceneKit.Add<TMPro.TextMeshProUGUI>("Points", careerRow);
		SceneKit.Add<Image>("UpDownArrow", careerRow);
		var leagueTable = (Pane_MultiplayerFriendsLeagueTable)panes.Pane_MultiplayerFriendsLeagueTable;   // each race tab is labelled
		SceneKit.Add<TMPro.TextMeshProUGUI>("Label", leagueTable.RaceTabButtonTemplate.transform);
		foreach (Type part in new[] { typeof(Button), typeof(Image), typeof(CanvasGroup) })   // a tab is a button
			leagueTable.RaceTabButtonTemplate.gameObject.AddComponent(part);
		var resultRow = leagueTable.LeagueResultsTab.RowTemplate;   // a points cell per race, beside the row's other cells
		resultRow.RacePointsTemplate = SceneKit.Add<TMPro.TextMeshProUGUI>("RacePointsTemplate", SceneKit.NewObject("RacePoints", resultRow.transform).transform).transform;
		var gameModePane = (Pane_GameMode)panes.Pane_GameMode;   // the invite poll, on the panes that show invites
		InvitePoll(gameModePane).AddListener(gameModePane.OnReceivedInvites);
		var friendsHome = (Pane_MultiplayerHome)panes.Pane_MultiplayerHome;
		InvitePoll(friendsHome).AddListener(friendsHome.OnReceivedInvites);
		((Pane_GlobalMultiplayerHome)panes.Pane_GlobalMultiplayerHome).LeaderboardContentsContainer.gameObject.AddComponent<CanvasGroup>();   // faded in
		Transform overlays = manager.OverlaysContainer;
		debugLauncher.OnCorrectSequence.AddListener(overlays.GetComponentInChildren<DebugMenuOverlay>(true).Show);
		overlays.GetComponentInChildren<RestartSeasonConfirmationPrompt>(true).Title.text = "Restart the {0} season?";   // title templates
		overlays.GetComponentInChildren<GlobalMultiplayerRestartLevelConfirmationPrompt>(true).Title.text = "Restart level {0}?";
		var buyCoins = overlays.GetComponentInChildren<BuyCoinsOverlay>(true);   // each coin pack is a button
		foreach (var option in new[] { buyCoins.BuyCoinsOptionTemplate, buyCoins.BuyCoinsFeaturedOption })
			option.gameObject.AddComponent<Button>().image = option.gameObject.AddComponent<Image>();
		var creator = friendsHome.FriendsLeagueCreator;   // the track picker's first tile, which the others copy
		SceneKit.Add<TrackPickerEntry>("TrackPickerEntry", creator.TrackPickerItemsContainer);
		creator.CreationControls.gameObject.AddComponent<CanvasGroup>();   // faded between the two views
		creator.InviteControls.gameObject.AddComponent<CanvasGroup>();
		creator.LeagueNameField.characterLimit = 30;
		var chat = leagueTable.ChatTab;   // the pull-to-refresh spinner heads the chat's scroll list
		chat.PullToFetchNewMessages.transform.SetParent(chat.ScrollRect.content, false);
		chat.PullToFetchNewMessages.gameObject.AddComponent<CanvasGroup>();
		chat.PullToFetchNewMessages.gameObject.AddComponent<LayoutElement>();
		SceneKit.Add<Image>("Spinner", chat.PullToFetchNewMessages.transform, typeof(Animator));
		var paints = ((Pane_PreRaceCarSelection)panes.Pane_PreRaceCarSelection).PaintPicker.SwatchTemplate;   // a swatch shows its paint and name
		paints.image = paints.gameObject.AddComponent<Image>();
		SceneKit.Add<TMPro.TextMeshProUGUI>("Label", paints.transform);
		SceneKit.FillAll();
		GiveTemplatesTheirOwnLists(canvas);
		SceneKit.ManageAllContainers();
	}

	static void Race(bool tutorial, bool trucks = false)
	{
		SceneKit.Begin();
		// The grid is built first (its Start makes the cars that the other scripts' Start look up), as the
		// project's script execution order has it.
		var raceStart = SceneKit.Shared<RaceStartManager>("GridPreparer");
		var grid = SceneKit.Share(raceStart.gameObject.AddComponent<GridPreparer>());
		SceneSetup setup = Track();
		CameraRig();
		SceneKit.Shared<NationalityService>("NationalityService");
		SceneKit.Shared<MonitorNearestCars>("MonitorNearestCars");
		SceneKit.Shared<OptimisationManager>("OptimisationManager");
		SceneKit.Shared<NameBubblesManager>("NameBubblesManager");
		var qualityMenu = SceneKit.Shared<QualityMenu>("QualityMenu");   // the developers' settings window, opened by Show
		qualityMenu.enabled = false;
		SceneKit.Shared<WaypointsContainer>("WaypointsContainer");
		SceneKit.Shared<CheckpointsContainer>("CheckpointsContainer");

		Transform canvas = Canvas("RaceCanvas");
		var uiCamera = UiCamera();
		qualityMenu.GUICanvas = canvas.GetComponent<Canvas>();
		SceneKit.Shared<CanvasElementActivationManager>("CanvasElementActivationManager");   // beside the canvas: the placement screen hides every canvas child
		SceneKit.Shared<RaceStartBleeper>("RaceStartBleeper", null, typeof(AudioSource));
		var results = SceneKit.Shared<RaceResultsDisplay>("RaceResultsDisplay", canvas);
		results.RowsContainer = SceneKit.NewObject("Rows", results.transform);
		results.RowTemplate = SceneKit.Add<Image>("RowTemplate", results.RowsContainer.transform).gameObject;
		foreach (string column in new[] { "Pos", "Name", "Time" })
			SceneKit.Add<Text>(column, results.RowTemplate.transform);
		results.ExitToMenusButton = SceneKit.Add<Button>("ExitToMenusButton", results.transform, typeof(Image));   // it fades its image in
		results.WatchVideoAdContainer = SceneKit.Add<LayoutElement>("WatchVideoAd", results.transform, typeof(CanvasGroup)).gameObject;
		SceneKit.Shared<RankAndLapReadouts>("RankAndLapReadouts", canvas);
		SceneKit.Shared<MiniMap>("MiniMap", canvas).MarkerMaterial = BlankMaterial();
		SceneKit.Shared<RespawnButton>("RespawnButton", canvas).gameObject.SetActive(false);   // shown when the car is stuck
		SceneKit.Shared<InGameGUIToggler>("InGameGUIToggler", canvas);
		SceneKit.Shared<PauseMenu>("PauseMenu", canvas).gameObject.SetActive(false);
		var replayControls = SceneKit.Shared<ReplayControls>("ReplayControls", canvas);
		replayControls.gameObject.SetActive(false);
		SceneKit.Shared<RaceEndManager>("RaceEndManager", canvas);
		SceneKit.Shared<ReplayRecorder>("ReplayRecorder");
		grid.UiCamera = uiCamera;
		grid.ControllersContainer = Stretch(SceneKit.NewObject("Controllers", canvas).transform, Vector2.zero);   // joysticks are placed from its lower left
		grid.JoystickPrefab = Resources.Load<GameObject>(Prefabs.Joystick).GetComponent<MovableJoystick>();
		grid.CarDirectionArrowPrefab = Resources.Load<GameObject>(Prefabs.CarDirectionArrow);
		grid.NameBubblePrefab = Resources.Load<GameObject>(Prefabs.NameBubble);
		grid.DevModeReplayCars = new DevModeReplayCar[0];
		// The joystick placement screen (opened from a button wired in the inspector), over the race canvas.
		var placeJoystick = SceneKit.Shared<PlaceJoystickScreen>("PlaceJoystickScreen", canvas);
		Stretch(placeJoystick.transform, Vector2.zero);
		placeJoystick.Canvas = canvas.GetComponent<Canvas>();
		placeJoystick.ControllersContainer = grid.ControllersContainer;
		placeJoystick.gameObject.SetActive(false);
		if (tutorial)
		{
			SceneKit.Shared<TutorialOrchestrator>("TutorialOrchestrator", canvas);
			// A corner trigger a quarter and three quarters of the way round the loop, which bends left all the way.
			foreach (float quarter in new[] { 1f, 3f })
			{
				var corner = SceneKit.Add<TutorialCornerTrigger>("CornerTrigger" + quarter, setup.transform);
				corner.transform.position = setup.WaypointsSpline.InterpolateByDistance(setup.WaypointsSpline.Length * quarter / 4f);
				corner.GetComponent<SphereCollider>().radius = 20f;
				corner.WarningMessage = "Slow down for the bend!";
				corner.IsEagerSteeringGuidanceZone = true;
				corner.SteeringMessage = "Steer left into the bend";
				corner.SteeringMessageMinDirectedAngle = -20f;
			}
		}
		if (trucks)
			Trucks();
		SceneKit.FillAll();
		results.RequestFeedbackPanel.gameObject.SetActive(false);   // shown when the criteria are met
		foreach (var mode in new[] { CameraSwitcher.CameraMode.None, CameraSwitcher.CameraMode.FollowObjectMidFixed, CameraSwitcher.CameraMode.TracksideStatic,
			CameraSwitcher.CameraMode.DriverView, CameraSwitcher.CameraMode.Scripted })
		{
			// The replay's camera choices; the first turns automatic switching back on.
			var button = SceneKit.Add<CameraModeButton>(mode.ToString(), replayControls.CameraModeButtonsContainer, typeof(Button), typeof(Image));
			button.CameraMode = mode;
			button.EnableAutoSwitching = mode == CameraSwitcher.CameraMode.None;
		}
		placeJoystick.DraggableJoystick.UiCamera = uiCamera;   // the preview joystick, placed like the real one
		Prefabs.AnchorLowerLeft(placeJoystick.DraggableJoystick);
		Stretch(placeJoystick.AllowedJoystickRect, new Vector2(0.5f, 0.5f));
		SceneKit.ManageAllContainers();
	}

	/// <summary>The trucks' highway, a loop round the track: the trucks manager drives one truck along the path that the
	/// editor bakes from the loop (a sample every InterpolationDistance).</summary>
	static void Trucks()
	{
		var manager = SceneKit.Shared<TrucksManager>("TrucksManager");
		manager.Speed = 20f;
		var drive = manager.GetComponent<DriveAlongSpline>();
		drive.Spline = Loop("Highway", manager.transform, 200f);
		drive.TotalDistance = drive.Spline.Length;
		drive.PrecomputedPath = Enumerable.Range(0, Mathf.CeilToInt(drive.TotalDistance / drive.InterpolationDistance) + 1)
			.Select(i => Mathf.Min(i * drive.InterpolationDistance, drive.TotalDistance))
			.Select(d => new DriveAlongSpline.MovementSnapshot { Position = drive.Spline.InterpolateByDistance(d), Rotation = Quaternion.LookRotation(drive.Spline.GetTangentByDistance(d)) })
			.ToArray();
		manager.VehicleInstancesContainer = SceneKit.NewObject("Trucks", manager.transform).transform;
		var truck = SceneKit.Add<TruckScript>("Truck", manager.VehicleInstancesContainer, typeof(Rigidbody), typeof(CarTypeConfig), typeof(CarPainter));
		truck.transform.position = drive.PrecomputedPath[0].Position;
		var body = Prefabs.Mesh("Body", truck.transform);
		truck.GetComponent<CarTypeConfig>().BodyMeshesContainer = body.transform;
		truck.GetComponent<CarPainter>().MaterialToPaint = body.sharedMaterial;
		drive.ObjectBeingDriven = truck.transform;
	}

	/// <summary>The track: SceneSetup with flat terrain, a closed waypoint loop, two racing lines beside it and
	/// four checkpoints round it (the first on the start/finish line, where the loop starts).</summary>
	static SceneSetup Track()
	{
		var setup = SceneKit.Shared<SceneSetup>("SceneSetup");
		var terrain = SceneKit.Add<Terrain>("Terrain", setup.transform, typeof(TerrainCollider));
		terrain.terrainData = new TerrainData();
		terrain.transform.position = new Vector3(-500f, 0f, -500f);
		setup.Terrain = terrain;
		setup.WaypointsSpline = Loop("Waypoints", setup.transform, 150f);
		setup.RacingLineSplines = new[] { Loop("RacingLineInside", setup.transform, 146f), Loop("RacingLineOutside", setup.transform, 154f) };
		setup.CheckpointsContainer = SceneKit.NewObject("Checkpoints", setup.transform).transform;
		for (int i = 0; i < 4; i++)
		{
			float distance = setup.WaypointsSpline.Length * i / 4f;
			var checkpoint = SceneKit.Add<SphereCollider>("Checkpoint" + i, setup.CheckpointsContainer);
			checkpoint.tag = "Trigger:Checkpoint";   // the tag the cars' lap watchers look for
			checkpoint.transform.position = setup.WaypointsSpline.InterpolateByDistance(distance);
			checkpoint.transform.rotation = Quaternion.LookRotation(setup.WaypointsSpline.GetTangentByDistance(distance));
		}
		SceneKit.Add<SkidRenderer>("SkidRenderer", null, typeof(MeshFilter), typeof(MeshRenderer));
		SceneKit.Shared<GhostedMaterialManager>("GhostedMaterialManager");
		SceneKit.Shared<GameObjectToTagCache>("GameObjectToTagCache");
		SceneKit.Shared<PausedUpdateHelper>("PausedUpdateHelper");
		SceneKit.Shared<RenderTerrainViaRenderTexture>("RenderTerrainViaRenderTexture");
		SceneKit.Shared<ShadowVolumeSource>("ShadowVolumeSource");
		SceneKit.Shared<ShadowVolumeRenderer>("ShadowVolumeRenderer");
		return setup;
	}

	/// <summary>A closed spline through 24 points on a circle round the origin, anticlockwise seen from above.</summary>
	static CurvySpline Loop(string name, Transform parent, float radius)
	{
		var spline = SceneKit.Add<CurvySpline>(name, parent);
		spline.Closed = true;
		for (int i = 0; i < 24; i++)
		{
			float angle = i * Mathf.PI * 2f / 24f;
			SceneKit.Add<CurvySplineSegment>("CP" + i, spline.transform).transform.position = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
		}
		spline.RefreshImmediately();
		return spline;
	}

	/// <summary>The world camera with its camera behaviours: those the switcher turns on by mode start off.</summary>
	static Transform CameraRig()
	{
		var camera = SceneKit.Add<Camera>("Main Camera", null, typeof(AudioListener), typeof(Skybox));
		camera.tag = "MainCamera";
		camera.transform.position = new Vector3(0f, 10f, -180f);
		camera.GetComponent<Skybox>().material = BlankMaterial();
		GameObject go = camera.gameObject;
		foreach (Type switched in new[] { typeof(FollowObject), typeof(TiltFollowObject), typeof(MountedOnTarget), typeof(OnTrackSpline), typeof(DollyCam), typeof(ScriptedCamera) })
			SceneKit.Share((MonoBehaviour)go.AddComponent(switched)).enabled = false;
		SceneKit.Share(go.AddComponent<MirrorCamera>());
		SceneKit.Share(go.AddComponent<FadeInFromBlack>());
		SceneKit.Share(go.AddComponent<CameraSwitcher>());
		return camera.transform;
	}

	/// <summary>Rows are cloned beside their template, which is the first child of a list of its own in the scene
	/// files: each "...Template" reference the filler made as a child of its script is moved into one.</summary>
	static void GiveTemplatesTheirOwnLists(Transform root)
	{
		foreach (MonoBehaviour script in root.GetComponentsInChildren<MonoBehaviour>(true))
			foreach (FieldInfo f in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
			{
				object value = f.Name.EndsWith("Template") ? f.GetValue(script) : null;
				Transform template = value is Component c ? c.transform : (value as GameObject)?.transform;
				if (template != null && template.parent == script.transform)
					template.SetParent(SceneKit.NewObject(f.Name + "List", script.transform).transform, false);
			}
	}

	static UnityEngine.Events.UnityEvent InvitePoll(MenuPaneBase pane)
	{
		var poll = pane.gameObject.AddComponent<PollForInvites>();
		poll.ReceivedNewInvites = new UnityEngine.Events.UnityEvent();
		return poll.ReceivedNewInvites;
	}

	static Button LabelledButton(string name, Transform parent)
	{
		var button = SceneKit.Add<Button>(name, parent, typeof(Image));
		SceneKit.Add<TMPro.TextMeshProUGUI>("Label", button.transform);
		return button;
	}

	static Material BlankMaterial() => new Material((Shader)null);

	/// <summary>A root canvas: it covers the screen, a world unit a pixel.</summary>
	static Transform Canvas(string name)
	{
		var canvas = SceneKit.Add<Canvas>(name, null, typeof(CanvasScaler));
		return Stretch(canvas.transform, new Vector2(0.5f, 0.5f));
	}

	/// <summary>The UI camera, as far in front of the canvas as makes the canvas fill its view.</summary>
	static Camera UiCamera()
	{
		var camera = SceneKit.Add<Camera>("UICamera");
		camera.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, -Screen.height / 2f / (float)Math.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2f));
		return camera;
	}

	/// <summary>Fills its parent (or the screen), with its pivot where given.</summary>
	static RectTransform Stretch(Transform transform, Vector2 pivot)
	{
		var rect = (RectTransform)transform;
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.pivot = pivot;
		rect.sizeDelta = Vector2.zero;
		rect.anchoredPosition = Vector2.zero;
		return rect;
	}

	static RectTransform Rect(string name, Transform parent, float width)
	{
		var rect = (RectTransform)SceneKit.NewObject(name, parent, ui: true).transform;
		rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
		return rect;
	}
}
