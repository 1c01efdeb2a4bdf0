/*
 * Builds and drives the post-race results screen. During level setup, callers add each driver with
 * AddDriver and then call Init, which turns the row template into one row per driver and stacks
 * the rows. A repeating UpdateAll tick then re-sorts the drivers, mixing live lap progress with
 * prerecorded finish times, and rewrites the rows. At race end, Display fills in the player's
 * summary panel and animates it in. Once RaceEndManager reports the result saved, the next tick
 * looks for a video-ad offer or a feedback survey. Exit stays disabled until the result is saved,
 * a minimum delay has passed and no survey is in progress.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using CodeStage.AntiCheat.ObscuredTypes;

public class RaceResultsDisplay : MonoBehaviour
{
    private const string PosFormat = "{0}<size=23>{1}</size>";
    /// <summary>
    /// Minutes, then seconds with two decimals. UpdateRowItem feeds it floor(t/60) and t mod 60, so
    /// 125.5 s shows as 2:05.50.
    /// </summary>
    private const string TimeFormat = "{0}:{1:00.00}";
    /// <summary>
    /// Seconds of unscaled time after Display before the exit button can enable. The longer value
    /// applies while an ad offer or feedback panel is showing.
    /// </summary>
    private const float MinDelayBeforeAllowingExitAfterDisplay_Normal = 2.0f;
    private const float MinDelayBeforeAllowingExitAfterDisplay_WhenDisplayingOffer = 4.0f;

    /// <summary>
    /// Extra vertical gap added to the template row's height when stacking rows.
    /// </summary>
    public int RowSpacing = 6;
    public CanvasElementActivationManager CanvasElementActivationManager;
    public GameObject RowsContainer;
    public GameObject RowTemplate;

    public RankAndLapReadouts RankAndLapReadouts;
    public Button ExitToMenusButton;
    public RaceStartManager RaceStartManager;
    public RaceEndManager RaceEndManager;
    public PauseMenu PauseMenu;
    public GameObject MiniMapContainer;
    public RequestFeedbackPanel RequestFeedbackPanel;

    public GameObject WatchVideoAdContainer;
    public Button WatchVideoAdButton;
    public TextMeshProUGUI WatchVideoAdRewardLabel;

    private LayoutElement watchVideoAdLayoutElement;
    private CanvasGroup watchVideoAdCanvasGroup;
    /// <summary>
    /// Preferred height the ad container's layout element had at Init. The offer animation grows it
    /// from 0 back to this value.
    /// </summary>
    private float watchVideoAdOrigHeight;

    private VideoAdOffer watchVideoAdOffer;
    /// <summary>
    /// Coin count shown in PlayerWinningsText. The reward animations change only this value, not
    /// the result's WinningsCoins.
    /// </summary>
    private float displayedWinningsCoins;
    private int playerAllTimeFinishedRacesCount;
    /// <summary>
    /// True only when the count passed to Init is 2 or more. Otherwise only the feedback panel can
    /// be offered.
    /// </summary>
    private bool allowAdOffers;

    private float unscaledTimeWhenDisplayed;
    private bool isDisplayingOffer;

    /// <summary>
    /// Race time elapsed so far, recomputed on each UpdateAll tick. It is static so the static sort
    /// comparers can treat unfinished live drivers as if they were finishing now.
    /// </summary>
    private static float CurrentRaceDuration;
    private List<RowItem> rows;
    /// <summary>
    /// After each UpdateAll sort this is in display order, and row i shows driversToDisplay[i].
    /// </summary>
    private List<DriverToDisplay> driversToDisplay = new List<DriverToDisplay>(10);

    public RectTransform WinningsPanel;
    public TextMeshProUGUI PlayerPositionText;
    public TextMeshProUGUI PlayerTimeText;
    public TextMeshProUGUI PlayerDamageText;
    public TextMeshProUGUI PlayerWinningsText;
    public TextMeshProUGUI PlayerRepairCostText;

    private Color npcBackgroundColor;


    // ======================== At start of levelsetup scene ========================

    public int NumDriversInRace { get { return driversToDisplay.Count; } }

    /// <summary>
    /// Init creates one row per driver present when it runs, and UpdateAll indexes rows by driver
    /// position, so drivers are added before Init.
    /// </summary>
    public void AddDriver(DriverToDisplay driverToDisplay)
    {
        // A driver needs at least one source of ordering: live lap progress or a prerecorded
        // finish time.
        if (driverToDisplay.LapProgressWatcherOrNull == null && driverToDisplay.PrerecordedFinishTime == null)
        {
            throw new ArgumentException("Either LapProgressWatcher or PrerecordedFinishTime (or both) must be specified.");
        }
        driversToDisplay.Add(driverToDisplay);
    }

    public void Init(int playerAllTimeFinishedRacesCount)
    {
        this.playerAllTimeFinishedRacesCount = playerAllTimeFinishedRacesCount;
        // A count of 0 or 1 leaves allowAdOffers false.
        this.allowAdOffers = playerAllTimeFinishedRacesCount > 1;

        // Handle initialization of the results rows.

        var refRowRT = RowTemplate.GetComponent<RectTransform>();
        rows = new List<RowItem>();

        // Vertical step between rows. For example, a 40-unit template plus spacing 6 gives 46,
        // which puts row 2 at y = -92.
        float rowYOffset = refRowRT.sizeDelta.y + RowSpacing;
        npcBackgroundColor = RowTemplate.GetComponent<Image>().color;
        // Keeps the player highlight's hue but copies the template's alpha, so both kinds of row
        // share the same transparency.
        playerBackgroundColor = new Color(playerBackgroundColor.r, playerBackgroundColor.g, playerBackgroundColor.b, npcBackgroundColor.a);

        CurrentRaceDuration = 0f;
        for (int i = 0; i < driversToDisplay.Count; i++)
        {
            RectTransform rt;
            // The template itself becomes row 0. Later rows are clones parented under
            // RowsContainer with worldPositionStays false, so their layout values stay local.
            if (i == 0)
            {
                rt = RowTemplate.GetComponent<RectTransform>();
            }
            else
            {
                var rowObject = Instantiate(RowTemplate);
                rt = rowObject.GetComponent<RectTransform>();
                rt.transform.SetParent(RowsContainer.transform, false);
            }
            rt.name = "Row" + i;
            rt.anchoredPosition = new Vector2(0, (-1) * rowYOffset * i);
            rt.sizeDelta = refRowRT.sizeDelta;

            var rowItem = new RowItem
            {
                GameObject = rt.gameObject,
                Pos = rt.FindChild("Pos").gameObject.GetComponent<Text>(),
                Name = rt.FindChild("Name").gameObject.GetComponent<Text>(),
                Time = rt.FindChild("Time").gameObject.GetComponent<Text>(),
                RowBackground = rt.GetComponent<Image>(),
            };
            rows.Add(rowItem);

            // Rank labels are fixed per row index. Only names, colours and times move between rows
            // when the order changes.
            rowItem.Pos.text = String.Format(PosFormat, i + 1, NumericUtils.GetOrdinalSuffixForArrayIndex(i + 1));

            // Fills the row from the driver at the same index, since no sorting has happened yet.
            UpdateRowItem(rowItem, driversToDisplay[i]);

            // Init time item to be inactive.
            rowItem.Time.enabled = false;
        }

        var containerRT = RowsContainer.GetComponent<RectTransform>();
        var rootRT = GetComponent<RectTransform>();
        // The container height covers all rows and subtracts twice the root's y anchor. For
        // example, 8 rows at 46 with the root at y = -20 gives 368 + 40 = 408.
        containerRT.sizeDelta = new Vector2(0, rowYOffset * driversToDisplay.Count - 2 * rootRT.anchoredPosition.y);

        // The screen starts hidden until Display turns it on.
        this.CanvasElementActivationManager.SetCanvasElementActivation(this.gameObject, false);

        watchVideoAdLayoutElement = WatchVideoAdContainer.GetComponent<LayoutElement>();
        watchVideoAdCanvasGroup = WatchVideoAdContainer.GetComponent<CanvasGroup>();
        watchVideoAdOrigHeight = watchVideoAdLayoutElement.preferredHeight;

        // Passes UpdateAll by name with a 0.25 interval. UpdateAll returns early whenever this
        // GameObject is not active itself.
        this.ScheduleRepeating("UpdateAll", 0.25f);
    }


    // ======================== At end of race scene ========================

    private RaceResultsDisplay.PlayerRaceResult displayingPlayerRaceResult;
    /// <summary>
    /// Makes the ad or feedback lookup happen once per Display, on the first tick after the result
    /// is saved.
    /// </summary>
    private bool hasDisplayedVideoAdOrFeedbackPanelIfApplicable;
    /// <summary>
    /// Set while a feedback survey has granted coins but has not yet completed. While set, it holds
    /// the exit button disabled.
    /// </summary>
    private bool blockExitBecauseFeedbackSurveyInProgress;

    public class PlayerRaceResult
    {
        public PlayerRaceResult(string playerDriverGuid, int rankZeroBased, int numDriversInRace, float timeSeconds, float damageProportion, int winningsCoins, int damageRepairCostCoins, float maxPossibleWinningsCoins, CarCode playerCarCode)
        {
            PlayerDriverGuid = playerDriverGuid;
            RankZeroBased = rankZeroBased;
            NumDriversInRace = numDriversInRace;
            TimeSeconds = timeSeconds;
            DamageProportion = damageProportion;
            WinningsCoins = winningsCoins;
            DamageRepairCostCoins = damageRepairCostCoins;
            // Rounded up to whole coins, so 120.2 becomes 121.
            MaxPossibleWinningsCoins = Mathf.CeilToInt(maxPossibleWinningsCoins);

            PlayerCarCode = playerCarCode;
        }
        public string PlayerDriverGuid { get; private set; }
        public int RankZeroBased { get; private set; }
        public float TimeSeconds { get; private set; }
        public float DamageProportion { get; private set; }
        /// <summary>
        /// Coin amounts use ObscuredInt and are read back with .Value where plain ints are needed.
        /// </summary>
        public ObscuredInt WinningsCoins{ get; private set; }
        public ObscuredInt DamageRepairCostCoins { get; private set; }
        public ObscuredInt MaxPossibleWinningsCoins { get; private set; }
        public int NumDriversInRace { get; private set; }
        public CarCode PlayerCarCode { get; private set; }
    }

    /// <summary>
    /// Shows the player's summary and resets the per-display state. It relies on Init having run,
    /// because UpdateAll and AnimateResultRowsIn use the rows built there.
    /// </summary>
    public void Display(RaceResultsDisplay.PlayerRaceResult result)
    {
        displayingPlayerRaceResult = result;

        int displayPosition = result.RankZeroBased + 1;
        PlayerPositionText.text = String.Format("{0}<size=16>{1}</size>", displayPosition, NumericUtils.GetOrdinalSuffixForArrayIndex(displayPosition));
        PlayerTimeText.text = NumericUtils.FormatRaceTime("{0}:{1:00}", result.TimeSeconds);
        // The damage proportion is clamped to 0..1 before scaling, so 1.3 displays as 100%.
        PlayerDamageText.text = String.Format("{0:F0}<size=18>%</size>", Mathf.Clamp01(result.DamageProportion) * 100f);
        PlayerRepairCostText.text = result.DamageRepairCostCoins.ToString();

        WatchVideoAdContainer.SetActive(false);
        // Starts from the earned winnings. Ad or survey rewards later tween up from this value.
        displayedWinningsCoins = result.WinningsCoins.Value;
        UpdateWinningsCoinsDisplay();

        PauseMenu.Hide();
        MiniMapContainer.SetActive(false);
        CanvasElementActivationManager.SetCanvasElementActivation(gameObject, true);

        // Exit begins disabled and fully transparent. UpdateAll fades it in once its conditions
        // hold.
        ExitToMenusButton.interactable = false;
        ExitToMenusButton.image.CrossFadeAlpha(0, 0, true);

        hasDisplayedVideoAdOrFeedbackPanelIfApplicable = false;
        blockExitBecauseFeedbackSurveyInProgress = false;

        // Reference point for the minimum exit delay. It uses unscaled time, so a paused or slowed
        // timescale does not stretch the delay.
        unscaledTimeWhenDisplayed = Time.unscaledTime;
        isDisplayingOffer = false;
        // Runs one tick at once so the rows and exit state are current before the animations
        // start.
        UpdateAll();

        // The panel slides in from an offset of 110 units down over 0.75 s with a bounce ease.
        StartCoroutine(AnimationUtils.SlideFromOffsetAndShow(WinningsPanel,
                                                             new Vector2(0, -110),
                                                             0.75f,
                                                             new AnimationUtils.Tweening(AnimationUtils.easeOutBounce)));

        StartCoroutine(AnimateResultRowsIn());
    }

    private void UpdateWinningsCoinsDisplay()
    {
        PlayerWinningsText.text = displayedWinningsCoins.ToString();
    }

    /// <summary>
    /// Chooses between offering a rewarded video ad and showing the feedback panel. Without ad
    /// offers only the panel is tried. Otherwise the offer is fetched on a background thread, and
    /// the second callback, which touches the UI, shows the ad button and then tells the panel
    /// check whether an ad is showing.
    /// </summary>
    private void UpdateWatchVideoAdButtonAndFeedbackPanelDisplay(PlayerRaceResult result)
    {
        watchVideoAdOffer = null;
        WatchVideoAdContainer.SetActive(false);

        if (!allowAdOffers)
        {
            bool displayingFeedbackPanel = RequestFeedbackPanel.ShowIfCriteriaMet(result, playerAllTimeFinishedRacesCount, false,
                                                                                  OnGrantedRewardByFeedbackSurvey, OnCompletedFeedbackSurvey);
            // Setting isDisplayingOffer lengthens the minimum exit delay from 2 to 4 seconds.
            isDisplayingOffer = displayingFeedbackPanel;
            return;
        }

        // Query for an offer on a background thread, updating the UI on the main thread.
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () =>
            {
                AdOffers.AvailabilityType availabilityType;
                var adOfferOrNull = AdOffers.TryGetPostRaceRewardMultiplierVideOAdOffer_CallOnBackgroundThread(result.WinningsCoins.Value, result.DamageRepairCostCoins.Value,
                                                                                                               result.MaxPossibleWinningsCoins.Value, out availabilityType);
                // The anonymous object carries both results to the main-thread callback.
                return new { availabilityType, adOfferOrNull };
            },
            (data) =>
            {
                if (data.adOfferOrNull != null)
                {
                    AnalyticsService.RecordVideoAdAction(displayingPlayerRaceResult.PlayerDriverGuid, "postrace",
                                                         "offered", null, data.adOfferOrNull);

                    watchVideoAdOffer = data.adOfferOrNull;

                    WatchVideoAdContainer.SetActive(true);
                    WatchVideoAdButton.interactable = true;

                    const float animTime = 0.75f;

                    // The container starts invisible and collapsed. It then fades in and grows to
                    // its Init height together over 0.75 s.
                    watchVideoAdCanvasGroup.alpha = 0;
                    watchVideoAdLayoutElement.preferredHeight = 0;
                    // Uses the offer's caption when there is one, otherwise a default label.
                    WatchVideoAdRewardLabel.text = watchVideoAdOffer.CaptionOrNull ?? "Get coins now";

                    StartCoroutine(AnimationUtils.CrossfadeAlpha(watchVideoAdCanvasGroup, 1, animTime));
                    StartCoroutine(AnimationUtils.TweenPreferredHeight(watchVideoAdLayoutElement, watchVideoAdOrigHeight,
                                                                       animTime, new AnimationUtils.Tweening(AnimationUtils.easeInOutCubic)));
                }
                else if (data.availabilityType == AdOffers.AvailabilityType.NotAvailableBecauseAdServiceFailedToFill)
                {
                    // No debug message here as this is a known usage scenario when no ads are currently available.
                }

                bool displayingFeedbackPanel = RequestFeedbackPanel.ShowIfCriteriaMet(result, playerAllTimeFinishedRacesCount, (data.adOfferOrNull != null),
                                                                                      OnGrantedRewardByFeedbackSurvey, OnCompletedFeedbackSurvey);
                // Either an ad offer or a feedback panel counts as an offer for the exit delay.
                isDisplayingOffer = (data.adOfferOrNull != null) || displayingFeedbackPanel;
            },
            null);
    }

    /// <summary>
    /// Button handler. It takes the current offer once, logs acceptance, and plays the video after
    /// 0.75 s. Only a successful watch animates the reward into the winnings display.
    /// </summary>
    public void OnWatchVideoAdClicked()
    {
        if (watchVideoAdOffer != null)
        {
            var offerSnapshot = watchVideoAdOffer;
            // Cleared first, so repeated clicks during the delay do nothing.
            watchVideoAdOffer = null;

            var driverGuid = displayingPlayerRaceResult.PlayerDriverGuid;
            AnalyticsService.RecordVideoAdAction(driverGuid, "postrace",
                                                 "accepted", null, offerSnapshot);

            // OnExitToMenusClicked treats an active but non-interactable ad button as an ad about
            // to play, and blocks exit while it is in that state.
            WatchVideoAdButton.interactable = false;
            const float PostClickPlayVideoDelay = 0.75f;
            BackgroundWorker.Instance.CallbackOnForegroundThreadAfterDelay(
                () =>
                {
                    WatchVideoAdButton.interactable = true;
                    WatchVideoAdContainer.SetActive(false);

                    AdOffers.WatchVideoAdNow_CallOnForegroundThread("postrace", driverGuid, offerSnapshot,
                        (result) =>
                        {
                            if (result.Success)
                            {
                                // Adds the offer's RewardCoins to the display only; the result
                                // object is not changed here.
                                AnimateIncreaseInWinningsCoins_AffectsDisplayOnly(offerSnapshot.RewardCoins.Value);
                            }
                        });
                },
                PostClickPlayVideoDelay);
        }
    }

    /// <summary>
    /// The survey's coins are shown at once, but exit stays blocked until OnCompletedFeedbackSurvey
    /// clears the flag.
    /// </summary>
    private void OnGrantedRewardByFeedbackSurvey(int numCoinsRewardedAlready)
    {
        AnimateIncreaseInWinningsCoins_AffectsDisplayOnly(numCoinsRewardedAlready);
        blockExitBecauseFeedbackSurveyInProgress = true;
    }

    private void OnCompletedFeedbackSurvey()
    {
        blockExitBecauseFeedbackSurveyInProgress = false;
    }

    /// <summary>
    /// Tweens the shown coin total over 3 s with an ease-out curve, rounding each step. For
    /// example, 200 plus 100 passes through whole numbers up to 300.
    /// </summary>
    private void AnimateIncreaseInWinningsCoins_AffectsDisplayOnly(int increaseAmount)
    {
        float prevWinningsCoins = displayedWinningsCoins;
        float newWinningsCoins = prevWinningsCoins + increaseAmount;

        StartCoroutine(AnimationUtils.Tween01(3.0f,
            (t) =>
            {
                displayedWinningsCoins = Mathf.RoundToInt(Mathf.Lerp(prevWinningsCoins, newWinningsCoins, t));
                UpdateWinningsCoinsDisplay();
            },
            new AnimationUtils.Tweening(AnimationUtils.easeOutCubic)));
    }

    /// <summary>
    /// Hides every row, then reveals them top to bottom, one row every two frames.
    /// </summary>
    private IEnumerator AnimateResultRowsIn()
    {
        for (int i = 0; i < rows.Count; ++i)
        {
            rows[i].GameObject.SetActive(false);
        }

        for (int i = 0; i < rows.Count; ++i)
        {
            yield return null;
            yield return null;

            rows[i].GameObject.SetActive(true);
        }
    }

    public void OnExitToMenusClicked()
    {
        // An active but non-interactable ad button means a video is scheduled after a click.
        if (WatchVideoAdButton.gameObject.activeSelf && !WatchVideoAdButton.interactable)
        {
            // Ad is queued up to display - don't let the user exit until it has displayed.
            return;
        }

        ExitToMenusButton.interactable = false;

        this.RaceEndManager.ExitBackToMenus();
    }

    /// <summary>
    /// Shared player row colour. Each Init replaces its alpha with the template's alpha.
    /// </summary>
    private static Color playerBackgroundColor = Color.red;

    private void UpdateAll()
    {
        // Skips all work while this object is inactive.
        if (!gameObject.activeSelf)
        {
            return;
        }

        // The first tick after the result is saved and Display has run triggers the offer lookup,
        // once per Display.
        if (this.RaceEndManager.HasFinishedSavingPlayerRaceResult && displayingPlayerRaceResult != null && !hasDisplayedVideoAdOrFeedbackPanelIfApplicable)
        {
            hasDisplayedVideoAdOrFeedbackPanelIfApplicable = true;
            UpdateWatchVideoAdButtonAndFeedbackPanelDisplay(displayingPlayerRaceResult);
        }

        float timeSinceDisplayStarted = Time.unscaledTime - unscaledTimeWhenDisplayed;
        // Exit needs the saved result, more than 2 s since Display (4 s with an offer), and no
        // survey in progress.
        bool exitAllowed = this.RaceEndManager.HasFinishedSavingPlayerRaceResult
                           && (timeSinceDisplayStarted > (isDisplayingOffer ? MinDelayBeforeAllowingExitAfterDisplay_WhenDisplayingOffer
                                                                            : MinDelayBeforeAllowingExitAfterDisplay_Normal))
                           && !blockExitBecauseFeedbackSurveyInProgress;
        // Acts only on a change, so the 1 s fade is not restarted on every tick.
        if (exitAllowed != ExitToMenusButton.interactable)
        {
            ExitToMenusButton.interactable = exitAllowed;
            ExitToMenusButton.image.CrossFadeAlpha(exitAllowed ? 1 : 0, 1f, true);
        }

        // Elapsed race time excluding replays. The comparers use it, and so does the check that
        // reveals prerecorded times.
        CurrentRaceDuration = ReplayRecorder.TimeExcludingReplays - RaceStartManager.RaceStartTimestamp;

        // Sorting:
        driversToDisplay.Sort(DriverResultRowSortComparer);

        // Update rows:
        for (int i = 0; i < driversToDisplay.Count; i++)
        {
            UpdateRowItem(rows[i], driversToDisplay[i]);
        }
    }

    private static int DriverResultRowSortComparer(DriverToDisplay a, DriverToDisplay b)
    {
        // There are two types of comparison used by the drivers:
        // LapProgressWatcher type aka "actual" (race progress driven), and prerecorded race finish time.
        // When there is one of each, we take the current race duration and use that as if it means the "actual" hasn't finished the race.

        // In the case where the prerecorded race finish times is considered, if there's another driver with the exact same time we
        // mix in the name values to give consistent ordering across runs.

        if (a.PrerecordedFinishTime != null)
        {
            if (b.PrerecordedFinishTime != null)
            {
                // Both prerecorded
                return FinishTimeDriverResultRowSortComparer(a.PrerecordedFinishTime.Value, b.PrerecordedFinishTime.Value, a.DisplayText, b.DisplayText);
            }
            else
            {
                // The arguments are swapped so the live driver always comes first for
                // MixedDriverResultRowSortComparer, and the sign is flipped back. For example,
                // prerecorded 95 s against a live driver at 80 s: the mixed comparer gives -1 for
                // the live driver, so this returns 1 and the prerecorded driver sorts after.
                return (-1) * MixedDriverResultRowSortComparer(b.LapProgressWatcherOrNull, a.PrerecordedFinishTime ?? 1e10f, b.DisplayText, a.DisplayText);
            }
        }
        else
        {
            if (b.PrerecordedFinishTime != null)
            {
                // One each
                return MixedDriverResultRowSortComparer(a.LapProgressWatcherOrNull, b.PrerecordedFinishTime ?? 1e10f, a.DisplayText, b.DisplayText);
            }
            else
            {
                // Both actual
                return RankAndLapReadouts.CompareByRaceProgress(a.LapProgressWatcherOrNull, b.LapProgressWatcherOrNull);
            }
        }
    }

    private static int MixedDriverResultRowSortComparer(LapProgressWatcher aWatcher, float bPrerecordedTime, string aName, string bName)
    {
        // An unfinished live driver counts as finishing right now. So a prerecorded 95 s driver
        // moves ahead of it once CurrentRaceDuration passes 95.
        float timeA = aWatcher.TotalRaceDurationIfCompleted ?? CurrentRaceDuration;
        return FinishTimeDriverResultRowSortComparer(timeA, bPrerecordedTime, aName, bName);
    }

    private static int FinishTimeDriverResultRowSortComparer(float timeA, float timeB, string aName, string bName)
    {
        if (timeA < timeB)
            return -1;
        else if (timeA > timeB)
            return 1;
        else
            // Equal finish times fall back to the names so the order stays the same between frames.
            return String.Compare(aName, bName);
    }

    /// <summary>
    /// Writes the name and colour only when they differ from what is already shown.
    /// </summary>
    private void UpdateRowItem(RowItem rowItem, DriverToDisplay driver)
    {
        if (rowItem.Name.text != driver.DisplayText)
            rowItem.Name.text = driver.DisplayText;

        var color = driver.IsPlayer ? playerBackgroundColor : npcBackgroundColor;
        if (color != rowItem.RowBackground.color)
            rowItem.RowBackground.color = color;

        // Prerecorded times appear only after the race clock passes them, so a 95 s finish stays
        // hidden until 95 s have elapsed. Live drivers show a time once they complete.
        float? displayTime = driver.PrerecordedFinishTime != null ?
                             (driver.PrerecordedFinishTime.Value < CurrentRaceDuration ? driver.PrerecordedFinishTime : null) :
                             driver.LapProgressWatcherOrNull.TotalRaceDurationIfCompleted;
        // The text is rewritten on every tick while a time is shown. Rows are reordered every
        // tick, so a row may move to a driver with a different finish time while already enabled.
        if (displayTime != null || rowItem.Time.enabled)
        {
            if (displayTime != null)
            {
                var fTime = displayTime.Value;
                rowItem.Time.text = String.Format(TimeFormat,
                    Mathf.FloorToInt(fTime / 60),
                    Mathf.Repeat(fTime, 60));
                rowItem.Time.enabled = true;
            }
            else
            {
                rowItem.Time.enabled = false;
            }            
        }
    }

    /// <summary>
    /// Cached child components of one results row.
    /// </summary>
    private struct RowItem
    {
        public GameObject GameObject;
        public Text Pos;
        public Text Name;
        public Text Time;
        public Image RowBackground;
    }

    /// <summary>
    /// One entry per racer. At least one of the two time sources must be set, as AddDriver checks.
    /// </summary>
    public struct DriverToDisplay
    {
        public string DisplayText;
        public bool IsPlayer;
        public LapProgressWatcher LapProgressWatcherOrNull;
        public float? PrerecordedFinishTime;
    }
}
