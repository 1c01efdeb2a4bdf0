/*
 * Runs the start countdown and raises the race-start event. With a countdown, Init resets state
 * and schedules UpdateCountdown with a one-second interval; without one, StartRace is invoked
 * after 0.1 s. StartRace records RaceStartTimestamp from ReplayRecorder.TimeExcludingReplays
 * before raising the event, so handlers can already read it.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs the race start countdown and notifies listeners when the race starts.
/// </summary>
public class RaceStartManager : MonoBehaviour
{
    private const int DelayBeforeStartingCountdown = 2;
    private const int DelayBeforeRemovingFinishedCountdown = 2;

    private const int CountdownStartDisplay = 3;

    private const int CountdownEndDisplay = -2;

    private const string GoText = "GO";

    private event RaceStartEventHandler RaceStart;

    public CanvasElementActivationManager CanvasElementActivationManager;
    public Text StartCountdownText;

    public RaceStartBleeper RaceStartBleeper;

    private int countdown;

    public bool RaceHasStarted
    {
        get;
        private set;
    }

    public float RaceStartTimestamp
    {
        get;
        private set;
    }

    public void Init(bool doCountdown)
    {
        if (doCountdown)
        {
            this.Reset();
            this.ScheduleRepeating("UpdateCountdown", 1f);
        }
        else
        {
            this.SetCountdownVisible(false);
            Invoke("StartRace", 0.1f);
        }
    }

    public void Reset()
    {
        this.RaceHasStarted = false;
        // -1 marks that no start time has been recorded yet.
        this.RaceStartTimestamp = -1.0f;
        this.countdown = 5;
        this.SetCountdownVisible(false);
    }

    private void StartRace()
    {
        this.RaceStartTimestamp = ReplayRecorder.TimeExcludingReplays;
        this.RaceHasStarted = true;

        if (this.RaceStart != null)
        {
            this.RaceStart();
        }
    }

    private void UpdateCountdown()
    {
        // Each tick decrements from 5: 4 stays hidden; 3, 2 and 1 show with short bleeps; 0 shows
        // GO with a long bleep and starts the race; -1 keeps GO shown without a bleep; -2 hides
        // it; later ticks do nothing.
        if (this.countdown > CountdownEndDisplay)
        {
            this.countdown--;

            if (this.countdown <= CountdownStartDisplay)
            {
                if (this.countdown > CountdownEndDisplay)
                {
                    this.StartCountdownText.text = (this.countdown > 0) ? this.countdown.ToString() : GoText;
                    this.SetCountdownVisible(true);

                    if (this.countdown >= 0)
                    {
                        this.RaceStartBleeper.PlayBleep(this.countdown == 0);
                    }
                }
                else
                {
                    this.SetCountdownVisible(false);
                }
            }

            if (this.countdown == 0)
            {
                this.StartRace();
            }
        }
    }

    public void OnRaceStart(RaceStartEventHandler handler)
    {
        // Handlers run in subscription order when StartRace raises the event.
        this.RaceStart += handler;
    }

    private void SetCountdownVisible(bool isVisible)
    {
        this.CanvasElementActivationManager.SetCanvasElementActivation(this.StartCountdownText.gameObject, isVisible);
    }

    public delegate void RaceStartEventHandler();
}
