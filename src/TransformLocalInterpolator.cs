/*
 * Does the same blending as TransformInterpolator but in local space, and OnFixedUpdate reads its
 * samples straight from the Transform's localPosition and localRotation instead of from separate
 * fields. With interpolation off, OnUpdate writes the newest sample back and collapses both
 * samples onto it.
 */
using UnityEngine;

public class TransformLocalInterpolator {
  private Transform underlying;
  private Vector3 prevFixedPos;
  private Vector3 nextFixedPos;
  /// <summary>
  /// AngleAxis with zero degrees gives the identity rotation.
  /// </summary>
  private Quaternion prevFixedRot = Quaternion.AngleAxis(0.0f, Vector3.forward);
  private Quaternion nextFixedRot = Quaternion.AngleAxis(0.0f, Vector3.forward);

  public TransformLocalInterpolator(Transform target) {
    underlying = target.GetComponent<Transform>();
  }

  public void OnFixedUpdate() {
    prevFixedPos = nextFixedPos;
    prevFixedRot = nextFixedRot;
    nextFixedPos = underlying.localPosition;
    nextFixedRot = underlying.localRotation;
  }

  public void OnUpdate(bool interpolateFixedPositions) {
    if(interpolateFixedPositions) {
      float interpAlpha = Mathf.InverseLerp(Time.fixedTime, Time.fixedTime + Time.fixedDeltaTime, Time.time);
      underlying.localPosition = Vector3.Lerp(prevFixedPos, nextFixedPos, interpAlpha);
      underlying.localRotation = Quaternion.Lerp(prevFixedRot, nextFixedRot, interpAlpha);
    } else {
      underlying.localPosition = prevFixedPos = nextFixedPos;
      underlying.localRotation = prevFixedRot = nextFixedRot;
    }
  }
}
