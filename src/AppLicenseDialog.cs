using UnityEngine;

/// <summary>
/// Shown when the app licence could not be confirmed: tells the player, then quits.
/// </summary>
public class AppLicenseDialog : MonoBehaviour
{
	public const string Message = "This copy of the game is not licensed. Please install it from the store.";

	public GameObject VisibleUI;

	public void ShowThenQuitApp()
	{
		Debug.LogWarning(Message);
		if (VisibleUI != null)
		{
			VisibleUI.SetActive(true);
		}
		Application.Quit();
	}
}
