// Stand-in for the push-notification messaging SDK: registering the device hands out its token.
using System;

public static class PushNotificationService
{
	private static string token;

	/// <summary>
	/// The token is made on the first registration and stays the same for the rest of the run.
	/// </summary>
	public static void RegisterForToken(Action<string> onTokenReceived)
	{
		if (token == null)
		{
			token = "push-" + Guid.NewGuid().ToString("N");
		}
		onTokenReceived(token);
	}
}
