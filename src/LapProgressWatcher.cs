using System;
using System.Collections;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;

// Tracks one car's progress around the track.
public class LapProgressWatcher : MonoBehaviour
{
	private const float MaxRepairCostMultiplier = 10;
	private const string CheckpointTag = "Trigger:Checkpoint";
	private const string DeadZoneTag = "Trigger:DeadZone";
	private const float RespawnAtHeight = 0.3f;
	private const int NumWaypointsToStepBackWhenRespawning = 5;
	private const float RespawnCheckIntervalSeconds = 1.0f;
	private const float OfferRespawnWhenAvgSpeedBelowMetresPerSec = 3;
	private const float OfferRespawnWhenDistToNearestWaypointExceeds = 60;
	private const float OfferRespawnWhenChassisOnGroundForLongerThanSeconds = 1.0f;
	private const float OfferRespawnWhenAllWheelsOffGroundForLongerThanSeconds = 4.0f;
	private const float MinSecondsBetweenOfferingRespawns = 4;
	/// <summary>
	/// Squared thresholds let the checks compare squared distances without a square root: 60 m
	/// becomes 3600.
	/// </summary>
	private const float OfferRespawnWhenDistToNearestWaypointExceedsSqr = OfferRespawnWhenDistToNearestWaypointExceeds*OfferRespawnWhenDistToNearestWaypointExceeds;
	/// <summary>
	/// 3 m/s becomes 9; compared against squared distance per interval further down.
	/// </summary>
	private const float OfferRespawnWhenAvgSpeedBelowMetresPerSecSqr = OfferRespawnWhenAvgSpeedBelowMetresPerSec*OfferRespawnWhenAvgSpeedBelowMetresPerSec;

	public WaypointsContainer WaypointsContainer;
	public CheckpointsContainer CheckpointsContainer;
	public Transform NoRespawnZonesContainer; // no-respawn zones are sphere trigger colliders
	public MiniMap ShowOnMiniMap;
	public Color MiniMapColor;
	public ControllerBase CarController;

	internal RaceStartManager RaceStartManager;
	internal RaceResultsDisplay ResultsDisplay;
	internal string PlayerName;
	internal bool IsPlayerCar;
	internal float TimeWhenLastMadeProgress;
	internal float DistanceSqrToLastAllowedWaypoint;
	internal int CurrentRankZeroBased;
	internal Rigidbody CarRigidbody;
	internal int MaxNpcTargetWaypointIndex;

	private List<Vector2> waypoints;
	private int numWaypoints;
	private SphereCollider[] noRespawnZoneColliders;
	private Vector3 positionAtLastRespawnAvailabilityCheck;
	private Dictionary<Collider, CheckpointInfo> checkpointsByCollider;
	private CheckpointInfo targetCheckpoint;

	internal CarScript carScript;
	internal Transform carTransform;
	private float timeLastWasRespawned;
	internal int NumRespawns;
	private RankAndLapReadouts rankAndLapReadouts;
	private ReplayRecorder replayRecorder;
	private SceneSetup sceneSetup;
	private RaceEndManager raceEndManager;
	private RaceStartBleeper raceStartBleeper;
	private float currentLapStartTime;
	private List<float> lapTimes;
	internal float bestLapDuration;
	internal int bestLapIndexOneBased;
	internal bool HasSavedRaceResult;

	// Accelerated lookup of the nearest waypoint
	private KDTree2D<int> waypointsTree;
	
	// Used to calculate progress when racing
	private int currentClosestWaypointIndex;
	private float currentClosestWaypointDistSqr;
	private int lastClosestWaypointThatWasAllowedForCheckpoint;
	private float currentTotalRaceProgress;
	private Vector2 positionNearTargetWaypoint;

	private int numLapsCompleted;
	private CameraSwitcher cameraSwitcher;

	public float? TotalRaceDurationIfCompleted { get; private set; }

	public IList<float> AllLapTimes
	{
		get { return lapTimes; }
	}

	public void Init()
	{
		// -1 means the start line is not yet crossed; the first crossing brings this to 0 and
		// records no lap time.
		numLapsCompleted = -1; // don't start at lap 0; the car needs to cross the start line first
		// While this is -1, CurrentLapTime reports -1.
		currentLapStartTime = -1; // no laps have started yet

		lapTimes = new List<float>(10);

		carScript = GetComponent<CarScript>();
		carTransform = GetComponent<Transform>();
		CarRigidbody = GetComponent<Rigidbody>();

		IsPlayerCar = carScript.IsPlayerCar;
		rankAndLapReadouts = FindObjectOfType<RankAndLapReadouts>();
		cameraSwitcher = FindObjectOfType<CameraSwitcher>();
		replayRecorder = FindObjectOfType<ReplayRecorder>();

		waypoints = WaypointsContainer.GetWaypoints();
		numWaypoints = waypoints.Count;
		waypointsTree = new KDTree2D<int>(NumericUtils.Range(0, waypoints.Count), i => waypoints[i]);
		checkpointsByCollider = CheckpointsContainer.GetCheckpointsByCollider();
		RaceStartManager = FindObjectOfType<RaceStartManager>();

		raceEndManager = FindObjectOfType<RaceEndManager>();
		raceStartBleeper = FindObjectOfType<RaceStartBleeper>();
		sceneSetup = FindObjectOfType<SceneSetup>();

		Reset(); // set the target checkpoint to the start

		UpdateClosestWaypoint(false);
		UpdateTotalRaceProgress();
		
		noRespawnZoneColliders = NoRespawnZonesContainer.GetComponentsInChildren<SphereCollider>();
		this.ScheduleRepeating("UpdateRespawnAvailability", RespawnCheckIntervalSeconds);
		this.ScheduleRepeating("TryCheapUpdateClosestWaypoint", 0.25f);

		if (ShowOnMiniMap != null)
		{
			ShowOnMiniMap.AddCar(this, MiniMapColor, carScript.IsPlayerCar);
		}

		// If we're seeking forward or backwards in a replay, recalculate race progress.
		FindObjectOfType<ReplayRecorder>().ReplayStateChanged += isReplaying =>
		{
			UpdateClosestWaypoint(false);
			UpdateTotalRaceProgress();
		};
    }

    public void Reset()
    {
		SetTargetCheckpoint(CheckpointsContainer.GetStartFinishLineCheckpoint());
    }

	public float ProportionOfLapCompleted
	{
		get { return (float)currentClosestWaypointIndex/numWaypoints; }
	}

	public float ProportionOfWholeRaceCompleted
	{
		get
		{
			// Before the first crossing of the start line, the whole race counts as not started.
			if(numLapsCompleted < 0)
			{
				return 0;
			}

			var numLaps = sceneSetup.NumLapsInRace;
			// A race with zero laps counts as complete, which also avoids dividing by zero.
			if(numLaps == 0)
			{
				return 1;
			}

			var proportionOfThisLapCompleted = (float)lastClosestWaypointThatWasAllowedForCheckpoint / numWaypoints;
			return Mathf.Clamp01((numLapsCompleted + proportionOfThisLapCompleted) / numLaps);
		}
	}

	private event LapStartFinishHandler lapStartFinishEvent;
	private event ProgressedPastWaypointHandler progressedPastWaypointEvent;
	private event MovedForRespawnHandler movedForRespawnEvent;

	public float TotalRaceProgress
	{
		get { return currentTotalRaceProgress; }
	}

	public float CurrentLapTime
	{
		// -1 is returned until the first lap has started.
		get { return currentLapStartTime > 0 ? ReplayRecorder.TimeExcludingReplays - currentLapStartTime : -1; }
	}

	public int CurrentLapNumberOneBased
	{
		get { return numLapsCompleted + 1; }
    }

	public float GetAngleToTargetCheckpoint()
	{
		var pos3D = carTransform.position;
		var direction = positionNearTargetWaypoint - new Vector2(pos3D.x, pos3D.z);
		return -Mathf.Atan2(direction.x, direction.y)*Mathf.Rad2Deg;
	}

	public void ResetTimeWhenLastMadeProgressToNow()
	{
		TimeWhenLastMadeProgress = ReplayRecorder.TimeExcludingReplays;
	}

	private void UpdateTotalRaceProgress()
	{
		var oldTotalRaceProgress = currentTotalRaceProgress;

		// Laps done plus the fraction of the lap, e.g. 2 laps and allowed waypoint 50 of 200 give
		// 2.25. Only an increase counts as progress for the stall timer.
		currentTotalRaceProgress = numLapsCompleted + (float)lastClosestWaypointThatWasAllowedForCheckpoint/numWaypoints;
		if(currentTotalRaceProgress > oldTotalRaceProgress)
		{
			ResetTimeWhenLastMadeProgressToNow();
		}
    }

	private void TryCheapUpdateClosestWaypoint()
	{
		// Finding the waypoint that the car is nearest is expensive, but we can usually
		// reduce the search space with a simple poll of whether the next waypoint is closer.
		var pos2D = new Vector2(carTransform.position.x, carTransform.position.z);
		var currentWaypoint = waypoints[currentClosestWaypointIndex];
		var currentWaypointDistSqr = (pos2D - currentWaypoint).sqrMagnitude;

		// Modulo wraps from the last waypoint back to index 0.
		var nextWaypointIndex = (currentClosestWaypointIndex + 1) % numWaypoints;
		var nextWaypoint = waypoints[nextWaypointIndex];
		var nextWaypointDistSqr = (pos2D - nextWaypoint).sqrMagnitude;

		var numIterations = 0;
		// At most 10 steps per poll; larger jumps are left to the full tree search in
		// UpdateRespawnAvailability.
		while(nextWaypointDistSqr < currentWaypointDistSqr && numIterations < 10)
		{
			currentClosestWaypointIndex = nextWaypointIndex;
			currentClosestWaypointDistSqr = nextWaypointDistSqr;

			currentWaypoint = nextWaypoint;
			currentWaypointDistSqr = nextWaypointDistSqr;

			nextWaypointIndex = (currentClosestWaypointIndex + 1) % numWaypoints;
			nextWaypoint = waypoints[nextWaypointIndex];
			nextWaypointDistSqr = (pos2D - nextWaypoint).sqrMagnitude;
			numIterations++;
		}

		if(numIterations > 0)
		{
			TryUpdateLastClosestWaypointThatWasAllowedForCheckpoint();
		}
	}

	public void MoveCarToRespawnPoint()
	{
		// Steps back 5 waypoints and wraps, e.g. index 2 of 200 waypoints becomes 197.
		var proposedWaypointIndex = lastClosestWaypointThatWasAllowedForCheckpoint - NumWaypointsToStepBackWhenRespawning;
		if(proposedWaypointIndex < 0)
		{
			proposedWaypointIndex += numWaypoints;
		}

		RespawnAtWaypoint(proposedWaypointIndex);
	}

	private int FindFirstWaypointNotInANoRespawnZone(int startWaypointIndex)
	{
		var current = startWaypointIndex;
		while(true)
		{
			var waypoint = waypoints[current];
			if(!IsInsideNoRespawnZone(waypoint))
			{
				return current; // found a waypoint that is allowed
			}

			current = (current + 1)%numWaypoints; // try the next one

			// After a full cycle with no allowed waypoint, this throws rather than looping
			// forever.
			if(current == startWaypointIndex) // not found, have reached starting point again
			{
				throw new InvalidOperationException("All waypoints are inside no-respawn zones");
			}
		}
	}

	public void RespawnAtWaypoint(int proposedWaypointIndex)
	{
		// Starts the interval during which respawn is not offered again.
		timeLastWasRespawned = ReplayRecorder.TimeExcludingReplays;
		NumRespawns++;

		// Defensive reset of velocities, so that no momentum is carried through a respawn.
		CarRigidbody.velocity = Vector3.zero;
		CarRigidbody.angularVelocity = Vector3.zero;

		var actualWaypointIndex = FindFirstWaypointNotInANoRespawnZone(proposedWaypointIndex); // could be the same

		// Checkpoints are only advanced when a no-respawn zone pushed the respawn point forward.
		if(actualWaypointIndex != proposedWaypointIndex)
		{
			// A no-respawn zone may have shifted the car past a checkpoint. Keep advancing
			// the target checkpoint until the waypoint is in its allowable range.
			while(!targetCheckpoint.IsWaypointInAllowableRange(actualWaypointIndex))
			{
				SetTargetCheckpoint(targetCheckpoint.NextCheckpoint);
			}
		}

		var respawnPos = waypoints[actualWaypointIndex];
		var nextWaypoint = waypoints[(actualWaypointIndex + 1)%numWaypoints];
		var forward = nextWaypoint - respawnPos;
		// Heading towards the next waypoint, from x/z components; the +180 in
		// MoveToPointOnSurfaceUnderLocation uses the same convention.
		var angle = Mathf.Atan2(forward.x, forward.y)*Mathf.Rad2Deg;
		MoveToPointOnSurfaceUnderLocation(new Vector3(respawnPos.x, 0, respawnPos.y), angle);
		RaiseMovedForRespawnEvent();
		UpdateTotalRaceProgress();
    }

	// Used when respawning the car, and when the car is initially placed in the scene.
	public void MoveToPointOnSurfaceUnderLocation(Vector3 location, float angleAgainstY)
	{
		// Initial placement before substituting in the correct Y.
		var thisTransform = carTransform ?? GetComponent<Transform>(); // may be called before Init
		var setup = sceneSetup ?? FindObjectOfType<SceneSetup>();
		// Starts 100 above the sampled terrain height so the downward sweep begins above any
		// surface at that spot.
		var groundY = setup.Terrain.SampleHeight(location) + 100; // start from a point far above the ground
		thisTransform.position = new Vector3(location.x, groundY, location.z);
		thisTransform.rotation = Quaternion.AngleAxis(angleAgainstY + 180, Vector3.up);

		var rigidbody = CarRigidbody ?? GetComponent<Rigidbody>();
		RaycastHit hitInfo;
		// If the sweep hits nothing, the car stays 100 above the terrain with an unaligned
		// rotation.
		if(rigidbody.SweepTest(Vector3.down, out hitInfo)) // this will, downwards, hit a surface if one is found
		{
			// Place it just above the surface that was hit.
			thisTransform.position = new Vector3(location.x, hitInfo.point.y + RespawnAtHeight, location.z);

			// Align it to the surface, facing the direction we want to respawn in.
			thisTransform.rotation = Quaternion.FromToRotation(Vector3.up, hitInfo.normal)*
									Quaternion.AngleAxis(angleAgainstY + 180, Vector3.up);
		}
	}

	private void SetTargetCheckpoint(CheckpointInfo checkpoint)
	{
		targetCheckpoint = checkpoint;
		// A point 7 waypoints past the checkpoint, wrapped, which GetAngleToTargetCheckpoint
		// steers towards.
		positionNearTargetWaypoint = waypoints[(targetCheckpoint.ClosestWaypointIndex + 7) % numWaypoints]; // used to work out angle
		// NPCs are limited by the approach range of the checkpoint after the target.
		MaxNpcTargetWaypointIndex = targetCheckpoint.NextCheckpoint.MaxAllowableWaypointIndexOnApproach;
	}

	private void OnTriggerEnter(Collider collider)
	{
		if(collider.CompareTag(CheckpointTag))
		{
			// must be sure that we received the checkpoints in the correct order, and that we checked off only the target checkpoint,
			// not some old checkpoint that we can drive back across
			var thisCheckpoint = checkpointsByCollider[collider];

			// Only the current target counts, so driving back across an earlier checkpoint changes
			// nothing.
			var hitNextRequiredCheckpoint = thisCheckpoint == targetCheckpoint;
			if(hitNextRequiredCheckpoint)
			{
				if(thisCheckpoint.IsStartFinishLine)
				{
					HandleLapCompletion();
				}

				// update next checkpoint
				SetTargetCheckpoint(targetCheckpoint.NextCheckpoint);
			}
		}
		else if(collider.CompareTag(DeadZoneTag))
		{
			if(carScript.CarRespawner != null)
			{
				carScript.CarRespawner.RespawnNow();
			}			
		}
	}

	private void HandleLapCompletion()
	{
		numLapsCompleted++;

		// The first crossing only starts timing; durations are recorded from lap 1 on.
		if(numLapsCompleted >= 1)
		{
			var lapDuration = ReplayRecorder.TimeExcludingReplays - currentLapStartTime;
			lapTimes.Add(lapDuration);
			// The first completed lap always becomes the best lap.
			if(numLapsCompleted == 1 || lapDuration < bestLapDuration)
			{
				bestLapDuration = lapDuration;
				bestLapIndexOneBased = numLapsCompleted;
			}
		}

		// Race completion runs before the lap start time is reset, and the race duration comes
		// from the race start timestamp.
		if(numLapsCompleted == sceneSetup.NumLapsInRace)
		{
			HandleRaceCompletion();
		}

		currentLapStartTime = ReplayRecorder.TimeExcludingReplays;
		// Progress within the lap restarts at 0 after crossing the line.
		lastClosestWaypointThatWasAllowedForCheckpoint = 0;

		UpdateTotalRaceProgress();

		if(carScript.IsPlayerCar)
		{
			rankAndLapReadouts.Refresh();

			// Bleep on each completed lap, except in the tutorial
			if(numLapsCompleted >= 1 && raceStartBleeper != null && sceneSetup.RaceLeagueType != LeagueType.Tutorial)
			{
				raceStartBleeper.PlayBleep(false);
			}
		}

		RaiseLapStartFinishEvent(numLapsCompleted, sceneSetup.NumLapsInRace);
	}

	public void OnLapStartFinish(LapStartFinishHandler handler)
	{
		lapStartFinishEvent += handler;
	}

	private void RaiseLapStartFinishEvent(int lapsCompleted, int totalLaps)
	{
		// Copied to a local before the null check and the call.
		var handler = lapStartFinishEvent;
		if(handler != null)
		{
			handler(lapsCompleted, totalLaps);
		}
    }

	public void OnMovedForRespawn(MovedForRespawnHandler handler)
	{
		movedForRespawnEvent += handler;
	}

	private void RaiseMovedForRespawnEvent()
	{
		var handler = movedForRespawnEvent;
		if(handler != null)
		{
			handler();
		}
	}

	public void OnProgressedPastWaypoint(ProgressedPastWaypointHandler handler)
	{
		progressedPastWaypointEvent += handler;
	}

	public void HandleRaceCompletion()
	{
		TotalRaceDurationIfCompleted = ReplayRecorder.TimeExcludingReplays - RaceStartManager.RaceStartTimestamp;

		rankAndLapReadouts.Refresh();

		if(IsPlayerCar)
		{
			var damageProp = carScript.Meshinator.CurrentDamageProportion;
			float maxPossibleWinningsCoins;
			var winnings = ComputeWinnings(CurrentRankZeroBased, ResultsDisplay.NumDriversInRace, sceneSetup, out maxPossibleWinningsCoins);
			var raceResult = new RaceResultsDisplay.PlayerRaceResult(
																carScript.DriverGuid,
																CurrentRankZeroBased,
																ResultsDisplay.NumDriversInRace,
																TotalRaceDurationIfCompleted.Value,
																damageProp,
																Mathf.RoundToInt(winnings), // we display whole coins
																Mathf.RoundToInt(ComputeRepairCost(damageProp, carScript.CarCode)),
																maxPossibleWinningsCoins,
																carScript.CarCode);		
			ResultsDisplay.Display(raceResult);

			// Once the player has finished the race, the car is handed over to npc control.
			CarController = carScript.SwitchToNpcController();

			// Start switching camera modes automatically
			cameraSwitcher.BeginAutoModeSwitching(2f);

			raceEndManager.GrantCoinsFromRaceResultAsync(raceResult);

			StartCoroutine(SavePlayerRaceResult(raceResult));
        }
        else
		{
			string replayGuidOrNull; // ignored
			SaveRaceResult(out replayGuidOrNull);
		}
	}

	private static float ComputeWinnings(int finishRankZeroBased,
										int numDriversInRace,
										SceneSetup sceneSetup,
										out float maxPossibleWinningsCoins)
	{
		// Divide by zero protection: with fewer than two drivers, use the midpoint.
		var linearProgressionInRace = numDriversInRace < 2 ? 0.5f : (numDriversInRace - 1 - (float)finishRankZeroBased)/(numDriversInRace - 1);

		switch (sceneSetup.RaceLeagueType)
		{
			case LeagueType.Career:
				maxPossibleWinningsCoins = sceneSetup.RaceCareerLeagueInfoOrNull.MaxRacePrize;
				return Mathf.Lerp(sceneSetup.RaceCareerLeagueInfoOrNull.MinRacePrize,
									sceneSetup.RaceCareerLeagueInfoOrNull.MaxRacePrize,
									linearProgressionInRace);
			case LeagueType.Friends:
				// A fixed prize regardless of rank: 850 for 1 lap, up to 2550 for 3 or more laps.
				maxPossibleWinningsCoins = 850f * Mathf.Clamp(sceneSetup.NumLapsInRace, 1, 3);
				return maxPossibleWinningsCoins;
			case LeagueType.QuickRace:
				// Quick races have a predetermined prize amount
				maxPossibleWinningsCoins = sceneSetup.QuickRaceMaxPrize;
				// Last place gets 20% of the maximum, and the winner gets all of it.
				return Mathf.Lerp(maxPossibleWinningsCoins * 0.2f, maxPossibleWinningsCoins, linearProgressionInRace);
			case LeagueType.Tutorial:
				maxPossibleWinningsCoins = 0;
				return 0;
			case LeagueType.Global:
				maxPossibleWinningsCoins = sceneSetup.RaceGlobalMultiplayerLeagueSummaryOrNull.MaxRewardCoins;
				return Mathf.Lerp(	sceneSetup.RaceGlobalMultiplayerLeagueSummaryOrNull.MinRewardCoins,
									sceneSetup.RaceGlobalMultiplayerLeagueSummaryOrNull.MaxRewardCoins,
									linearProgressionInRace);
			default:
				throw new ArgumentException("Not implemented ComputeWinnings for league type " + sceneSetup.RaceLeagueType);
        }
	}

    private static float ComputeRepairCost(float damageProportion, CarCode carCode)
	{
		// Repair costs scale with the square root of the car's value, so they don't become ridiculous
		// for expensive cars. Cars are treated as being worth at least 3,000 coins.
		float carValue = Mathf.Max(3000f, carCode.Model.UnlockPriceCoins.Value);

		var damageRepairCostMultiplierFromCarValue = Mathf.Sqrt(carValue);
		var damageRepairCostCoins = MaxRepairCostMultiplier * damageRepairCostMultiplierFromCarValue * damageProportion;
		return damageRepairCostCoins;
	}

	private IEnumerator SavePlayerRaceResult(RaceResultsDisplay.PlayerRaceResult raceResult)
	{
		yield return
			StartCoroutine(AnimationUtils.WaitForSecondsIgnoreTimescale(1)); // wait a moment before saving
		string replayGuidOrNull;
		SaveRaceResult(out replayGuidOrNull);

		if(LevelLoader.NextRaceStartInfo != null && LevelLoader.NextRaceStartInfo.RaceLeagueType != LeagueType.Tutorial)
		{
			AnalyticsService.RecordFinishedRace(LevelLoader.NextRaceStartInfo, bestLapDuration, NumRespawns, raceResult, replayGuidOrNull);
		}

		// A win only counts with at least two drivers.
		if(raceResult.RankZeroBased == 0 && raceResult.NumDriversInRace > 1)
		{
			GameServiceUtil.UnlockAchievement(AchievementType.RaceWon);
		}

		if(NumRespawns >= 10)
		{
			GameServiceUtil.UnlockAchievement(AchievementType.RespawnedOften);
		}

		if(raceResult.DamageProportion > 0.5f)
		{
			GameServiceUtil.UnlockAchievement(AchievementType.DamageHigh);
		}

		// Uses the rounded coin value, so a tiny amount of damage still counts as zero.
		if(raceResult.DamageRepairCostCoins.Value == 0)
		{
			GameServiceUtil.UnlockAchievement(AchievementType.DamageZero);
		}
	}

	private void SaveRaceResult(out string replayGuidAssignedSynchronouslyOrNull)
	{
		raceEndManager.SaveRaceCompletionRecordAsync(carScript, bestLapDuration, TotalRaceDurationIfCompleted.Value, out replayGuidAssignedSynchronouslyOrNull);
	}

	private void UpdateRespawnAvailability()
	{
		UpdateClosestWaypoint(true);

		// Respawn is not offered within 4 seconds of the last respawn.
		if(ReplayRecorder.TimeExcludingReplays > timeLastWasRespawned + MinSecondsBetweenOfferingRespawns &&
			CarController != null)
		{
			CarController.SetRespawnAvailability(ShouldOfferRespawn());
		}
	}

	private void UpdateClosestWaypoint(bool onlyIfDiscontinuous)
	{
		var shouldUpdateClosestWaypoint = false;

		if(onlyIfDiscontinuous)
		{
			var pos3D = carTransform.position;
			var pos2D = new Vector2(pos3D.x, pos3D.z);
			var distSqr = (pos2D - waypoints[currentClosestWaypointIndex]).sqrMagnitude;

			// only do the full search if the car has moved more than 40m from the current closest waypoint
			shouldUpdateClosestWaypoint = distSqr > 40*40;
        }
		else
		{
			shouldUpdateClosestWaypoint = true; // always
		}

		if(shouldUpdateClosestWaypoint)
		{
			currentClosestWaypointIndex = FindClosestWaypointIndexToCurrentPosition(out currentClosestWaypointDistSqr);
			TryUpdateLastClosestWaypointThatWasAllowedForCheckpoint();
		}
	}

	private void TryUpdateLastClosestWaypointThatWasAllowedForCheckpoint()
	{
		if(targetCheckpoint.IsWaypointInAllowableRange(currentClosestWaypointIndex))
		{
			// The event fires only on a forward move, but the stored index also follows backward
			// moves inside the allowed range.
			if(currentClosestWaypointIndex > lastClosestWaypointThatWasAllowedForCheckpoint)
			{
				if(progressedPastWaypointEvent != null)
				{
					progressedPastWaypointEvent(currentClosestWaypointIndex);
				}
			}

			lastClosestWaypointThatWasAllowedForCheckpoint = currentClosestWaypointIndex;
			DistanceSqrToLastAllowedWaypoint = currentClosestWaypointDistSqr;
			UpdateTotalRaceProgress();
		}
	}

	public int FindClosestWaypointIndexToCurrentPosition(out float distSqr)
	{
		var pos3D = carTransform.position;
		var pos2D = new Vector2(pos3D.x, pos3D.z);
		return waypointsTree.FindClosestToPoint(pos2D, out distSqr);
	}

	private bool IsInsideNoRespawnZone(Vector2 worldPosition2D)
	{
		for(var i = 0; i < noRespawnZoneColliders.Length; i++)
		{
			var collider = noRespawnZoneColliders[i];
			var pos3D = collider.transform.position;
			var zoneCentre = new Vector2(pos3D.x, pos3D.z);
			// A 2D test on x/z; zone height is ignored.
			if((worldPosition2D - zoneCentre).sqrMagnitude < collider.radius*collider.radius)
			{
				return true;
			}
		}

		return false;
	}

	// Checks the state of the car to judge whether the player would benefit from the chance to respawn.
	private bool ShouldOfferRespawn()
	{
		if(replayRecorder.IsPlayingBack ||
			carScript.CarRespawner == null ||
			carScript.CarRespawner.CurrentRespawnPhase != CarRespawner.RespawnPhase.FlyingPeacefully ||
			Time.timeScale < 0.8f)
		{
			return false;
		}

		// If the car is too far from the last allowed waypoint, respawn is useful.
		var pos3D = carTransform.position;
		var pos2D = new Vector2(pos3D.x, pos3D.z);
		// Also overwrites the value set when the allowed waypoint last changed.
		DistanceSqrToLastAllowedWaypoint = (pos2D - waypoints[lastClosestWaypointThatWasAllowedForCheckpoint]).sqrMagnitude;
		if(DistanceSqrToLastAllowedWaypoint > OfferRespawnWhenDistToNearestWaypointExceedsSqr)
		{			
			return true;
		}

		// if the car is past the target checkpoint plane on the wrong side,
		// we give the respawn opportunity
		var checkpoint = targetCheckpoint;
		var planeNormal = checkpoint.InfinitePlaneNormal;
		// A negative value means the car is beyond the plane.
		var distToPlaneAlongNormal = Vector3.Dot(planeNormal, checkpoint.InfinitePlanePoint - pos3D); // positive if behind plane
		if(distToPlaneAlongNormal < 0)
		{
			return true;
		}

		// If the car appears to be stranded on the ground, respawn is useful.
		if(carScript.ChassisGroundContactDuration > OfferRespawnWhenChassisOnGroundForLongerThanSeconds &&
			!carScript.AreAllWheelsOnGround())
		{
			return true;
		}

		// Only updated when the earlier checks did not return, so after them the measured interval
		// can span several checks.
		var distSqrTravelledSinceLastUpdate = (pos3D - positionAtLastRespawnAvailabilityCheck).sqrMagnitude;
		positionAtLastRespawnAvailabilityCheck = pos3D;

		// If the car is barely moving, offer respawn when it is trying to drive or has had no wheels on the ground for a while
		var avgSpeedSinceLastUpdate = distSqrTravelledSinceLastUpdate/RespawnCheckIntervalSeconds;
		if(avgSpeedSinceLastUpdate < OfferRespawnWhenAvgSpeedBelowMetresPerSecSqr)
		{
			if(CarController.GetDriveDirection() != 0 &&
				Time.fixedTime - carScript.MostRecentDriveDirectionChangeTime > OfferRespawnWhenChassisOnGroundForLongerThanSeconds)
			{
				// Before the race starts, a car pressing drive while stationary is not offered a
				// respawn.
				if(RaceStartManager == null || RaceStartManager.RaceHasStarted)
				{
					return true;
				}
			}

			if(carScript.AllWheelsOffGroundDuration > OfferRespawnWhenAllWheelsOffGroundForLongerThanSeconds)
			{
				return true;
			}
		}

		return false;
	}

	public delegate void LapStartFinishHandler(int lapsCompleted, int totalLaps);

	public delegate void MovedForRespawnHandler();

	public delegate void ProgressedPastWaypointHandler(int newClosestAllowedWaypointIndex);
}
