// Stand-in for Stan's Assets' AndroidMessage: a native message dialog, here written to the log.
using UnityEngine;

public static class AndroidMessage
{
	public static void Create(string title, string message, string buttonText)
	{
		Debug.Log("[Dialog] " + title + ": " + message + " [" + buttonText + "]");
	}
}
