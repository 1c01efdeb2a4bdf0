/*
 * Base for one tunable setting with quality levels from 0 up to MaxQualityLevelInclusive, each
 * with its own PerfCostDistribution. It starts at the maximum level. The CurrentQualityLevel
 * setter checks the range and calls the subclass's OnQualityLevelChanged only when the value
 * actually changes.
 */
using System;

public abstract class OptimisationBase {
    public readonly string Name;
    public readonly int Version;

    public readonly int MaxQualityLevelInclusive;

    public readonly PerfCostDistribution[] CostDistributions;

    public readonly bool AllowAutoOptimisation;

    private int currentQualityLevel;
    
    public OptimisationBase(string name, int version, int maxQualityLevelInclusive, bool allowAutoOptimisation = true) {
        Name = name;
        Version = version;
        MaxQualityLevelInclusive = maxQualityLevelInclusive;
        AllowAutoOptimisation = allowAutoOptimisation;

        // One distribution per level. For example, a maximum of 3 gives four entries, indexed 0 to
        // 3.
        CostDistributions = new PerfCostDistribution[maxQualityLevelInclusive + 1];
        for(int i = 0; i <= maxQualityLevelInclusive; ++i) {
            CostDistributions[i] = new PerfCostDistribution();
        }

        // Set on the field directly, so OnQualityLevelChanged is not called while the base is
        // still being constructed.
        currentQualityLevel = maxQualityLevelInclusive;
    }
    
    public abstract string QualityLevelToName(int qualityLevel); 

    protected abstract void OnQualityLevelChanged();

    public int CurrentQualityLevel {
        get { return currentQualityLevel; }
        set {
            if(value != currentQualityLevel) {
                // The range is only checked when the value changes, and an out-of-range value
                // throws before any state is altered.
                if(value < 0 || value > MaxQualityLevelInclusive) {
                    throw new ArgumentOutOfRangeException("QualityLevel must be in the range 0 to " + MaxQualityLevelInclusive + ". You passed " + value);
                }
                currentQualityLevel = value;
                OnQualityLevelChanged();
            }
        }
    }
}
