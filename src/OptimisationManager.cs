/*
 * Owns five optimisations and a FrameRateWatcher that it adds to its own GameObject, and runs
 * single-step quality experiments. On each watcher notification it samples cost distributions to
 * pick one optimisation and moves it up or down one level. When the watcher reports the
 * experiment's end, it feeds the measured change in dropped-frame category back into that level's
 * distribution, and reverts the step if performance got worse or the measurement was invalid. Init
 * must run exactly once before anything else. Saved state records levels and distributions, but
 * loading restores only the levels.
 */
using System.Collections.Generic;
using UnityEngine;
using LinqUtils;
using System;

public class OptimisationManager : MonoBehaviour {
    public bool AutomaticOptimisation = true;

    /// <summary>
    /// The experiment end is scheduled at now + 1 s + the one-second window. The watcher's window
    /// then covers the second that follows a one-second settling period after the change.
    /// </summary>
    public const float DelayBeforeCapturingExperimentResult = 1;

    private List<OptimisationBase> optimisations = new List<OptimisationBase>();

    private FrameRateWatcher frameRateWatcher;

    private OptimisationBase currentExperimentOptimisation;
    private bool currentExperimentIsQualityIncrease;
    private float currentExperimentPreviousFramesDroppedPerSecond;
    private int currentExperimentOldQualityLevel;
    private int currentExperimentNewQualityLevel;

    public void Init() {
        // A second Init would add duplicate optimisations and a second watcher, so it throws
        // instead.
        if(optimisations.Count > 0) {
            throw new InvalidOperationException("Don't call Init on OptimisationManager more than once");
        }

        optimisations.Add(new ShadowOptimisation());
        optimisations.Add(new TerrainResolutionOptimisation());
        optimisations.Add(new TerrainPixelErrorOptimisation());
        optimisations.Add(new TyreSmokeOptimisation());
        optimisations.Add(new DrawDistanceOptimisation());

        frameRateWatcher = gameObject.AddComponent<FrameRateWatcher>();
        frameRateWatcher.Init(this);

        LoadSavedState();
    }

    public void PerformanceNotification(FrameRateWatcher.Status status) {
        if(AutomaticOptimisation) {
            if(status == FrameRateWatcher.Status.OK) {
                // An OK status tries to raise quality. Poor or Severe tries to lower it, although
                // the choice below can still pick a raise.
                BeginIncreaseQualityLevel();
            } else {
                BeginDecreaseQualityLevel();
            }
        }
    }

    public void SaveCurrentState() {
        UnityPrefs.OptimisationsManagerState = GetCurrentStateForPersistence();
    }

    public string FormatCurrentStateAsJson() {
        return JsonUtils.Stringify(GetCurrentStateForPersistence());
    }

    public int GetTotalFramesDroppedInScene() {
        return frameRateWatcher.TotalDroppedFramesInScene;
    }

    private SavedOptimisationState[] GetCurrentStateForPersistence() {
        // Short field names keep the saved form compact. C holds a [mean, variance] pair for each
        // level.
        return optimisations
                .Select(optimisation => new SavedOptimisationState {
                    N = optimisation.Name,
                    V = optimisation.Version,
                    L = optimisation.CurrentQualityLevel,
                    C = optimisation.CostDistributions.Select(distribution => new float[] { distribution.EstimatedMean, distribution.EstimatedVariance }).ToArray()
                })
                .ToArray();
    }

    private void LoadSavedState() {
        var savedState = UnityPrefs.OptimisationsManagerState;
        if(savedState != null) {
            foreach(var state in savedState) {
                // A saved entry is applied only if its name, version and level count all match.
                // Only the level is restored, and the saved distributions are not read back here.
                var matchingOptimisation = optimisations.FirstOrDefault(o => o.Name == state.N && o.Version == state.V && o.CostDistributions.Length == state.C.Length);
                if(matchingOptimisation != null) {
                    matchingOptimisation.CurrentQualityLevel = state.L;
                }
            }
        }
    }

    public void SetAllQualitySettingsToMax() {
        for(int i = 0; i < optimisations.Count; i++) {
            OptimisationBase o = optimisations[i];
            o.CurrentQualityLevel = o.MaxQualityLevelInclusive;
        }
    }

    public void RenderEditorGUI() {
        for(int i = 0; i < optimisations.Count; i++) {
            RenderEditorGUIFor(optimisations[i]);
        }
    }

    private void RenderEditorGUIFor(OptimisationBase optimisation) {
        if(optimisation != null) {
            GUILayout.Label(string.Format("{0}: {1}", optimisation.Name, optimisation.QualityLevelToName(optimisation.CurrentQualityLevel)));
            // The slider value is rounded to an integer level. The setter only acts when that
            // level differs from the current one.
            optimisation.CurrentQualityLevel = Mathf.RoundToInt(GUILayout.HorizontalSlider(optimisation.CurrentQualityLevel, 0, optimisation.MaxQualityLevelInclusive));
        }
    }

    private void BeginIncreaseQualityLevel() {
        OptimisationBase bestCandidate = null;
        // A raise is considered only if the sampled cost of the next level is below 0.5, and the
        // lowest sampled cost wins. If every sample is 0.5 or more, nothing changes.
        float bestCandidateExpectedFpsDrop = 0.5f;

        for(int i = 0; i < optimisations.Count; i++) {
            var optimisation = optimisations[i];
            if(optimisation.AllowAutoOptimisation && optimisation.CurrentQualityLevel < optimisation.MaxQualityLevelInclusive) {
                float expectedFpsDrop = optimisation.CostDistributions[optimisation.CurrentQualityLevel + 1].SamplePredictedCost();
                if(expectedFpsDrop < bestCandidateExpectedFpsDrop) {
                    bestCandidateExpectedFpsDrop = expectedFpsDrop;
                    bestCandidate = optimisation;
                }
            }
        }
        if(bestCandidate != null) {
            BeginQualityChangeExperiment(bestCandidate, true);
        }
    }

    private void BeginDecreaseQualityLevel() {
        OptimisationBase bestCandidate = null;
        // Only a positive expected gain qualifies. Lowering a setting gains the sampled cost of
        // its current level, and raising it gains the negated cost of the next level. For example,
        // current-level samples of 1.2 and 0.4 pick the first setting to lower, while a raise wins
        // only if its sampled cost is below -1.2.
        float bestCandidateExpectedFpsGain = 0;
        bool isIncrease = false;

        for(int i = 0; i < optimisations.Count; i++) {
            var optimisation = optimisations[i];
            if(optimisation.AllowAutoOptimisation) {
                // Look at decreasing by one
                if(optimisation.CurrentQualityLevel > 0) {
                    float expectedFpsGainIfDecrease = optimisation.CostDistributions[optimisation.CurrentQualityLevel].SamplePredictedCost();
                    if(expectedFpsGainIfDecrease > bestCandidateExpectedFpsGain) {
                        bestCandidateExpectedFpsGain = expectedFpsGainIfDecrease;
                        bestCandidate = optimisation;
                        isIncrease = false;
                    }
                }

                // Look at increasing by one
                if(optimisation.CurrentQualityLevel < optimisation.MaxQualityLevelInclusive) {
                    float expectedFpsDropIfIncrease = optimisation.CostDistributions[optimisation.CurrentQualityLevel + 1].SamplePredictedCost();
                    float expectedFpsGainIfIncrease = -1f * expectedFpsDropIfIncrease;
                    if(expectedFpsGainIfIncrease > bestCandidateExpectedFpsGain) {
                        bestCandidateExpectedFpsGain = expectedFpsGainIfIncrease;
                        bestCandidate = optimisation;
                        isIncrease = true;
                    }
                }
            }
        }

        if(bestCandidate != null) {
            BeginQualityChangeExperiment(bestCandidate, isIncrease);
        }

    }

    private void BeginQualityChangeExperiment(OptimisationBase optimisation, bool increase) {
        currentExperimentOptimisation = optimisation;
        currentExperimentIsQualityIncrease = increase;
        // The baseline is taken before the level changes, so it reflects the old setting.
        currentExperimentPreviousFramesDroppedPerSecond = frameRateWatcher.ProjectedDroppedFramesPerSecond;

        currentExperimentOldQualityLevel = optimisation.CurrentQualityLevel;
        // Candidates are bounds-checked beforehand, so this one-step move stays in range. The
        // setter applies the change at once.
        optimisation.CurrentQualityLevel += (increase ? 1 : -1);
        currentExperimentNewQualityLevel = optimisation.CurrentQualityLevel;

        frameRateWatcher.NotifyExperimentEndAtTime(Time.unscaledTime + DelayBeforeCapturingExperimentResult + FrameRateWatcher.MaintainTotalOverWindowDuration);
    }

    public void NotifyExperimentEnd(bool isValidResult) {
        // When automatic optimisation is off, an experiment's new level is kept and its
        // distributions are not updated.
        if(AutomaticOptimisation) {
            if(isValidResult) {
                // The difference between dropped-frame categories, where a positive value means
                // worse. For example, a baseline of 0.5 (category 0) and a new rate of 4 (category
                // 2) gives +2.
                var fpsDelta = CalculateCostDelta(currentExperimentPreviousFramesDroppedPerSecond, frameRateWatcher.ProjectedDroppedFramesPerSecond);
                if(currentExperimentIsQualityIncrease) {
                    // The cost at level L describes moving from L−1 to L. An increase therefore
                    // updates the new level with the delta, and a decrease updates the old level
                    // with the negated delta.
                    currentExperimentOptimisation.CostDistributions[currentExperimentNewQualityLevel].UpdateDistribution(fpsDelta, 1.5f);
                } else {
                    currentExperimentOptimisation.CostDistributions[currentExperimentOldQualityLevel].UpdateDistribution(-fpsDelta, 1.5f);
                }
                // A result of zero or better keeps the new level, and only a worse category
                // reverts it.
                if(fpsDelta > 0) {
                    RevertLatestExperiment();
                }
            } else {
                RevertLatestExperiment();
            }
        }
    }

    private void RevertLatestExperiment() {
        // Null until the first experiment has run.
        if(currentExperimentOptimisation != null) {
            currentExperimentOptimisation.CurrentQualityLevel = currentExperimentOldQualityLevel;
        }
    }

    private static float CalculateCostDelta(float oldFpsDropped, float newFpsDropped) {
        var oldPerfLevel = SimplifyFPSToCostCategory(oldFpsDropped);
        var newPerfLevel = SimplifyFPSToCostCategory(newFpsDropped);

        return newPerfLevel - oldPerfLevel;
    }

    /// <summary>
    /// Buckets the magnitude, keeping the sign: below 1 gives 0, below 3 gives ±1, below 10 gives
    /// ±2, and anything else gives ±3. For example, 4.0 gives 2 and −1.5 gives −1.
    /// </summary>
    private static float SimplifyFPSToCostCategory(float fpsDropped) {
        float fpsDroppedAbs = Mathf.Abs(fpsDropped);
        if(fpsDroppedAbs < 1) {
            return 0;
        } else if(fpsDroppedAbs < 3) {
            return 1 * Mathf.Sign(fpsDropped);
        } else if(fpsDroppedAbs < 10) {
            return 2 * Mathf.Sign(fpsDropped);
        } else {
            return 3 * Mathf.Sign(fpsDropped);
        }
    }

}

/// <summary>
/// One persisted record per optimisation, as written by GetCurrentStateForPersistence.
/// </summary>
public class SavedOptimisationState {
    public string N; // Name
    public int V; // Version
    public int L; // QualityLevel
    /// <summary>
    /// One [EstimatedMean, EstimatedVariance] pair per quality level. Its length must equal the
    /// optimisation's level count for the record to be loaded.
    /// </summary>
    public float[][] C;
}
