using System;

/// <summary>
/// Posts a link to the player's Facebook feed through the Facebook SDK.
/// </summary>
public static class FacebookPoster
{
	/// <summary>
	/// didSend is false both when the user cancelled and when it failed; error is set only for a
	/// failure.
	/// </summary>
	public class PostResult
	{
		public bool didSend;
		public string error;
	}

	public static void PostToFeed(string url, string name, string caption, string description, string imageUrl, Action<PostResult> callback)
	{
		FacebookFeed.FeedShare(url, name, caption, description, imageUrl, shareResult =>
		{
			callback(new PostResult
			{
				didSend = !shareResult.Cancelled && string.IsNullOrEmpty(shareResult.Error),
				error = shareResult.Error
			});
		});
	}
}
