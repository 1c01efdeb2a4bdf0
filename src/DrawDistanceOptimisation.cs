/*
 * Maps a quality level from 0 to 3 onto a far clip distance for the main camera, and passes each
 * new distance to the RenderTerrainViaRenderTexture component found in the scene.
 */
using UnityEngine;
using System;

public class DrawDistanceOptimisation : OptimisationBase {
    private RenderTerrainViaRenderTexture renderTerrainViaRenderTexture;

    private enum Level
    {
        Low,
        Med,
        High,
        Max
    }

    public DrawDistanceOptimisation()
        : base("Draw distance", 1, 3) {
        renderTerrainViaRenderTexture = UnityEngine.Object.FindObjectOfType<RenderTerrainViaRenderTexture>();
        // The base constructor starts at level 3, so this assignment is a real change and runs
        // OnQualityLevelChanged at once. Camera.main and the found component must therefore
        // already exist when this optimisation is constructed.
        CurrentQualityLevel = (int)Level.High;
    }

    public override string QualityLevelToName(int qualityLevel) {
        return ((Level)qualityLevel).ToString();
    }

    protected override void OnQualityLevelChanged() {
        float clipPlane = GetCurrentDrawDistance();
        Camera.main.farClipPlane = clipPlane;
        renderTerrainViaRenderTexture.MainCameraClipPlaneHasChanged(clipPlane);
    }

    private float GetCurrentDrawDistance() {
        switch((Level)CurrentQualityLevel) {
            case Level.Low: return 350;
            case Level.Med: return 600;
            case Level.High: return 1000;
            // Max, and any other value, gives 1500 units.
            default: return 1500;
        }
    }
}
