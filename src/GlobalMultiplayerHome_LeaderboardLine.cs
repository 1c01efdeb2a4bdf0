/*
 * Shows one leaderboard entry with rank, name, optional location, points and flag, and highlights
 * the background on the player's own line.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static GlobalMultiplayer;

public class GlobalMultiplayerHome_LeaderboardLine : MonoBehaviour {
    public NationalityService NationalityService;
    public TextMeshProUGUI RankLabel;
    public TextMeshProUGUI DriverNameLabel;
    public TextMeshProUGUI LocationLabel;
    public TextMeshProUGUI PointsLabel;
    public Image Flag;
    public Image BackgroundImage;

    private static Color32 PlayerDriverBackground = new Color32(83, 0, 0, 255);
    private static Color32 OtherBackground = new Color32(56, 56, 56, 255);


    public void Populate(GlobalMultiplayerLeaderboardLine data, bool showBackgroundEvenIfNotPlayer) {
        // Lines without a rank show an ellipsis instead of a number.
        this.RankLabel.text = data.rank.HasValue ? data.rank.Value.ToString() : "...";
        this.DriverNameLabel.text = data.name;
        if (!string.IsNullOrEmpty(data.loc)) {
            LocationLabel.gameObject.SetActive(true);
            this.LocationLabel.text = data.loc;
        } else {
            LocationLabel.gameObject.SetActive(false);
        }
        this.PointsLabel.text = data.pts.ToString();
        this.BackgroundImage.color = data.isPlayer ? PlayerDriverBackground : OtherBackground;
        // Other drivers' lines get a background only when the caller asks for one. The home
        // leaderboard passes false.
        this.BackgroundImage.enabled = data.isPlayer || showBackgroundEvenIfNotPlayer;
        
        // A country code the nationality service can't find hides the flag rather than leaving an
        // earlier sprite visible.
        var nationality = NationalityService.TryFindByCountryCode(data.flag);
        if (nationality != null) {
            this.Flag.enabled = true;
            this.Flag.sprite = nationality.FlagHires;
        } else
            this.Flag.enabled = false;
    }
}
