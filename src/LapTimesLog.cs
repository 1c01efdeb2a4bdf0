/*
 * Appends one line per completed lap to LapTimes.txt in the persistent data folder. Each line
 * holds the time, the car instance, the model prefab name, the lap duration and the number of
 * respawns during that lap. A lap is timed on replay-excluding time between consecutive
 * start/finish events. The file write is handed to the background worker and serialised by a
 * static lock shared by every car.
 */
using UnityEngine;
using System.IO;
using System;

[RequireComponent (typeof(CarScript))]
public class LapTimesLog : MonoBehaviour {

	private CarScript carScript;
	private float currentLapStartTime;
	private static string LogPath;
	private static object fileWriteLock = new object();
	private int respawnsOnThisLapCount;

	void Start () {
		if (LogPath == null) {
			LogPath = Path.Combine(Application.persistentDataPath, "LapTimes.txt");
		}
		carScript = GetComponent<CarScript>();
		LapProgressWatcher lapWatcher = carScript.LapProgressWatcher;

		lapWatcher.OnLapStartFinish (
			delegate(int lapsCompleted, int totalLaps) {
				float now = ReplayRecorder.TimeExcludingReplays;
				// The first crossing only starts the clock, because currentLapStartTime is still
				// zero, so no lap is logged for it.
				if (currentLapStartTime > 0) {
					float lapDuration = now - currentLapStartTime;
					LogLapCompletion(lapDuration);
				}
				currentLapStartTime = now;
			});

		lapWatcher.OnMovedForRespawn (
			delegate {
				respawnsOnThisLapCount += 1;
			});
	}

	private void LogLapCompletion(float lapDuration) {
		string logLine = string.Format ("{0}, {1}, {2}, {3}, {4}",
			DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
           	carScript.gameObject.GetInstanceID(),
			carScript.CarCode.Model.PrefabName,
			lapDuration,
            respawnsOnThisLapCount);
		// The respawn count restarts for the next lap once it has been written into this line.
		respawnsOnThisLapCount = 0;

		BackgroundWorker.Instance.ExecuteForegroundTaskAndForget (delegate {
			lock (fileWriteLock) {
				using (StreamWriter stream = File.AppendText(LogPath)) {
					stream.WriteLine(logLine);
				}
			}
		});
    }
}
