// Stand-in for the Facebook SDK's feed sharing: records each post and answers that it was posted.
using System;
using System.Collections.Generic;

public static class FacebookFeed
{
	public class Post
	{
		public string Link;
		public string LinkName;
		public string LinkCaption;
		public string LinkDescription;
		public string PictureUrl;
	}

	public class ShareResult
	{
		public bool Cancelled;
		public string Error;
		public string PostId;
	}

	/// <summary>
	/// Every post made in this run, oldest first.
	/// </summary>
	public static readonly List<Post> Posts = new List<Post>();

	public static void FeedShare(string link, string linkName, string linkCaption, string linkDescription, string pictureUrl, Action<ShareResult> callback)
	{
		Posts.Add(new Post { Link = link, LinkName = linkName, LinkCaption = linkCaption, LinkDescription = linkDescription, PictureUrl = pictureUrl });
		callback(new ShareResult { PostId = "post-" + Posts.Count });
	}
}
