using UnityEngine;

[RequireComponent(typeof(PSD2Terrain))]
public class VegetationHeightmap : MonoBehaviour {
  // Note: Typically these are used to smoothly deform high grass around the road.
  public bool RoadIsChannel0 = true;
  public bool RoadIsChannel1;
  public bool RoadIsChannel2;
  public bool RoadIsChannel3;
  public string VegHeightmapPNG;
  public HeightSampleMode SampleMode;
  public enum HeightSampleMode {
    SinglePixel,
	// Ignores single pixels of depth so that thin road lines are taken into account properly.
	LowestTouchingPixel
  }
  // Fade to 0 if road density is less than this amount:
  public float FadeMinRoadAmount = 0.3f;
  // Fade to max if road density is greater than this amount:
  public float FadeMaxRoadAmount = 0.7f;
  // Max vertical meters to deform:
  public float FadeMaxDepth = 4.0f;
}
