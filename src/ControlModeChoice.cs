/// <summary>
/// How the player steers. Saved in prefs as its number (UnityPrefs.SetSavedControlMode).
/// </summary>
public enum ControlModeChoice {
	Joystick,
	Tilt
}
