/*
 * Loads one race's results and the player driver in the background, then shows the tab with one
 * row per driver. Results are revealed only once the player has a result in that race. Until then,
 * rows are listed by name with values blanked, and a watermark appears with an arrow positioned
 * next to StartRacePointsAt. Otherwise rows are ordered by total time with forfeits and unraced
 * drivers after, and the view can reset to the top or scroll to the player's row.
 */
using System.Collections;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;
using UnityEngine.UI;

public class Tab_MultiplayerFriendsLeague_RaceResults : MonoBehaviour
{
    public ScrollRect RowsScrollRect;
    public Tab_MultiplayerFriendsLeague_RaceResultRow RowTemplate;
    public Pane_MultiplayerFriendsLeagueTable ContainerPane;
    public GameObject NotYetRacedWatermark;
    public RectTransform StartRaceArrow;
    public RectTransform StartRacePointsAt;

    public void Show(string leagueGuid, int raceSequenceNumber, bool resetScrollPos, bool autoScrollToPlayerResult, IEventTracker hostExitEvent)
    {
        BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
        {
            return new
            {
                playerDriver = GameDb.Instance.LoadPlayerDriver(false),
                results = GameDb.Instance.GetRaceResultsFullInfo(leagueGuid, raceSequenceNumber)
            };
        },
        data => {
            // show me!
            gameObject.SetActive(true);

            // A player row with a null RaceResult does not count, so a listed but unraced player
            // still hides everyone's results.
            var playerHasResult = data.results.Any(r => r.Driver.DriverGuid == data.playerDriver.DriverGuid && r.RaceResult != null);

            var playerRow = PopulateRowsAndGetPlayerRow(data.results, data.playerDriver, playerHasResult);

            ToggleNotYetRacedWatermark(!playerHasResult);

            if (resetScrollPos)
            {
                // Forces layout of the freshly filled rows before the scroll position is set, so
                // the new content height is used; 1 is the top.
                Canvas.ForceUpdateCanvases();
                RowsScrollRect.verticalNormalizedPosition = 1;
            }

            if (autoScrollToPlayerResult && playerRow != null)
            {                
                StartCoroutine(AnimationUtils.AnimateScrollBarToChildRect(RowsScrollRect, playerRow, 1, .25f));
            }
        },
        null,
        hostExitEvent);
    }

    private RectTransform PopulateRowsAndGetPlayerRow(IList<RaceResultFullInfo> results, PcDriver playerDriver, bool showResults)
    {
        results = results.OrderBy(GetOrderingValueForRow).ToList();

        // Best lap is the lowest BestLapTime among non-forfeited results; when none qualify this
        // is null and no row gets the icon.
        var resultWithBestLap = results.Where(x => x.RaceResult != null && !x.RaceResult.DidForfeit).OrderBy(x => x.RaceResult.BestLapTime).FirstOrDefault();

        if (!showResults)
        {
            // Before the player has raced, the time order is replaced by name order.
            results = results.OrderBy(r => r.Driver.FullNameFormatted).ToList();
        }

        RectTransform playerRow = null;

        // populate rows
        CollectionUtils.MapCollectionToTemplateSiblings(results, RowTemplate, (index, result, row) =>
            {
                // Compares each row with the single entry chosen above.
                var gotBestLap = result == resultWithBestLap;
                var isPlayer = result.Driver.DriverGuid == playerDriver.DriverGuid;
                row.Populate(index + 1, result.Driver, result.RaceResult, gotBestLap, isPlayer, showResults);

                if (isPlayer)
                {
                    // If the player appears more than once, the last matching row is returned.
                    playerRow = row.GetComponent<RectTransform>();
                }
            });

        return playerRow;               
    }

    #region Watermark

    private void ToggleNotYetRacedWatermark(bool shouldShow)
    {
        if (!shouldShow)
        {
            NotYetRacedWatermark.SetActive(false);
            return;
        }
        else
        {
            NotYetRacedWatermark.SetActive(true);

            var startOnIndicatorBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(StartRacePointsAt.transform, ContainerPane.GetComponent<Transform>());
            var arrowBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(StartRaceArrow.parent, ContainerPane.GetComponent<Transform>());

            // Offset from the arrow parent's centre to the indicator's centre, with both measured
            // in the container pane's space.
            var distanceBetweenArrowAndIndicator = startOnIndicatorBounds.center - arrowBounds.center;

            // Shifts the arrow to the indicator's right edge and 15 units up; an indicator 80 wide
            // adds (40, 15).
            var extraPointsRight = new Vector3(StartRacePointsAt.rect.width / 2, 15, 0);

            StartRaceArrow.anchoredPosition = distanceBetweenArrowAndIndicator + extraPointsRight;
        }        
    }
    
    #endregion

    #region Util

    private static float GetOrderingValueForRow(RaceResultFullInfo row)
    {
        if (row.RaceResult == null)
        {
            // Unraced rows sort after forfeits (1e10), which sort after any real time; ascending
            // order puts the fastest first.
            return 1e+20f;
        }

        if (row.RaceResult.DidForfeit)
        {
            return 1e+10f;
        }

        return row.RaceResult.TotalRaceTime;
    }
    #endregion
}
