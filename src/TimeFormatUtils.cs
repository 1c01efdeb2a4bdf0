public static class TimeFormatUtils
{
	public static float MillisecondsToSeconds(int milliseconds)
	{
		return milliseconds / 1000f;
	}
}
