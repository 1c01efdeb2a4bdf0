/// <summary>
/// The side of the car a wheel is on.
/// </summary>
public enum WheelSide {
	Left,
	Right
}
