// Stand-in for the Facebook SDK's feed sharing: every post is answered as posted.
using System;

public static class FacebookFeed
{
	public class ShareResult
	{
		public bool Cancelled;
		public string Error;
	}

	public static void FeedShare(string link, string linkName, string linkCaption, string linkDescription, string pictureUrl, Action<ShareResult> callback)
	{
		callback(new ShareResult());
	}
}
