/*
 * Fills one row of the season's race list from a Race: track logo, 1-based position, two-line
 * track name, lap count and mirror-mode stamp.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SinglePlayerSeasonStartingRaceEntry : MonoBehaviour
{
	private const string LapsTextSingularFormat = "{0} lap";

	private const string LapsTextPluralFormat = "{0} laps";

	public Image TrackImage;

	public TextMeshProUGUI SequenceNumber;

	public TextMeshProUGUI TrackNameLine1;

	public TextMeshProUGUI TrackNameLine2;

	public TextMeshProUGUI NumLapsCaption;

	public GameObject MirrorModeStamp;

	public TrackLogos TrackLogos;

	public void Populate(int sequenceNumber, Race raceInfo)
	{
		TrackSceneInfo sceneInfo = raceInfo.Track.SceneInfo;
		TrackImage.sprite = TrackLogos.GetLogo(raceInfo.Track, false);
		// The index is zero-based, so the first race shows "1".
		SequenceNumber.text = (sequenceNumber + 1).ToString();
		TrackNameLine1.text = sceneInfo.DisplayNameLine1;
		TrackNameLine2.text = sceneInfo.DisplayNameLine2;
		// Only exactly one lap uses the singular form; 0 laps reads "0 laps".
		NumLapsCaption.text = string.Format((raceInfo.NumLapsInRace == 1) ? LapsTextSingularFormat : LapsTextPluralFormat, raceInfo.NumLapsInRace);
		MirrorModeStamp.SetActive(raceInfo.Track.IsMirrorMode);
	}
}
