/*
 * Holds the latest two fixed-step samples of a position and rotation, and each frame blends
 * between them onto the Transform so motion looks smooth between physics steps. Callers move the
 * public position and rotation fields, and OnFixedUpdate turns those values into the newest
 * sample, so what is shown trails the simulation by up to one fixed step.
 */
using UnityEngine;

// Smoothly interpolates a transform between simulation updates at fixed
// intervals.
public class TransformInterpolator {
  public Vector3 position;
  public Quaternion rotation;
  private Transform underlying;
  private Vector3 prevFixedPos;
  private Vector3 nextFixedPos;
  private Quaternion prevFixedRot;
  private Quaternion nextFixedRot;

  public TransformInterpolator(Transform target) {
    underlying = target.GetComponent<Transform>();
    position = prevFixedPos = nextFixedPos = underlying.position;
    rotation = prevFixedRot = nextFixedRot = underlying.rotation;
  }

  public void OnFixedUpdate() {
    prevFixedPos = nextFixedPos;
    prevFixedRot = nextFixedRot;
    nextFixedPos = position;
    nextFixedRot = rotation;
  }

  public void OnUpdate(bool interpolateFixedPositions) {
    if(interpolateFixedPositions) {
      // InverseLerp clamps the result to 0..1. For example, fixedTime 1.00, fixedDeltaTime 0.02
      // and time 1.01 give 0.5, which is halfway between the samples.
      float interpAlpha = Mathf.InverseLerp(Time.fixedTime, Time.fixedTime + Time.fixedDeltaTime, Time.time);
      underlying.position = Vector3.Lerp(prevFixedPos, nextFixedPos, interpAlpha);
      underlying.rotation = Quaternion.Lerp(prevFixedRot, nextFixedRot, interpAlpha);
    } else {
      underlying.position = prevFixedPos = nextFixedPos = position;
      underlying.rotation = prevFixedRot = nextFixedRot = rotation;
    }
  }

  public void Rotate(Vector3 axis, float angle) {
    rotation *= Quaternion.AngleAxis(angle, axis);
  }
}
