/*
 * Lazily loads the chosen control mode from saved preferences on first read and falls back to the
 * default when nothing is saved. A saved Tilt choice is changed to Joystick, and that change is
 * saved, when the device cannot tilt. Setting the property stores the value and saves it at once.
 */
using UnityEngine;

public static class ControlMode {
	
	private const ControlModeChoice DefaultControlMode = ControlModeChoice.Joystick;
	private static ControlModeChoice currentChoice;
	private static bool currentChoiceIsLoadedFromPrefs = false;
	
	
	public static ControlModeChoice CurrentChoice {
		get {
			if (!currentChoiceIsLoadedFromPrefs) {
				LoadAndValidateChosenControlMode();
				currentChoiceIsLoadedFromPrefs = true;
			}
			return currentChoice;
		}
		
		set {
			currentChoice = value;
			UnityPrefs.SetSavedControlMode(currentChoice);
		}
	}
	
	private static void LoadAndValidateChosenControlMode() {
		
		// The out parameter overwrites currentChoice even when nothing is found, so the default
		// must be assigned afterwards.
		if (!UnityPrefs.TryGetSavedControlMode(out currentChoice)) {
			currentChoice = DefaultControlMode;
		}
		
		// Validate the value loaded from prefs. Tilt can't work on all devices
		if (currentChoice == ControlModeChoice.Tilt && !TiltInput.IsSupportedByDevice()) {
			currentChoice = ControlModeChoice.Joystick;
			UnityPrefs.SetSavedControlMode(currentChoice);
		}
	}
}
