/*
 * Fills one track row of a pack with the track's logo, first display-name line and a mirror stamp
 * that shows only for mirror-mode tracks.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TrackPackTrackEntry : MonoBehaviour {
    public TrackLogos TrackLogos;

    public Image TrackImage;
    public TextMeshProUGUI NameLabel;
    public GameObject MirrorStamp;

    public void Populate(TrackInfo trackInfo) {
        TrackImage.sprite = TrackLogos.GetLogo(trackInfo, false);
        NameLabel.text = trackInfo.SceneInfo.DisplayNameLine1;
        MirrorStamp.SetActive(trackInfo.IsMirrorMode);
    }
}
