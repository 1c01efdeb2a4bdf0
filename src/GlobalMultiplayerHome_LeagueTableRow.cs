/*
 * Fills one league table row from row data. The background tint marks the player's own row, and
 * the flag is shown only when the driver's country code resolves to a nationality. Rank, name and
 * points labels are then set. The location label reads "You" for the player; for others it joins
 * whichever of city, region and country are non-empty, and it is hidden when that text is empty.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GlobalMultiplayerHome_LeagueTableRow : MonoBehaviour {
    private const string RankTextFormat = "{0}<size=9>{1}</size>";
    private const string PointsTextFormat = "{0}<size=9> PTS</size>";

    public NationalityService NationalityService;
    public Image RowBackground;
    public Image PromotionDemotionImage;
    public Image FlagImage;
    public TextMeshProUGUI RankLabel;
    public TextMeshProUGUI DriverNameLabel;
    public TextMeshProUGUI LocationLabel;
    public TextMeshProUGUI PointsLabel;

    private static Color32 PlayerDriverBackground = new Color32(83, 0, 0, 255);
    private static Color32 OtherBackground = new Color32(0, 0, 0, 123);

    public void Populate(int rankOneBased, GlobalMultiplayerLeagueTableRow rowData, bool isPlayerDriver) {
        RowBackground.color = isPlayerDriver ? PlayerDriverBackground : OtherBackground;
        // Only ranks 1 and 2 show the promotion/demotion image; every lower rank hides it.
        PromotionDemotionImage.enabled = rankOneBased <= 2;

        Nationality nationality = NationalityService.TryFindByCountryCode(rowData.Driver.Nationality);
        if (nationality != null) {
            FlagImage.enabled = true;
            FlagImage.sprite = nationality.FlagHires;
        } else {
            FlagImage.enabled = false;
        }

        // The rank number is written at normal size and the suffix from NumericUtils at size 9, so
        // for rank 3 the label is "3" followed by the smaller suffix text.
        RankLabel.text = string.Format(RankTextFormat, rankOneBased, NumericUtils.GetOrdinalSuffixForArrayIndex(rankOneBased));
        DriverNameLabel.text = rowData.Driver.FullNameFormatted;
        PointsLabel.text = string.Format(PointsTextFormat, rowData.TotalPoints);

        var locationText = isPlayerDriver ? "You" : GetDriverLocationText(rowData.Driver.LocationOrNull);
        if (!string.IsNullOrEmpty(locationText)) {
            LocationLabel.gameObject.SetActive(true);
            LocationLabel.text = locationText;
        } else {
            LocationLabel.gameObject.SetActive(false);
        }
    }

    private string GetDriverLocationText(PcDriverLocation locationOrNull) {
        // A null location gives null, which Populate treats like empty text and uses to hide the
        // label.
        if (locationOrNull == null) return null;
        return JoinWithCommas(locationOrNull.City, locationOrNull.Region, locationOrNull.Country);
    }

    /// <summary>
    /// Skips null or empty parts and puts ", " only between kept parts, so ("Leeds", "", "UK")
    /// gives "Leeds, UK". If every part is empty it returns "", which hides the label.
    /// </summary>
    private string JoinWithCommas(params string[] values) {
        var result = new StringBuilder();
        for (var i = 0; i < values.Length; ++i) {
            if (!string.IsNullOrEmpty(values[i])) {
                if (result.Length > 0) result.Append(", ");
                result.Append(values[i]);
            }
        }
        return result.ToString();
    }
}
