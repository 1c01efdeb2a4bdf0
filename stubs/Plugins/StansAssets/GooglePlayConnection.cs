// Stand-in for Stan's Assets' GooglePlayConnection: Google Play sign-in, which is not available here, so every attempt fails.
using System;

public class GooglePlayConnection : SA_Singleton<GooglePlayConnection>
{
	public static event Action<GooglePlayConnectionResult> ActionConnectionResultReceived;

	public bool IsConnected
	{
		get { return false; }
	}

	/// Answers at once with a failed result.
	public void Connect()
	{
		ActionConnectionResultReceived?.Invoke(new GooglePlayConnectionResult("SERVICE_MISSING"));
	}
}
