/*
 * Shows the player's current career league as a table of rows, along with the races remaining, the
 * next track and the player's name, flag and coins. BeforeShowAsync loads league data on a
 * background task and fills the UI when it completes; OnShow then scrolls to the player's row. At
 * season end, the next-season button processes promotions and demotions in the background and
 * slides the affected rows out. If the player left the league it moves to the leagues list;
 * otherwise it fills those rows with the incoming drivers, slides them back in and refreshes the
 * labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Pane_SinglePlayerLeagueTable : MenuPaneBase
{
    const string RankTextFormat = "{0}<size=9>{1}</size>";
    const string PointsTextFormat = "{0}<size=9> PTS</size>";

    const string RacesRemainingTextFormatPlural = "{0} races remaining";
    const string RacesRemainingTextFormatSingular = "{0} race remaining";
    const string RacesRemainingTextZero = "Season finished";

    const string NextRaceTextFormat = "{0}\n<size=14>{1}</size>";

    public TextMeshProUGUI LeagueNameLabel;
    public TextMeshProUGUI RacesRemainingLabel;

    public GameObject NextRacePanel;
    public TextMeshProUGUI NextRaceText;

    public Pane_PreRaceCarSelection PreRaceCarSelectionPane;
    public Button StartNextRaceButton;
    public Button StartNextSeasonButton;
    public CareerOptionsOverlay CareerOptionsOverlay;

    public TextMeshProUGUI PlayerNameLabel;
    public TextMeshProUGUI CoinsBalanceLabel;
    public Image PlayerFlag;

    public ScrollRect LeagueScrollRect;
    public Transform RowsContainer;

    public Color RowColorNormal;
    public Color RowColorPlayer;

    public NationalityService NationalityService;

    static readonly Color LeagueRowHighlightUpColor = new Color32(39, 199, 60, 255);
    static readonly Color LeagueRowHighlightDownColor = new Color32(199, 39, 39, 255);

    /// <summary>
    /// Filled only when PopulateAsync runs with updateGridRows. AnimatePromotionsDemotions uses it
    /// to find the rows of exiting drivers.
    /// </summary>
    Dictionary<string, RectTransform> gridRowsByDriverGuid = new Dictionary<string, RectTransform>();

    RaceWithLeagueType nextCareerRace;
    CareerLeagueInfo nextCareerRaceLeagueInfo;
    /// <summary>
    /// Row of the player's own driver, if one was found; OnShow scrolls to it.
    /// </summary>
    RectTransform onShowAnimateScrollToContentItem;

    bool isStartingNewSeason;
    /// <summary>
    /// Set when the player ends the season first in the most senior league; OnShow then awards the
    /// achievement.
    /// </summary>
    bool hasJustCompletedSinglePlayerGame;

    public override IBackgroundTask BeforeShowAsync()
    {
        // The end-of-season animation fades this label to zero and leaves it there when the player
        // moves to another league, so it is made opaque again before each show.
        RacesRemainingLabel.color = ColorUtils.ColorWithAlpha(RacesRemainingLabel.color, 1f);
        return PopulateAsync(updateGridRows: true);
    }
    
    IBackgroundTask PopulateAsync(bool updateGridRows)
    {
        // Cleared before the background work so values from a previous show are not used while
        // data loads; each flag is set again only if this population finds it true.
        nextCareerRace = null;
        nextCareerRaceLeagueInfo = null;
        onShowAnimateScrollToContentItem = null;
        hasJustCompletedSinglePlayerGame = false;

        return BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                // In-progress races are finalised first so the table, status and balance read
                // afterwards include them.
                GameDb.Instance.FinaliseAllInProgressRaces();
                
                return new
                {
                    leagueInfo = GameDb.Instance.GetCurrentCareerLeagueInfo(),
                    tableRowData = GameDb.Instance.GetCurrentCareerLeagueTable(),
                    leagueStatusOverview = GameDb.Instance.GetCurrentCareerLeagueStatusOverview(),
                    coinsBalance = GameDb.Instance.GetCoinsBalance()
                };
            },
            data =>
            {
                LeagueNameLabel.text = data.leagueInfo == null
                    ? "Unknown league"
                    : data.leagueInfo.DisplayNameIncludingGroup;

                // Populate the league the player is currently in
                if (updateGridRows)
                {
                    // Adds or removes row objects so there is exactly one per table entry before
                    // rows are addressed by index.
                    EnsureRowCountEquals(data.tableRowData.Count);
                    // Cleared before re-adding because Dictionary.Add throws on a GUID left from a
                    // previous population.
                    gridRowsByDriverGuid.Clear();

                    bool anyRacesCompleted = data.leagueStatusOverview.NumCompletedRaces > 0;
                    for (int i = 0; i < data.tableRowData.Count; i++)
                    {
                        var row = data.tableRowData[i];
                        Transform gridRow = RowsContainer.GetChild(i);

                        // No arrows before the first race. Afterwards the league decides from the
                        // 1-based rank and table size, so index 0 of a 12-row table asks about
                        // rank 1 of 12.
                        GameDb.CareerLeaguePromotionDemotionDirection? slotHighlight =
                                anyRacesCompleted
                                ? data.leagueInfo.PromotionOutcomeByLeagueRank(i + 1, data.tableRowData.Count)
                                : null;

                        gridRowsByDriverGuid.Add(row.Driver.DriverGuid, gridRow.GetComponent<RectTransform>());
                        PopulateRow(row, i, gridRow, slotHighlight);

                        if (row.Driver is PcDriver)
                        {
                            onShowAnimateScrollToContentItem = gridRow.GetComponent<RectTransform>();

                            if (data.leagueInfo != null)
                            {
                                // The top league is the last entry of the seniority-ascending
                                // list; IndexOf returns -1 for a league not in it, which never
                                // matches.
                                bool isTopLeague = (Array.IndexOf(CareerLeagues.LeaguesSortedBySeniorityAscending, data.leagueInfo)
                                                    == CareerLeagues.LeaguesSortedBySeniorityAscending.Length - 1);

                                // Ranking first in the top league with no races left means the
                                // single-player game is complete.
                                if (isTopLeague && i == 0 && data.leagueStatusOverview.NumRemainingRaces == 0)
                                {
                                    hasJustCompletedSinglePlayerGame = true;
                                }
                            }
                        }
                    }
                }

                // No completed races means the season has not started, which changes what the
                // start button and the options overlay do.
                isStartingNewSeason = data.leagueStatusOverview.NumCompletedRaces == 0;

                // Update the races remaining / next race panel
                if (data.leagueStatusOverview.NumRemainingRaces > 0)
                {
                    // With 3 remaining the label reads "3 races remaining"; with 1 it reads "1
                    // race remaining".
                    bool multipleRacesRemaining = (data.leagueStatusOverview.NumRemainingRaces > 1);
                    RacesRemainingLabel.text = string.Format(
                        multipleRacesRemaining ? RacesRemainingTextFormatPlural : RacesRemainingTextFormatSingular,
                        data.leagueStatusOverview.NumRemainingRaces);

                    // Buttons are re-enabled here because the click handlers disable them to block
                    // repeat clicks.
                    StartNextRaceButton.gameObject.SetActive(true);
                    StartNextRaceButton.interactable = true;
                    StartNextSeasonButton.gameObject.SetActive(false);
                }
                else
                {
                    RacesRemainingLabel.text = RacesRemainingTextZero;
                    StartNextRaceButton.gameObject.SetActive(false);
                    StartNextSeasonButton.gameObject.SetActive(true);
                    StartNextSeasonButton.interactable = true;
                }

                TrackInfo nextTrack = (data.leagueStatusOverview.NextRace != null)
                                ? data.leagueStatusOverview.NextRace.Track
                                : null;
                if (nextTrack != null)
                {
                    NextRacePanel.SetActive(true);

                    TrackSceneInfo sceneInfo = nextTrack.SceneInfo;
                    // The first display line is uppercased, and the second sits below it in
                    // smaller text.
                    NextRaceText.text = String.Format(NextRaceTextFormat,
                        sceneInfo.DisplayNameLine1.ToUpperInvariant(),
                        sceneInfo.DisplayNameLine2);
                }
                else
                {
                    NextRacePanel.SetActive(false);
                }

                // Update the player's own info at the bottom of the panel
                SinglePlayerLeagueRow playerRow = data.tableRowData.FirstOrDefault(r => r.Driver is PcDriver);
                // Player info keeps its previous values if the table has no PcDriver row.
                if (playerRow != null)
                {
                    // Names wider than 120 units are cut with an ellipsis.
                    SetTextInLayoutElementWithMaxWidth(
                        PlayerNameLabel,
                        PlayerNameLabel.GetComponent<LayoutElement>(),
                        playerRow.Driver.FullNameFormatted,
                        maxWidth: 120f);

                    Nationality nationality = NationalityService.TryFindByCountryCode(playerRow.Driver.Nationality);
                    PlayerFlag.sprite = nationality != null ? nationality.FlagHires : null;
                    CoinsBalanceLabel.text = data.coinsBalance.ToString();
                }

                // Stored for OnStartRaceClicked, which does nothing while this is null.
                nextCareerRace = data.leagueStatusOverview.NextRace;
                nextCareerRaceLeagueInfo = data.leagueInfo;

                BeginSinglePlayerSync();
            });
    }

    /// <summary>
    /// Token sync and the storage path lookup run on the calling UI thread, and only the path is
    /// passed into the background upload. Failures are logged, and success needs no UI update.
    /// </summary>
    public static void BeginSinglePlayerSync()
    {
        // Only sync when there's a network connection; don't complain if there isn't
        if (Application.internetReachability != NetworkReachability.NotReachable)
        {
            PushNotificationToken.SyncTokenIfApplicable_CallOnUIThread();
            string persistentDataPath = StoragePaths.GetInternalStoragePath_CallOnUIThread();
            BackgroundWorker.Instance.ExecuteBackgroundTask(
                () =>
                {
                    Sync.OutboundSyncRaceResults(persistentDataPath, LeagueType.Career);
                },
                () =>
                {

                },
                ex =>
                {
                    Debug.LogException(ex);
                });
        }
    }

    static void SetTextInLayoutElementWithMaxWidth(TextMeshProUGUI textMesh, LayoutElement layoutElement, string newText, float maxWidth)
    {
        // -1 clears any width left from a previous call so the text's natural width can be
        // measured.
        layoutElement.preferredWidth = -1f;
        // Overflow mode while assigning lets the preferred width reflect the full text rather than
        // a truncated one.
        textMesh.OverflowMode = TextOverflowModes.Overflow;
        textMesh.text = newText;
        textMesh.OverflowMode = TextOverflowModes.Ellipsis;
        
        RectTransform rt = layoutElement.GetComponent<RectTransform>();
        // Forces layout now so GetPreferredWidth measures the new text instead of last frame's.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        float preferredWidth = LayoutUtility.GetPreferredWidth(rt);
        // A name measuring 150 is capped at 120 and shown with an ellipsis; one measuring 100
        // keeps its natural width.
        if (preferredWidth > maxWidth)
        {
            textMesh.OverflowMode = TextOverflowModes.Ellipsis;
            layoutElement.preferredWidth = maxWidth;
        }
    }

    public override void OnShow()
    {
        // 1 is the top of a vertical ScrollRect, so the animation always starts from the same
        // place.
        LeagueScrollRect.verticalNormalizedPosition = 1f;

        if (onShowAnimateScrollToContentItem)
        {
            // Waits half a second, then scrolls to the player's row over 1.5 seconds.
            StartCoroutine(AnimationUtils.AnimateScrollBarToChildRect(
                LeagueScrollRect, 
                onShowAnimateScrollToContentItem,
                duration: 1.5f,
                delay: 0.5f));
        }

        if (hasJustCompletedSinglePlayerGame)
        {
            // Award achievement for completing the single-player game
            GameServiceUtil.UnlockAchievementIncremental(
                AchievementType.SinglePlayerTopLeagueWon, 100f);
        }
    }

    public void OnExitClicked()
    {
        MenuManager.ShowPane(MenuManager.Panes.Pane_GameMode);
    }

    public void OnStartRaceClicked()
    {
        if (nextCareerRace != null)
        {
            // Disabled so a second click cannot start the flow twice; PopulateAsync re-enables it.
            StartNextRaceButton.interactable = false;
            // The first race of a season goes through the season-starting pane instead of car
            // selection.
            if (isStartingNewSeason)
            {
                MenuManager.ShowPane(MenuManager.Panes.Pane_SinglePlayerSeasonStarting);
            }
            else
            {
                PreRaceCarSelectionPane.SelectCarThenStartRace(
                    nextCareerRace, nextCareerRaceLeagueInfo,
                    nextRaceGlobalMultiplayerLeagueSummaryOrNull: null, onBackReturnToPane: this);
            }
        }
    }
    
    public void OnStartNextSeasonClicked()
    {
        // Stays disabled during end-of-season work; the animation hides it and PopulateAsync
        // re-enables it.
        StartNextSeasonButton.interactable = false;

        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                PcDriver playerDriver = GameDb.Instance.LoadPlayerDriver(requireMultiplayerEnabled: false);
                GameDb.CareerLeagueEndOfSeasonSummary endOfSeasonSummary
                    = GameDb.Instance.ProcessCareerEndOfSeason(NationalityService, isEarlyTermination: false);
                return new { playerDriver, endOfSeasonSummary };
            },
            data =>
            {
                // Started without waiting, so analytics and the unlocked-item sync run while the
                // rows animate.
                StartCoroutine(AnimatePromotionsDemotions(data.endOfSeasonSummary.PromotionsDemotions));
                AnalyticsService.RecordEndOfSinglePlayerSeason(data.playerDriver.DriverGuid, data.endOfSeasonSummary);

                UnlockedItem.TryBeginSyncingUnlockedItemsFromForegroundThread();
            });
    }
    
    public void OnOptionsClicked()
    {
        // When we're in the middle of a season, let the player choose whether they quit league
        CareerOptionsOverlay.Show(allowRestartSeason: !isStartingNewSeason,
                                  leagueName: LeagueNameLabel.text);
    }

    /// <summary>
    /// Keeps each row's starting position so both animation passes offset from it rather than from
    /// wherever the row ended up.
    /// </summary>
    struct RowToAnimate
    {
        public RectTransform Row;
        public GameDb.CareerLeaguePromotionDemotionDirection ExitDirection;
        public Vector2 RowOrigAnchoredPos;
    }

    IEnumerator AnimatePromotionsDemotions(GameDb.CareerLeaguePromotionDemotionInfo[] promotionsDemotions)
    {
        // Only exiting drivers that have a row in this table are animated.
        var rowsToAnimate = promotionsDemotions
                            .Where(x => gridRowsByDriverGuid.ContainsKey(x.ExitingDriver.DriverGuid))
                            .Select(x => new RowToAnimate()
                                        {
                                            ExitDirection = x.ExitDirection,
                                            Row = gridRowsByDriverGuid[x.ExitingDriver.DriverGuid],
                                            RowOrigAnchoredPos = gridRowsByDriverGuid[x.ExitingDriver.DriverGuid].anchoredPosition
                                        })
                            .ToList();

        var playerPromotionDemotion = promotionsDemotions.FirstOrDefault(x => x.ExitingDriver is PcDriver);
        // The player is leaving only if one of the entries is for the PcDriver.
        bool playerIsLeavingLeague = playerPromotionDemotion.ExitingDriver != null;
        bool playerIsBeingDemoted = playerIsLeavingLeague
                    && playerPromotionDemotion.ExitDirection == GameDb.CareerLeaguePromotionDemotionDirection.Down;

        // Fades out while rows move; it fades back in only if the player stays in this league.
        StartCoroutine(TMProUtils.CrossFadeAlpha(RacesRemainingLabel, 0f, 0.5f));
        StartNextSeasonButton.gameObject.SetActive(false);

        // If the player is being demoted, animate the rows around at the *bottom* of the league table
        float desiredScrollPos = playerIsBeingDemoted ? 0f : 1f;
        // 0 scrolls to the bottom and 1 to the top; rows slide out only after the scroll finishes.
        yield return StartCoroutine(AnimationUtils.AnimateScrollBarToPosition(LeagueScrollRect, desiredScrollPos, 0.75f));
        yield return StartCoroutine(AnimationPromotionsDemotionsSingleDirection(rowsToAnimate, isExit: true));

        // The leagues list receives the exiting league code and direction, and the coroutine ends
        // without repopulating or restoring the label.
        if (playerIsLeavingLeague)
        {
            // Transfer to the league they're joining next
            Pane_SinglePlayerLeaguesList.StorePromotionDemotionInfoForNextDisplay(playerPromotionDemotion.ExitingLeagueCode,
                                                            isPromotion: !playerIsBeingDemoted);
            MenuManager.ShowPane(MenuManager.Panes.Pane_SinglePlayerLeaguesList);
            yield break;
        }

        // Player isn't leaving this league, so new drivers will be promoted/demoted in their place!
        // Remove their points, go via a new code path to get the newly entered drivers, populate those, then animate them in.
        for (int i = 0; i < RowsContainer.childCount; i++)
        {
            // Every row shows 0 points for the new season before the incoming drivers are written
            // in.
            UpdatePointsOnRow(RowsContainer.GetChild(i), 0);
        }

        foreach (var promotionDemotion in promotionsDemotions)
        {
            // With the player staying, each exiting driver needs a replacement to fill its row.
            if (promotionDemotion.EnteringDriverOrNull == null)
            {
                throw new InvalidOperationException(
                    "Since we're animating in the entering drivers (because the player isn't exiting this league), " +
                    "EnteringDriverOrNull must not be null, but it is.");
            }

            RectTransform gridRow;
            // The entering driver takes the exiting driver's row and index, with 0 points and no
            // arrow.
            if (gridRowsByDriverGuid.TryGetValue(promotionDemotion.ExitingDriver.DriverGuid, out gridRow))
            {
                PopulateRow(
                    new SinglePlayerLeagueRow(promotionDemotion.EnteringDriverOrNull, 0, 0f),
                    RowsContainer.FindIndexOfChild(gridRow),
                    gridRow,
                    null);
            }
        }

        // Same rows in reverse: each starts 150 units away and slides back toward its original
        // position.
        yield return StartCoroutine(AnimationPromotionsDemotionsSingleDirection(rowsToAnimate, isExit: false));
        // updateGridRows false keeps the incoming drivers just written into the rows, while
        // refreshing labels, buttons and isStartingNewSeason for the new season.
        yield return StartCoroutine(PopulateAsync(updateGridRows: false).ToEnumeratorForCoroutine());
        StartCoroutine(TMProUtils.CrossFadeAlpha(RacesRemainingLabel, 1f, 0.5f));
    }

    IEnumerator AnimationPromotionsDemotionsSingleDirection(List<RowToAnimate> rowsToAnimate, bool isExit)
    {
        // Unscaled time keeps the animation independent of Time.timeScale.
        float segueStartTime = Time.unscaledTime;
        float segueTimeSeconds = 1f;
        float segueTimeElapsed;
        while ((segueTimeElapsed = Time.unscaledTime - segueStartTime) <= segueTimeSeconds)
        {
            // Exit runs t from 0 up to 1; entry runs it from 1 down to 0 so rows come back.
            float t = isExit ? segueTimeElapsed : (segueTimeSeconds - segueTimeElapsed);
            // Quadratic offset: t=0.5 gives 37.5 units and t=1 gives 150, so rows accelerate out
            // and decelerate in.
            float multiplier = 150f * t * t;
            foreach (var entry in rowsToAnimate)
            {
                bool moveUp = (entry.ExitDirection == GameDb.CareerLeaguePromotionDemotionDirection.Up);
                entry.Row.anchoredPosition = new Vector2(
                    entry.RowOrigAnchoredPos.x,
                    entry.RowOrigAnchoredPos.y + multiplier * (moveUp ? 1 : -1));
            }

            // Advances one step per frame.
            yield return null;
        }
    }

    void PopulateRow(SinglePlayerLeagueRow rowData, int competitorIndex, Transform row, GameDb.CareerLeaguePromotionDemotionDirection? slotHighlight)
    {
        // Rank is 1-based, so index 0 shows rank 1 with its suffix in size 9 text.
        int rank = competitorIndex + 1;
        // Row children are read by position: 0 rank, 1 flag, 2 name, 3 points.
        row.GetChild(0).GetComponent<TextMeshProUGUI>().text = String.Format(
            RankTextFormat, 
            rank, 
            NumericUtils.GetOrdinalSuffixForArrayIndex(rank));
        row.GetChild(2).GetComponent<TextMeshProUGUI>().text = rowData.Driver.FullNameFormatted;
        UpdatePointsOnRow(row, rowData.Points);

        Nationality nationality = NationalityService.TryFindByCountryCode(rowData.Driver.Nationality);
        Image flagImg = row.GetChild(1).GetComponent<Image>();
        // An unknown country code hides the flag instead of showing an old sprite.
        flagImg.enabled = nationality != null;
        flagImg.sprite = nationality != null ? nationality.FlagHires : null;

        bool isPlayer = rowData.Driver is PcDriver;
        // The colour is always set, so a reused row does not keep the player highlight.
        row.GetComponent<Image>().color = isPlayer ? RowColorPlayer : RowColorNormal;

        Image leagueSlotIndicator = row.FindChild("UpDownArrow").GetComponent<Image>();
        // Null hides the arrow; Up shows it green and upright, Down shows it red and flipped by a
        // -1 Y scale.
        leagueSlotIndicator.enabled = slotHighlight.HasValue;
        if (slotHighlight.HasValue)
        {
            leagueSlotIndicator.color = (slotHighlight.Value == GameDb.CareerLeaguePromotionDemotionDirection.Up)
                            ? LeagueRowHighlightUpColor : LeagueRowHighlightDownColor;

            leagueSlotIndicator.rectTransform.localScale 
                = new Vector3(1f, (slotHighlight.Value == GameDb.CareerLeaguePromotionDemotionDirection.Up ? 1 : -1), 1f);
        }
    }

    void UpdatePointsOnRow(Transform row, int points)
    {
        row.GetChild(3).GetComponent<TextMeshProUGUI>().text = points.ToString();
    }
    
    void EnsureRowCountEquals(int desiredRowCount)
    {
        // Destroy takes effect at the end of the frame, so surplus rows are removed from the back
        // and only lower indices are read afterwards.
        if (RowsContainer.childCount > desiredRowCount)
        {
            // Destroy excess children
            for (int i = RowsContainer.childCount - 1; i >= desiredRowCount; i--)
            {
                Destroy(RowsContainer.GetChild(i).gameObject);
            }
        }
        else if (RowsContainer.childCount < desiredRowCount)
        {
            // Instantiate copies of the first row
            Transform firstRow = RowsContainer.GetChild(0);
            for (int i = RowsContainer.childCount; i < desiredRowCount; i++)
            {
                // New rows are copies of the first row, so the container must already hold one row
                // to grow; PopulateRow overwrites their contents.
                Transform newRow = Instantiate(firstRow);
                newRow.SetParent(RowsContainer, false);
            }
        }
    }
}
