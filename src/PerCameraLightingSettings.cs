/*
 * Holds the lights and ambient values that PerCameraLighting applies.
 */
using UnityEngine;

public class PerCameraLightingSettings : MonoBehaviour
{
	public Light LightToEnable, LightToDisable;
	public UnityEngine.Rendering.AmbientMode AmbientMode;
	public Color AmbientLight;
}
