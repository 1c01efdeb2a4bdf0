public static class GameManager
{
	/// <summary>
	/// Multiplies every car sound volume; 1 leaves them unchanged.
	/// </summary>
	public static float GlobalCarAudioVolumeAdjustment = 1f;
}
