/// <summary>
/// What a watched video ad offer gave: Success when the video was completed (and any reward
/// paid), and the coin balance afterwards, reported whether or not anything was paid.
/// </summary>
public class VideoAdResult
{
	public bool Success;
	public int NewCoinBalance;
}
