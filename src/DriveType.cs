/// <summary>
/// Which wheels a car's engine drives (CarTypeConfig).
/// </summary>
public enum DriveType {
	FrontWheelDrive,
	AllWheelDrive
}
