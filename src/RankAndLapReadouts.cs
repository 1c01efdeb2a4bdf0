/*
 * Keeps the in-race rank, lap time and lap count readouts current. Start collects every
 * LapProgressWatcher under the scene's car container and precomputes the rank strings. A repeating
 * Refresh then sorts all cars with CompareByRaceProgress, writes each car's rank back into it, and
 * rebuilds the player's texts through UITextUpdater. The results screen also uses the static
 * comparer to order its live drivers.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class RankAndLapReadouts : MonoBehaviour
{
    /// <summary>
    /// {numCars} is replaced once in Start, leaving {0} for the rank text. For example, 8 cars
    /// gives "{0}&lt;size=20&gt; / 8&lt;/size&gt;".
    /// </summary>
    private const string RankTextFormatBeforeNumCars = "{0}<size=20> / {numCars}</size>";
    private const string LapTimeTextFormat = "{0}:{1:00}";
    private const string LapCountTextFormat = "LAP {0}/{1}";
    public Text RankText;
    public Text LapCountText;
    public Text LapTimeText;
    public UITextUpdater RankTextUpdater;
    public UITextUpdater LapCountTextUpdater;
    public UITextUpdater LapTimeTextUpdater;
    private LapProgressWatcher playerCar;
    private LapProgressWatcher[] allCars;
    private string rankTextFormat;
    private string[] arrayIndexToDisplayText;
    private Comparison<LapProgressWatcher> compareByRaceProgress;
    private int numLapsInRace;

    private void Start()
    {
        RankTextUpdater = new UITextUpdater(RankText, 64);
        LapCountTextUpdater = new UITextUpdater(LapCountText, 64);
        LapTimeTextUpdater = new UITextUpdater(LapTimeText, 64);

        var setup = Object.FindObjectOfType<SceneSetup>();
        numLapsInRace = setup.NumLapsInRace;
        playerCar = setup.PlayerCar.GetComponent<LapProgressWatcher>();

        LapTimeText.text = LapCountText.text = RankText.text = string.Empty;
        allCars = setup.RaceCarsContainer.GetComponentsInChildren<LapProgressWatcher>();
        rankTextFormat = RankTextFormatBeforeNumCars.Replace("{numCars}", allCars.Length.ToString());
        // Stored once so each Array.Sort reuses the same delegate instead of converting the method
        // group again.
        compareByRaceProgress = CompareByRaceProgress;

        // Index i holds rank i+1 with its ordinal suffix, so each refresh looks up the text by
        // zero-based rank.
        arrayIndexToDisplayText = new string[allCars.Length];
        for (int i = 1; i <= allCars.Length; i++)
            arrayIndexToDisplayText[i - 1] = i + "<size=24>" + NumericUtils.GetOrdinalSuffixForArrayIndex(i) + "</size>";

        this.ScheduleRepeating("Refresh", 1f);
    }

    /// <summary>
    /// Returns the array itself, ordered as of the latest refresh.
    /// </summary>
    public LapProgressWatcher[] AllCarsSortedByRank
    {
        get
        {
            return allCars;
        }
    } 

    public void Refresh()
    {
        RefreshWithTimeOffset(0);
    }

    /// <summary>
    /// lapTimeOffset is added to the player's current lap time before display. If the result is
    /// negative, nothing is appended to the lap time text.
    /// </summary>
    public void RefreshWithTimeOffset(float lapTimeOffset)
    {
        Array.Sort(allCars, compareByRaceProgress);

        for (int i = 0; i < allCars.Length; i++)
            allCars[i].CurrentRankZeroBased = i; // Destructively modify the instances! I know they're not just values.

        RankTextUpdater.BeginMutation();
        RankTextUpdater.StringBuilder.ConcatFormat(rankTextFormat, arrayIndexToDisplayText[playerCar.CurrentRankZeroBased]);
        RankTextUpdater.EndMutation();

        // Once the player has a total race duration, the lap time and lap count are hidden and
        // only the rank keeps updating.
        if (playerCar.TotalRaceDurationIfCompleted == null)
        {
            LapTimeTextUpdater.BeginMutation();
            var lapTime = playerCar.CurrentLapTime + lapTimeOffset;
            if (lapTime >= 0)
                LapTimeTextUpdater.StringBuilder.ConcatFormat(LapTimeTextFormat, Mathf.FloorToInt(lapTime / 60), Mathf.FloorToInt(Mathf.Repeat(lapTime, 60)));
            LapTimeTextUpdater.EndMutation();

            LapCountTextUpdater.BeginMutation();
            var lap = playerCar.CurrentLapNumberOneBased;
            if (lap > 0)
            {
                LapCountTextUpdater.StringBuilder.ConcatFormat(LapCountTextFormat, lap, numLapsInRace);
            }
            LapCountTextUpdater.EndMutation();
        }
        else
        {
            LapTimeText.enabled = LapCountText.enabled = false;
        }
    }

    /// <summary>
    /// Finished cars come before unfinished ones. Finished cars sort by lower total time,
    /// unfinished cars by higher progress. Exact ties fall back to instance id, so two distinct
    /// cars never compare equal.
    /// </summary>
    public static int CompareByRaceProgress(LapProgressWatcher carA, LapProgressWatcher carB)
    {

        // Ties are broken by instance id so the ordering stays stable.

        if (carA.TotalRaceDurationIfCompleted != null)
        {
            if (carB.TotalRaceDurationIfCompleted != null)
            {
                // Both completed race - faster better
                float timeA = carA.TotalRaceDurationIfCompleted.Value;
                float timeB = carB.TotalRaceDurationIfCompleted.Value;
                if (timeA == timeB)
                {
                    return carA.GetInstanceID() < carB.GetInstanceID() ? -1 : 1;
                }
                else
                {
                    return timeA < timeB ? -1 : 1;
                }
            }
            else
            {
                // A has completed race, B hasn't
                return -1;
            }
        }
        else
        {
            if (carB.TotalRaceDurationIfCompleted != null)
            {
                // B has completed race (A does not)
                return 1;
            }
            else
            {
                // Neither has completed race yet. Higher progress should go first.
                float progressA = carA.TotalRaceProgress;
                float progressB = carB.TotalRaceProgress;
                if (progressA == progressB)
                {
                    return carA.GetInstanceID() < carB.GetInstanceID() ? -1 : 1;
                }
                else
                {
                    return progressA > progressB ? -1 : 1;
                }
            }
        }
    }
}
