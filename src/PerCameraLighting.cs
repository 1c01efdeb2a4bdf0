/*
 * Changes the lighting for this camera only. Before culling it turns one light off and another on;
 * before rendering it swaps in the ambient mode and color from Settings. After rendering it
 * restores the saved values, and the flags limit this to values that were actually changed.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class PerCameraLighting : MonoBehaviour 
{
	public PerCameraLightingSettings Settings;

	private bool didOverrideLightEnablement;
	private bool lightToDisableWasEnabled;
	private bool didOverrideRenderSettings;
	private UnityEngine.Rendering.AmbientMode globalAmbientMode;
	private Color globalAmbientLight;

	void OnPreCull()
	{
		if (this.enabled)
		{
			didOverrideLightEnablement = true;
			lightToDisableWasEnabled = Settings.LightToDisable.enabled;
			Settings.LightToDisable.enabled = false;
			Settings.LightToEnable.enabled = true;
		}
	}

	void OnPreRender()
	{
		if (this.enabled)
		{
			didOverrideRenderSettings = true;
			globalAmbientMode = RenderSettings.ambientMode;
			globalAmbientLight = RenderSettings.ambientLight;
			RenderSettings.ambientMode = Settings.AmbientMode;
			RenderSettings.ambientLight = Settings.AmbientLight;
		}
	}

	void OnPostRender()
	{
		if (didOverrideLightEnablement)
		{
			didOverrideLightEnablement = false;
			Settings.LightToDisable.enabled = lightToDisableWasEnabled;
			// LightToEnable is switched off here, not returned to an earlier state.
			Settings.LightToEnable.enabled = false;
		}
		if (didOverrideRenderSettings)
		{
			didOverrideRenderSettings = false;
			RenderSettings.ambientMode = globalAmbientMode;
			RenderSettings.ambientLight = globalAmbientLight;
		}
	}
}
