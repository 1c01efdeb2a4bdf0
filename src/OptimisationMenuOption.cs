/*
 * Keeps a running estimate of a cost value and defines four graphics settings, each mapping an
 * integer quality level from OptimisationBase onto one scene feature. PerfCostDistribution folds
 * each noisy measurement into its mean and variance by precision weighting and can draw random
 * samples from the result. Each setting casts CurrentQualityLevel to a private enum in
 * OnQualityLevelChanged and applies it, and QualityLevelToName returns that enum's name. Shadow
 * changes run as a one-second alpha fade in a coroutine hosted on the scene's SceneSetup object.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

public class PerfCostDistribution
{
    /// <summary>
    /// The starting belief is wide, with variance 8, so the first measurements pull the mean
    /// strongly and later ones move it less as the variance shrinks.
    /// </summary>
    public float EstimatedMean = 1;
    public float EstimatedVariance = 8;

    const float EstimatedMeasurementErrorVariance = 1.5f;

    /// <summary>
    /// Weights the old estimate and the observation by their precisions (inverse variances).
    /// Example: mean 1 and variance 8 (precision 0.125), then a cost of 3 with error variance 1.5
    /// (precision 0.667), give mean (0.125·1 + 0.667·3) / 0.792 ≈ 2.68 and variance 1 / 0.792 ≈
    /// 1.26.
    /// </summary>
    public void UpdateDistribution(float newCost, float measurementErrorVariance = EstimatedMeasurementErrorVariance)
    {
        var meanPriorOld = EstimatedMean;
        var lambdaPriorOld = 1 / EstimatedVariance;
        var lambdaObservation = 1 / measurementErrorVariance;

        // Normal-gamma maths: see https://en.wikipedia.org/wiki/Normal-gamma_distribution#Combining_independent_observations

        EstimatedMean = (lambdaPriorOld * meanPriorOld + lambdaObservation * newCost) / (lambdaPriorOld + lambdaObservation);
        EstimatedVariance = 1 / (lambdaPriorOld + lambdaObservation);

        // Experiments say that keeping the variance too low means that we keep
        // hitting it up and down in quality, and it's safer to just let it stay higher
        // than too high so we don't make mistakes that are unrecoverable:
        EstimatedMean = Mathf.Clamp(EstimatedMean, -5, 5);
        EstimatedVariance = Mathf.Max(0.3f, EstimatedVariance);
    }

    public float SamplePredictedCost()
    {
        // Passes the variance as the spread argument, so each call can return a different value
        // around EstimatedMean.
        return NumericUtils.ThreadUnsafeRandomNormallyDistributed(EstimatedMean, EstimatedVariance);
    }
}

public class ShadowOptimisation : OptimisationBase
{
    /// <summary>
    /// Enum order gives the integer levels NoShadows 0, ShortenedShadows 1 and FullShadows 2; the
    /// last is the value passed to the base constructor.
    /// </summary>
    enum QualityLevel { NoShadows, ShortenedShadows, FullShadows }

    const float ShortShadowsLength = 1.75f;
    const float LongShadowsLength = 20;
    const float FadeDuration = 1f;
    MonoBehaviour coroutinesHost;
    ShadowVolumeSource shadowVolumeSource;
    ShadowVolumeRenderer shadowVolumeRenderer;
    ShadowComponentToGO[] shadowComponentToGOs;
    Color origShadowColor;
    Coroutine currentFadeCoroutine;

    public ShadowOptimisation() : base("Shadows", 1, (int)QualityLevel.FullShadows, true)
    {
        // ShadowColor is read at once, so a ShadowVolumeSource must exist; origShadowColor stays
        // the target alpha for every later fade-in.
        coroutinesHost = Object.FindObjectOfType<SceneSetup>();
        shadowVolumeSource = Object.FindObjectOfType<ShadowVolumeSource>();
        shadowVolumeRenderer = Object.FindObjectOfType<ShadowVolumeRenderer>();
        shadowComponentToGOs = Object.FindObjectsOfType<ShadowComponentToGO>();
        origShadowColor = shadowVolumeSource.ShadowColor;
    }

    protected override void OnQualityLevelChanged()
    {
        var newQualityLevel = (QualityLevel)CurrentQualityLevel;
        // NoShadows also gets the long length, which stops mattering once its fade-out disables
        // the shadows.
        shadowVolumeSource.ExtrudeAmount = newQualityLevel == QualityLevel.ShortenedShadows ? ShortShadowsLength : LongShadowsLength;

        bool enableShadows = newQualityLevel != QualityLevel.NoShadows;

        if (currentFadeCoroutine != null)
        {
            // Don't rely on ToggleShadowsViaFade to stop the coroutine
            // itself - in the middle of it fading we would leave the shadows
            // in a strange state
            coroutinesHost.StopCoroutine(currentFadeCoroutine);
        }

        // The fade runs on coroutinesHost because this class is not a MonoBehaviour.
        currentFadeCoroutine = coroutinesHost.StartCoroutine(ToggleShadowsViaFade(enableShadows));
    }

    public override string QualityLevelToName(int level)
    {
        return ((QualityLevel)level).ToString();
    }

    IEnumerator ToggleShadowsViaFade(bool enableShadows)
    {
        // Only the first entry is checked; with no entries the fade still runs.
        if (shadowComponentToGOs.Length > 0 &&(shadowComponentToGOs[0] == null || shadowComponentToGOs[0].ShadowGameObject == null))
        {
            // something was destroyed (e.g. TerrainIncludingTrees removed trees), abort
            yield break;
        }

        // Need to enable the shadows before rendering the change or else nothing will get rendered:
        SetShadowEnablementInstant(true);

        var startTime = Time.unscaledTime;
        var endTime = startTime + FadeDuration;

        // Starting from the current alpha means an interrupted fade continues from where it
        // stopped instead of jumping.
        var startAlpha = shadowVolumeSource.ShadowColor.a;
        var endAlpha = enableShadows ? origShadowColor.a : 0;

        while (Time.unscaledTime < endTime)
        {
            // Example: fading from alpha 0.8 to 0, half a second in gives proportion 0.5 and alpha
            // 0.4. Unscaled time keeps the fade moving when Time.timeScale is 0.
            var proportion = Mathf.InverseLerp(startTime, endTime, Time.unscaledTime);
            var alphaNow = Mathf.Lerp(startAlpha, endAlpha, proportion);

            shadowVolumeSource.ShadowColor = ColorUtils.ColorWithAlpha(origShadowColor, alphaNow);

            yield return null;
        }

        // A fade-in leaves everything enabled from the earlier step; only a completed fade-out
        // turns renderers and shadow objects off.
        SetShadowEnablementInstant(enableShadows);
    }

    /// <summary>
    /// Disable shadows without any animation
    /// </summary>
    void SetShadowEnablementInstant(bool enabled)
    {
        shadowVolumeRenderer.enabled = enabled;
        shadowVolumeSource.enabled = enabled;
        for (int i = 0; i < shadowComponentToGOs.Length; i++)
        {
            shadowComponentToGOs[i].ShadowGameObject.SetActive(enabled);
        }
    }
}

public class TerrainPixelErrorOptimisation : OptimisationBase
{
    enum QualityLevel { Low, Medium, High }
    Terrain terrain;

    public TerrainPixelErrorOptimisation() : base("Terrain pixel error", 1, (int)QualityLevel.High, true)
    {
        terrain = Object.FindObjectOfType<SceneSetup>().Terrain;
        // Starts at Medium rather than High, the value passed to the base constructor.
        CurrentQualityLevel = (int)QualityLevel.Medium;
    }

    /// <summary>
    /// Unity's heightmapPixelError is the allowed screen-space error in pixels, so lower quality
    /// uses larger values and a coarser terrain mesh.
    /// </summary>
    static Dictionary<QualityLevel, int> pixelErrorValues = new Dictionary<QualityLevel, int>()
    {
        { QualityLevel.Low, 70 },
        { QualityLevel.Medium, 35 },
        { QualityLevel.High, 20 },
    };

    public override string QualityLevelToName(int qualityLevel)
    {
        return ((QualityLevel)qualityLevel).ToString();
    }

    protected override void OnQualityLevelChanged()
    {
        terrain.heightmapPixelError = pixelErrorValues[(QualityLevel)CurrentQualityLevel];
    }
}

public class TerrainResolutionOptimisation : OptimisationBase
{
    enum QualityLevel { HalfRes, FullRes }
    RenderTerrainViaRenderTexture renderTerrainViaRenderTexture;

    /// <summary>
    /// The static check runs before the constructor body, so it looks up
    /// RenderTerrainViaRenderTexture itself.
    /// </summary>
    public TerrainResolutionOptimisation() : base("Terrain resolution", 1, (int)QualityLevel.FullRes, CheckIfShouldAllowAutoOptimisation())
    {
        renderTerrainViaRenderTexture = Object.FindObjectOfType<RenderTerrainViaRenderTexture>();
    }

    static bool CheckIfShouldAllowAutoOptimisation()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return false;
        }
        if (!Object.FindObjectOfType<RenderTerrainViaRenderTexture>().CheckIfIsApplicableToCurrentTerrain())
        {
            // Trees on the terrain don't render the same, for example. RenderTerrainViaRenderTexture
            // shouldn't be used, at least currently
            return false;
        }

        return true;
    }

    public override string QualityLevelToName(int qualityLevel)
    {
        return ((QualityLevel)qualityLevel).ToString();
    }

    protected override void OnQualityLevelChanged()
    {
        var newLevel = (QualityLevel)CurrentQualityLevel;
        // Half resolution routes terrain through the render-texture path; full resolution turns
        // that path off.
        renderTerrainViaRenderTexture.ActiveInPipeline = (newLevel == QualityLevel.HalfRes);
    }
}

public class TyreSmokeOptimisation : OptimisationBase
{
    enum QualityLevel { Off, On }

    public TyreSmokeOptimisation() : base("Tyre smoke", 1, (int)QualityLevel.On, true)
    {
    }

    public override string QualityLevelToName(int qualityLevel)
    {
        return ((QualityLevel)qualityLevel).ToString();
    }

    protected override void OnQualityLevelChanged()
    {
        var qualityLevel = (QualityLevel)CurrentQualityLevel;
        // EnableSmoke is static, so this switches smoke for every SkidMeshMaker at once.
        SkidMeshMaker.EnableSmoke = (qualityLevel == QualityLevel.On);
    }
}
