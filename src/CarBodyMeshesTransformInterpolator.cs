/*
 * Smooths each car's body-meshes container between physics steps, using one local-transform
 * interpolator per car built by Init in cars-array order. FixedUpdate feeds an interpolator only
 * while its car is near visually, and Update interpolates at frame rate only when the time scale
 * is below one.
 */
using UnityEngine;

public class CarBodyMeshesTransformInterpolator : MonoBehaviour {
  private int numInterpolators;
  private CarScript[] cars;
  private TransformLocalInterpolator[] interpolators;

  /// <summary>
  /// Until this runs the count is zero, so both loops do nothing.
  /// </summary>
  public void Init(CarScript[] cars) {
    this.numInterpolators = cars.Length;
    this.cars = cars;
    this.interpolators = new TransformLocalInterpolator[this.numInterpolators];
    for (var i = 0; i < this.numInterpolators; ++i) {
      this.interpolators[i] = new TransformLocalInterpolator(cars[i].CarTypeConfig.BodyMeshesContainer);
    }
  }

  private void FixedUpdate() {
    for (var i = 0; i < this.numInterpolators; ++i) {
      if (this.cars[i].IsNearVisually) {
        this.interpolators[i].OnFixedUpdate();
      }
    }
  }

  private void Update() {
    if (Time.timeScale < 1.0f) {
      // Interpolate at framerate for smooth physics at reduced time scales
      for (var i = 0; i < this.numInterpolators; ++i) {
        if (this.cars[i].IsNearVisually) {
          this.interpolators[i].OnUpdate(interpolateFixedPositions: true);
        }
      }
    }
  }
}
