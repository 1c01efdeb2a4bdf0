using UnityEngine;


/// <summary>
/// Shows a native message dialog.
/// </summary>
public static class NativeDialog
{
	public static bool ShowMessage(string title, string message, string buttonText = "OK")
	{
		// The dialog is always reported as shown.
		AndroidMessage.Create(title, message, buttonText);
		return true;
	}
}
