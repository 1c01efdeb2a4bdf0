/*
 * Fills one row of a single race's results: flag, driver name, rank, race time, points and a
 * best-lap icon, with the player's row on its own background colour. When showResults is false,
 * every value is blanked and the row is ghosted, leaving only flag and name. When it is true, a
 * driver without a result is ghosted and marked not yet raced.
 */
using LinqUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Tab_MultiplayerFriendsLeague_RaceResultRow : MonoBehaviour
{
    private const string NoValue = "—";
    private const string RankFormat = "{0}<size=9>{1}</size>";
    /// <summary>
    /// Three placeholders, the second and third padded to two digits, filled by
    /// NumericUtils.FormatRaceTime.
    /// </summary>
    private const string RaceTimeFormat = "{0}:{1:00}<size=12>.{2:00}</size>";
    private const string PointsAwardedFormat = "{0}<size=9> PTS</size>";
    private const string NotYetRaced = "not yet raced";
    private const string ForfeitedRaceMarker = "X";

    public TextMeshProUGUI Rank;
    public Image Nationality;
    public TextMeshProUGUI DriverName;
    public GameObject BestLapIcon;
    public TextMeshProUGUI RaceTime;
    public TextMeshProUGUI PointsAwarded;
    public Color NormalTextColor;
    public Color GhostedTextColor;
    public Color ForfeitedTextColor;
    public NationalityService NationalityService;
    public Image Background;
    public Color BackgroundColorNormal;
    public Color BackgroundColorPlayer;

    public void Populate(int rankOneBased, Driver driver, RaceResult resultIfRaced, bool gotBestLap, bool isPlayer, bool showResults)
    {
        Background.color = isPlayer ? BackgroundColorPlayer : BackgroundColorNormal;

        // Normal colour needs both results shown and a result present; if either is missing, the
        // text is ghosted.
        var colorToUse = (showResults && resultIfRaced != null) ? NormalTextColor : GhostedTextColor;

        var nationality = NationalityService.TryFindByCountryCode(driver.Nationality);
        Nationality.enabled = nationality != null;
        Nationality.sprite = nationality != null ? nationality.FlagHires : null;

        DriverName.text = driver.FullNameFormatted;

        // The best-lap icon is hidden whenever results are hidden, whatever gotBestLap says.
        BestLapIcon.SetActive(gotBestLap && showResults);

        Rank.color = colorToUse;
        DriverName.color = colorToUse;
        RaceTime.color = colorToUse;
        PointsAwarded.color = colorToUse;

        if (showResults && resultIfRaced != null)
        {
            RaceTime.gameObject.SetActive(true);

            if (resultIfRaced.DidForfeit)
            {
                // A forfeit keeps its points text but has no rank, and shows "X" in
                // ForfeitedTextColor in place of a time.
                Rank.text = NoValue;
                RaceTime.text = ForfeitedRaceMarker;
                RaceTime.color = ForfeitedTextColor;
            }
            else
            {
                Rank.text = string.Format(RankFormat, rankOneBased, NumericUtils.GetOrdinalSuffixForArrayIndex(rankOneBased));
                RaceTime.text = NumericUtils.FormatRaceTime(RaceTimeFormat, resultIfRaced.TotalRaceTime);
            }

            PointsAwarded.text = resultIfRaced.PointsAwarded.HasValue ? string.Format(PointsAwardedFormat, resultIfRaced.PointsAwarded.Value) : string.Empty;
        }
        else
        {
            // Hidden results leave rank and points empty; shown results without an entry use the
            // placeholder and "not yet raced".
            Rank.text = showResults ? NoValue : string.Empty;
            RaceTime.gameObject.SetActive(false);
            PointsAwarded.text = showResults ? NotYetRaced : string.Empty;
        }
    }

    

}
