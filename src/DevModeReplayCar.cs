using System;

/// <summary>
/// One replay car for a track scene launched directly in development: the race result (and its
/// replay) is read from the local database by race id and driver guid.
/// </summary>
[Serializable]
public class DevModeReplayCar
{
	public int RaceIdFromLocalDb;
	public string DriverGuidFromLocalDb;
	/// <summary>
	/// A solid car is driven by its replay and can be collided with; otherwise it is a ghost.
	/// </summary>
	public bool IsSolid;
}
