/*
 * Fills one row of the track list with the track logo, its 1-based position, a two-line name with
 * a green NEW tag for newly unlocked tracks, and a mirror-mode stamp.
 */
using LinqUtils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GlobalMultiplayerLevelStartingTrack : MonoBehaviour
{
    public Image TrackImage;
    public TextMeshProUGUI SequenceNumber;
    public TextMeshProUGUI TrackNameLine1;
    public TextMeshProUGUI TrackNameLine2;
    public GameObject MirrorModeStamp;
    public TrackLogos TrackLogos;
    private const string NewTrackNameSuffix = "  <color=#19D51A>[NEW!]</color>";

    public void Populate(int sequenceNumber, TrackInfo track, bool isNew)
    {
        var sceneInfo = track.SceneInfo;

        TrackImage.sprite = TrackLogos.GetLogo(track, false);
        // The caller passes a 0-based index, so the first row shows "1".
        SequenceNumber.text = (sequenceNumber + 1).ToString();
        TrackNameLine1.text = sceneInfo.DisplayNameLine1 + (isNew ? NewTrackNameSuffix : string.Empty);
        TrackNameLine2.text = sceneInfo.DisplayNameLine2;
        MirrorModeStamp.SetActive(track.IsMirrorMode);
    }
}
