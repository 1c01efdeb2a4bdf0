// Stand-in for Stan's Assets' UM_ShareUtility: shares to Twitter and the native share sheet, recorded so a test can read them back.
using System.Collections.Generic;
using UnityEngine;

public static class UM_ShareUtility
{
	public class Share
	{
		public string Channel;   // "twitter" or "media"
		public string Caption;
		public string Message;
	}

	public static readonly List<Share> RecordedShares = new List<Share>();

	public static void TwitterShare(string message, Texture2D image)
	{
		RecordedShares.Add(new Share { Channel = "twitter", Message = message });
	}

	public static void ShareMedia(string caption, string message, Texture2D image)
	{
		RecordedShares.Add(new Share { Channel = "media", Caption = caption, Message = message });
	}
}
