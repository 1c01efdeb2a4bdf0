/*
 * Fills one row of a league standings table: flag, driver name, rank, total points, retry count
 * and a points cell per race, with the player's row on its own background colour. A driver with no
 * loaded race results is shown ghosted as not yet raced, and the per-race area is hidden. Per-race
 * cells are copies of one template mapped onto race sequence numbers, each looked up in the
 * driver's results dictionary.
 */
using LinqUtils;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Tab_MultiplayerFriendsLeague_LeagueResultRow : MonoBehaviour
{
    /// <summary>
    /// Placeholder shown wherever a value is absent: no total points, zero retries, or a race with
    /// no result.
    /// </summary>
    private const string NoValue = "—";
    private const string RankFormat = "{0}<size=9>{1}</size>";
    private const string PointsAwardedFormat = "{0}<size=9> PTS</size>";
    private const string NotYetRaced = "not yet raced";
    private const string ForfeitedRaceMarker = "X";

    public TextMeshProUGUI Rank;
    public Image Nationality;
    public TextMeshProUGUI DriverName;
    public TextMeshProUGUI TotalPoints;
    public TextMeshProUGUI RetryCount;
    public Transform RacePointsTemplate;
    public Color NormalTextColor;
    public Color GhostedTextColor;
    public Color ForfeitedTextColor;
    public NationalityService NationalityService;
    public Image Background;
    public Color BackgroundColorNormal;
    public Color BackgroundColorPlayer;

    public void Populate(int rankOneBased, MultiplayerLeagueTableRow result, int numRacesInLeague, bool isPlayer)
    {
        Background.color = isPlayer ? BackgroundColorPlayer : BackgroundColorNormal;

        var driver = result.Driver;

        // Any entry in the per-race dictionary counts as having raced; an empty dictionary selects
        // the ghosted branch.
        bool haveLoadedResultsForDriver = result.RaceResultsByRaceSequenceNumber.Count > 0;
        var colorToUse = haveLoadedResultsForDriver ? NormalTextColor : GhostedTextColor;
        // The template's parent holds all per-race cells, so hiding it hides the whole strip.
        var racePointsArea = RacePointsTemplate.parent.gameObject;
            
        var nationality = NationalityService.TryFindByCountryCode(driver.Nationality);
        // An unknown country code disables the flag image and clears its sprite.
        Nationality.enabled = nationality != null;
        Nationality.sprite = nationality != null ? nationality.FlagHires : null;

        DriverName.text = driver.FullNameFormatted;

        Rank.color = colorToUse;
        DriverName.color = colorToUse;
        TotalPoints.color = colorToUse;

        if (haveLoadedResultsForDriver)
        {
            // Rank text is the one-based rank followed by the suffix from NumericUtils in a
            // smaller size.
            Rank.text = string.Format(RankFormat, rankOneBased, NumericUtils.GetOrdinalSuffixForArrayIndex(rankOneBased));            
            TotalPoints.text = result.TotalPoints.HasValue ? string.Format(PointsAwardedFormat, result.TotalPoints.Value) : NoValue;

            racePointsArea.SetActive(true);
            PopulateRacePoints(numRacesInLeague, result.RaceResultsByRaceSequenceNumber);

            // Zero retries show the placeholder instead of "0".
            RetryCount.text = result.RetryCount > 0 ? result.RetryCount.ToString() : NoValue;
        }
        else
        {
            Rank.text = NoValue;
            TotalPoints.text = NotYetRaced;
            racePointsArea.SetActive(false);
            RetryCount.text = string.Empty;
        }
    }

    private void PopulateRacePoints(int numRacesInLeague, Dictionary<int, RaceResult> raceResultsByRaceSequenceNumber)
    {
        // One entry per race sequence number starting at 1, matching the keys used by the results
        // dictionary.
        var raceSequenceNumbers = LinqUtilsStatic.Range(1, numRacesInLeague).ToList();
        CollectionUtils.MapCollectionToTemplateSiblings(raceSequenceNumbers, RacePointsTemplate, (i, raceSequenceNumber, row) =>
        {
            var textComponent = row.GetComponent<TextMeshProUGUI>();

            RaceResult raceResult;
            if (raceResultsByRaceSequenceNumber.TryGetValue(raceSequenceNumber, out raceResult))
            {
                // Forfeit is checked before points, so a forfeited race shows "X" in
                // ForfeitedTextColor even if points were set.
                if (raceResult.DidForfeit)
                {
                    textComponent.text = ForfeitedRaceMarker;
                    textComponent.color = ForfeitedTextColor;
                }
                else
                {
                    // A result with null points leaves the cell empty, unlike a missing result,
                    // which shows the placeholder.
                    textComponent.text = raceResult.PointsAwarded.HasValue ? raceResult.PointsAwarded.ToString() : string.Empty;
                    textComponent.color = NormalTextColor;
                }
            }
            else
            {
                textComponent.text = NoValue;
                textComponent.color = NormalTextColor;
            }
        });
    }
}
