/*
 * Loads the league table and the player driver in the background, then fills one row per driver in
 * rank order and shows the tab. Header sizes are recalculated after the rows so the per-race
 * points header spans the same cells as the rows.
 */
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;

public class Tab_MultiplayerFriendsLeague_LeagueResults : MonoBehaviour
{
    public RectTransform RacePointsRowHeaderRect;
    public RectTransform RetriesHeaderRect;
    public Tab_MultiplayerFriendsLeague_LeagueResultRow RowTemplate;

    public void Show(string leagueGuid, int numRacesInLeague)
    {
        BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
        {
            return new
            {
                playerDriver = GameDb.Instance.LoadPlayerDriver(false),
                results = GameDb.Instance.GetMultiplayerLeagueTable(leagueGuid)
            };
        },
        data =>
        {
            PopulateRows(data.results, data.playerDriver, numRacesInLeague);
            // show me!
            gameObject.SetActive(true);
        });
    }

    private void PopulateRows(IList<MultiplayerLeagueTableRow> results, PcDriver playerDriver, int numRacesInLeague)
    {
        // sort results
        results = results.OrderByDescending(row => row.RankSortOrder).ToArray();

        // populate rows
        CollectionUtils.MapCollectionToTemplateSiblings(results, RowTemplate, (index, result, row) =>
        {
            // Marks the player's row by comparing driver GUIDs.
            var isPlayer = result.Driver.DriverGuid == playerDriver.DriverGuid;
            // Rank is the position after sorting, so the highest RankSortOrder is ranked 1.
            row.Populate(index + 1, result, numRacesInLeague, isPlayer);
        });

        // stretch the 'race points' line under the header so that race numbers line up nicely
        var separateRacePointsColumnWidth = Mathf.Max(50, numRacesInLeague * RowTemplate.RacePointsTemplate.GetComponent<RectTransform>().rect.width);
        // Width is the race count times one cell's width, with a minimum of 50: six races of 20
        // units give 120, and one such race gives 50.
        RacePointsRowHeaderRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, separateRacePointsColumnWidth);
        // The retries header is moved left past that width plus a fixed 100; with a width of 120
        // it sits at x = -220.
        RetriesHeaderRect.anchoredPosition = new Vector2(-100 - separateRacePointsColumnWidth, 0);
    }
}
