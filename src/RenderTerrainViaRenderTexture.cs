using UnityEngine;

/// <summary>
/// Optionally draws the terrain through its own camera into a lower-resolution render texture,
/// which is cheaper on slow devices. While active in the pipeline the terrain camera draws the
/// terrain's layer and the main camera leaves that layer out; while inactive the main camera draws
/// the terrain as usual.
/// </summary>
public class RenderTerrainViaRenderTexture : MonoBehaviour
{
	/// <summary>
	/// Renders only the terrain, into its target texture, which is composited behind the scene.
	/// </summary>
	public Camera TerrainCamera;

	private bool activeInPipeline;

	public bool ActiveInPipeline
	{
		get { return activeInPipeline; }
		set
		{
			activeInPipeline = value;
			TerrainCamera.enabled = value;
			int terrainLayerMask = 1 << FindObjectOfType<SceneSetup>().Terrain.gameObject.layer;
			if (value)
				Camera.main.cullingMask &= ~terrainLayerMask;
			else
				Camera.main.cullingMask |= terrainLayerMask;
		}
	}

	/// <summary>
	/// The terrain camera must see exactly as far as the main camera, or the terrain would end at a
	/// different distance from the rest of the scene.
	/// </summary>
	public void MainCameraClipPlaneHasChanged(float farClipPlane)
	{
		TerrainCamera.farClipPlane = farClipPlane;
	}

	/// <summary>
	/// Trees on the terrain do not render the same through the texture, so only a terrain without
	/// trees may use it.
	/// </summary>
	public bool CheckIfIsApplicableToCurrentTerrain()
	{
		return FindObjectOfType<SceneSetup>().Terrain.terrainData.treeInstanceCount == 0;
	}
}
