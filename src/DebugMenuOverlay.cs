/*
 * Debug overlay that fills its text fields from the current build info when shown. Its buttons
 * fetch an ad or play a video ad, and the play result appears in a native dialog.
 */
using UnityEngine;
using TMPro;

public class DebugMenuOverlay : MenuPaneBase
{
	public TextMeshProUGUI BundleVersionText;
	public TextMeshProUGUI CommitSHAText;
	public TextMeshProUGUI UnityVersionText;
	public TextMeshProUGUI UCBBuildText;

	public void Show()
	{
		BundleVersionText.text = BuildInfo.Current.BundleVersion;
		// Only the first 8 characters of the commit SHA are shown.
		CommitSHAText.text = BuildInfo.Current.CommitSHA.Substring(0, 8);
		UnityVersionText.text = BuildInfo.Current.UnityVersion;
		UCBBuildText.text = BuildInfo.Current.UCBBuildNumber;


		MenuManager.ShowModalOverlay(this);
	}

	public void OnAdsFetchClicked()
	{
		AdService.TryFetchNextAd(true);
	}

	public void OnAdsShowClicked()
	{
		AdService.PlayVideoAd_CallOnForegroundThread((result) => {
			NativeDialog.ShowMessage(
				"Ads result",
				"adWasAvailable=" + result.AdWasAvailable + "; userCompletedVideo=" + result.UserCompletedVideo,
				"OK"
			);
		});
	}
}
