/*
 * Pausing freezes timeScale and audio, shows the pause panel and hides the in-game GUI; Hide
 * reverses this. QuitGame asks for forfeit confirmation when a race result could still be saved.
 * The debug methods finish AI cars one after another so the player crosses the line at a chosen
 * position.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System;

public class PauseMenu : MonoBehaviour
{
    public InGameGUIToggler InGameGUIToggler;
    public GameObject PrimaryPauseUIContainer;
    public GameObject ForfeitRaceUIContainer;
    public CanvasElementActivationManager CanvasElementActivationManager;
    public UnityEngine.UI.Button[] DebugBuildButtons;
    public UnityEngine.UI.Button ActionReplayButton;
    public RaceStartManager RaceStartManager;
    public RaceEndManager RaceEndManager;

    public static bool IsPaused;

	public void Show()
	{
        Time.timeScale = 0;
        IsPaused = true;
        AudioListener.pause = true;
        this.CanvasElementActivationManager.SetCanvasElementActivation(this.gameObject, true, false);
        PrimaryPauseUIContainer.SetActive(true);
        ForfeitRaceUIContainer.SetActive(false);
        InGameGUIToggler.SetInGameGUIVisibility(false);
        // The replay button is offered only once the race has started.
        ActionReplayButton.gameObject.SetActive(RaceStartManager.RaceHasStarted);

        foreach (Button button in DebugBuildButtons)
        {
            button.gameObject.SetActive(false);
        }
	}

	public void Hide()
	{
        Time.timeScale = 1;
        IsPaused = false;
        AudioListener.pause = false;
        this.CanvasElementActivationManager.SetCanvasElementActivation(this.gameObject, false, false);
        InGameGUIToggler.SetInGameGUIVisibility(true);
	}

	public void QuitGame(bool force)
	{
        // Check if we've got anything saveable if we quit early - hide main menu if so
        CarScript playerCar = FindObjectOfType<SceneSetup>().PlayerCar;
        // Something is saveable when the player car exists, has a driver GUID and has not saved a
        // result; passing force skips the forfeit panel.
        bool weCanPotentiallySaveSomething = (playerCar != null) && (!String.IsNullOrEmpty(playerCar.DriverGuid)) && (!playerCar.LapProgressWatcher.HasSavedRaceResult);
        if (weCanPotentiallySaveSomething && !force)
        {
            PrimaryPauseUIContainer.SetActive(false);
            ForfeitRaceUIContainer.SetActive(true);
        }
        else
        {
            PrimaryPauseUIContainer.SetActive(false);
            ForfeitRaceUIContainer.SetActive(false);
            RaceEndManager.ExitBackToMenus();
        }
	}

    public void DebugFinishFirst()
    {
        SceneSetup sceneSetup = FindObjectOfType<SceneSetup>();
        sceneSetup.StartCoroutine(DebugFinishNth(1));
        
    }
	
	public void DebugFinishMid()
	{
		SceneSetup sceneSetup = FindObjectOfType<SceneSetup>();
		int numCars = sceneSetup.RaceCarsContainer.childCount;
		sceneSetup.StartCoroutine(DebugFinishNth(1 + numCars/2)); // If numCars is even, we'll end up with an extra 0.5 cars after us, rounding up; if odd, we'll end up with an extra car after us, ok, too.
	}

    public void DebugFinishLast()
    {
		SceneSetup sceneSetup = FindObjectOfType<SceneSetup>();
		int n = sceneSetup.RaceCarsContainer.childCount;
		sceneSetup.StartCoroutine(DebugFinishNth(n + 1));
	}

    private IEnumerator DebugFinishNth(int n)
    {
        // Get cars
        SceneSetup sceneSetup = FindObjectOfType<SceneSetup>();
        Transform carsContainer = sceneSetup.RaceCarsContainer;
        // The loop runs childCount + 1 times, so n = childCount + 1, as passed by DebugFinishLast,
        // is reached after every child has been processed.
        for (int i = 0; i < carsContainer.childCount + 1; i++)
        {
            // The player completes on iteration n - 1. With n = 1, the player finishes
            // immediately, before any other car.
            if (i + 1 == n)
            {
                sceneSetup.PlayerCar.LapProgressWatcher.HandleRaceCompletion();
                yield break;
            }
            else if (i < carsContainer.childCount)
            {
                CarScript car = carsContainer.GetChild(i).GetComponent<CarScript>();
                if (!car.IsPlayerCar)
                {
                    car.LapProgressWatcher.HandleRaceCompletion();

                    // While the game is paused, timeScale is 0, so the wait uses unscaled time;
                    // 0.05 s gaps keep the finishes in sequence.
                    yield return sceneSetup.StartCoroutine(AnimationUtils.WaitForSecondsIgnoreTimescale(0.05f));
                }
            }
        }
    }
}
