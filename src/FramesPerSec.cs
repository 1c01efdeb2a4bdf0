/*
 * Shows a frame-rate readout on this object's Text. It averages per-frame rates over each
 * updateInterval, appends the FrameRateWatcher status once one is found, and colours the text red
 * below 59 fps and green otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class FramesPerSec : MonoBehaviour
{
    public float updateInterval = 0.5f;

    float accum = 0f;
    int frames = 0;
    float timeleft;
    Text uiText;
    UITextUpdater uiTextUpdater;
    FrameRateWatcher frameRateWatcher;

    void Start()
    {
        uiText = GetComponent<Text>();
        uiTextUpdater = new UITextUpdater(uiText, maxCapacity: 50);
        timeleft = updateInterval;
    }

    void Update()
    {
        timeleft -= Time.deltaTime;
        // Sums per-frame rates scaled by timeScale. Example: 30 frames at 1/60 s with timeScale 1
        // sum to 1800, and 1800 / 30 = 60 fps.
        accum += (Time.timeScale) / (Time.deltaTime);
        ++frames;

        if (timeleft <= 0.0)
        {
            float fps = accum / frames;

            uiTextUpdater.BeginMutation();
            uiTextUpdater.StringBuilder.Concat(fps, 2);
            uiTextUpdater.StringBuilder.Append("fps");
            // The watcher is looked up lazily, only while it is still null. The report in which it
            // is first found shows no status; later reports append it.
            if (this.frameRateWatcher == null) {
                this.frameRateWatcher = GameObject.FindObjectOfType<FrameRateWatcher>();
            }
            else {
                uiTextUpdater.StringBuilder.Append(" - ");
                uiTextUpdater.StringBuilder.Append(this.frameRateWatcher.CurrentStatus);
            }
            uiTextUpdater.EndMutation();

            if (fps < 59) {
                uiText.color = Color.red;
            }
            else {
                uiText.color = Color.green;
            }

            // Resets the interval, the sum and the count so each report covers only its own
            // interval.
            timeleft = updateInterval;
            accum = 0.0f;
            frames = 0;
        }
    }
}
