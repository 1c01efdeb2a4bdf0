using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs the tutorial scene's race. It sets the race up before the grid is built (the player alone,
/// in the menu's current car, under the Tutorial league type), lets the player drive once the
/// countdown ends, passes on the corner warnings and steering hints of the scene's tutorial corner
/// triggers, records the tutorial's analytics, and once the last lap is done marks the tutorial as
/// completed and goes to the main menu.
/// </summary>
public class TutorialOrchestrator : MonoBehaviour
{
	public int NumLapsInRace = 2;
	public Text MessageText;
	public float MessageDisplaySeconds = 3f;
	public float ExitToMenuDelaySeconds = 4f;
	/// <summary>
	/// Offered on a first attempt when the device can tilt: steer with the joystick or by tilting.
	/// </summary>
	public GameObject ControlModeChoicePanel;
	public Button JoystickModeButton;
	public Button TiltModeButton;

	private CarScript playerCar;
	private MovableJoystick joystick;
	private ControllerBase npcController;
	private bool isFirstAttempt;
	private int numSteeringGuidances;
	private float hideMessageAtTime;

	/// <summary>
	/// Runs before any Start, so the grid preparer builds this race rather than whichever one was
	/// set up last.
	/// </summary>
	void Awake()
	{
		isFirstAttempt = !UnityPrefs.HasCompletedTutorialFlag;

		var playerDriver = new PcDriver(null, null, "You");
		var raceStartInfo = new LevelLoader.RaceStartInfo
		{
			RaceId = Race.TutorialRaceId,
			RaceSequenceNumber = 0,
			RaceLeagueGuid = string.Empty,
			RaceLeagueType = LeagueType.Tutorial,
			NumLapsInRace = NumLapsInRace,
			Track = null,
			Drivers = new[] { new LevelLoader.DriverWithStartGridPos(1, playerDriver, UnityPrefs.GetCurrentCarCodeForMenu(), null) },
			SkipCountdown = false,
			PlayerAllTimeFinishedRacesCount = 0,
		};
		LevelLoader.StartRaceOnCurrentScene(raceStartInfo);

		AnalyticsService.RecordStartedTutorial(isFirstAttempt);
	}

	void Start()
	{
		JoystickModeButton.onClick.AddListener(() => OnControlModeChosen(ControlModeChoice.Joystick));
		TiltModeButton.onClick.AddListener(() => OnControlModeChosen(ControlModeChoice.Tilt));
	}

	/// <summary>
	/// Called by the grid preparer once the cars are built. The NPC controller is set up for the
	/// player's own car but doesn't drive it: it knows the ideal line, which the steering hints
	/// compare the player's steering with.
	/// </summary>
	public void Init(CarScript playerCar, MovableJoystick joystick, ControllerBase npcController)
	{
		this.playerCar = playerCar;
		this.joystick = joystick;
		this.npcController = npcController;

		MessageText.gameObject.SetActive(false);
		ControlModeChoicePanel.SetActive(isFirstAttempt && TiltInput.IsSupportedByDevice());

		foreach (var cornerTrigger in FindObjectsOfType<TutorialCornerTrigger>())
			cornerTrigger.Init(playerCar, ShowMessage);

		FindObjectOfType<RaceStartManager>().OnRaceStart(() =>
		{
			joystick.EnableMovement = true;
		});

		playerCar.LapProgressWatcher.OnLapStartFinish(OnLapStartFinish);
	}

	void Update()
	{
		if (MessageText.gameObject.activeSelf && Time.time >= hideMessageAtTime)
			MessageText.gameObject.SetActive(false);

		// Hints are given only while the player drives, in a guidance zone, against the ideal line.
		var trigger = TutorialCornerTrigger.CurrentEagerSteeringGuidanceTrigger;
		if (trigger == null || playerCar == null || !(playerCar.CarController is JoystickController) || !joystick.EnableMovement)
			return;

		var deltaAngle = Mathf.DeltaAngle(playerCar.CarController.GetDesiredWorldAngle(), npcController.GetDesiredWorldAngle());
		var message = trigger.GetSteeringGuidanceMessageOrNull(deltaAngle);
		if (message != null)
		{
			numSteeringGuidances++;
			ShowMessage(message);
		}
	}

	private void OnControlModeChosen(ControlModeChoice choice)
	{
		ControlMode.CurrentChoice = choice;
		joystick.RefreshAppearanceToMatchControlMode();
		ControlModeChoicePanel.SetActive(false);
		AnalyticsService.RecordFirstRunControlModeChoice(choice);
	}

	private void OnLapStartFinish(int lapsCompleted, int totalLaps)
	{
		// The first crossing of the line only starts the first lap.
		if (lapsCompleted < 1)
			return;

		var lapProgressWatcher = playerCar.LapProgressWatcher;
		var lapTimes = lapProgressWatcher.AllLapTimes;
		AnalyticsService.RecordTutorialLapCompleted(lapsCompleted, lapTimes[lapTimes.Count - 1], lapProgressWatcher, numSteeringGuidances);

		if (lapsCompleted == totalLaps)
		{
			AnalyticsService.RecordFinishedTutorial(lapProgressWatcher, numSteeringGuidances);
			UnityPrefs.HasCompletedTutorialFlag = true;
			BackgroundWorker.Instance.CallbackOnForegroundThreadAfterDelay(() =>
			{
				LevelLoader.ShowMenuSceneViaLoadingScene(LevelLoader.MenuEntryPoint.Default);
			}, ExitToMenuDelaySeconds);
		}
	}

	private void ShowMessage(string message)
	{
		MessageText.text = message;
		MessageText.gameObject.SetActive(true);
		hideMessageAtTime = Time.time + MessageDisplaySeconds;
	}
}
