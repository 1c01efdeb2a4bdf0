/*
 * Extension methods for walking, searching and editing a Unity Transform hierarchy, plus a helper
 * that projects a RectTransform's corners to screen space. The searches recurse through children
 * by index and check each node before its children, so results come out in depth-first order and
 * include inactive objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TransformExtensions {
  // NOTE: Thread-unsafe, but Unity components only function on the main thread anyway so it doesn't matter.
  private static Vector3[] bufferForGetRectTransformScreenBounds = new Vector3[4];

  public static Transform[] GetImmediateChildren(this Transform item) {
    Transform[] children = new Transform[item.childCount];
    for (int index = 0; index < item.childCount; index++) {
      children[index] = item.GetChild(index);
    }
    return children;
  }

  public static void DestroyImmediateChildren(this Transform item) {
    // Each child is detached before Destroy, which does not remove the object until later in the
    // frame; without SetParent(null), childCount would never drop and this loop would not end.
    while (item.childCount > 0) {
      var child = item.GetChild(0);
      child.SetParent(null, true);
      UnityEngine.Object.Destroy(child.gameObject);
    }
  }

  /// <summary>
  /// Search self and ancestry in order for the given component
  /// </summary>
  public static T GetComponentInClosest<T>(this Transform item) where T : Component {
    // Reached when the walk goes past the root, whose parent is null, so a missing component ends
    // in an exception rather than a null result.
    if (item == null) {
      throw new ArgumentException("No component in ancestry of type " + typeof(T).FullName);
    }

    T component = item.GetComponent<T>();
    return component != null ? component : GetComponentInClosest<T>(item.parent);
  }

  /// <summary>
  /// Searches self and recursively through children in DEPTH FIRST order.
  /// </summary>
  public static Transform FindSelfOrChild(this Transform transform, string name) {
    if (transform.name == name) {
      return transform;
    }
    // The first match in child order wins: if two descendants share the name, the one under the
    // earlier child branch is returned.
    for (int index = 0; index < transform.childCount; index++) {
      var result = transform.GetChild(index).FindSelfOrChild(name);
      if (result!=null) {
        return result;
      }
    }
    return null;
  }

  public static void SetLayerWithDescendants(this Transform transform, int layer) {
    transform.gameObject.layer = layer;
    // GetComponentsInChildren includes this transform itself and also inactive children when
    // asked, so inactive descendants get the layer too.
    var all = transform.GetComponentsInChildren<Transform>(true);
    for (int i = 0; i < all.Length; i++) {
      all[i].gameObject.layer = layer;
    }
  }

  public static int FindIndexOfChild(this Transform transform, Transform child) {
    for (int i = 0, c = transform.childCount; i < c; ++i) {
      var subchild = transform.GetChild(i);
      if (subchild == child) return i;
    }
    return -1;
  }

  public static T FindComponentInChildrenEvenIfDisabled<T>(this Transform transform) where T : Component {
    // GetComponent also finds components on inactive objects, which is how this search reaches
    // disabled parts of the hierarchy.
    var component = transform.GetComponent<T>();
    if (component != null) {
      return component;
    }
    for (int i = 0, c = transform.childCount; i < c; ++i) {
      component = transform.GetChild(i).FindComponentInChildrenEvenIfDisabled<T>();
      if (component != null) {
        return component;
      }
    }
    return null;
  }

  /// <summary>
  /// Recursive.
  /// </summary>
  public static IList<T> FindComponentsInChildrenEvenIfDisabled<T>(this Transform transform)
      where T : Component
  {
    List<T> componentListOut = new List<T>();
    FindComponentsInChildrenEvenIfDisabled(transform, componentListOut);
    return componentListOut;
  }

  static void FindComponentsInChildrenEvenIfDisabled<T>(this Transform transform, List<T> listToPopulate)
      where T : Component
  {
    // Components on this node are added before any descendant's, so the list is in depth-first
    // pre-order.
    listToPopulate.AddRange(transform.GetComponents<T>());
    for (int i = 0, c = transform.childCount; i < c; ++i) {
      FindComponentsInChildrenEvenIfDisabled<T>(transform.GetChild(i), listToPopulate);
    }
  }

  /// <summary>
  /// Retrieves the bounding rectangle for a given rect transform from a given camera.
  /// </summary>
  public static void GetRectTransformScreenBounds(this RectTransform rectTransform, Camera camera,
      out Vector2 min, out Vector2 max) {
    rectTransform.GetWorldCorners(bufferForGetRectTransformScreenBounds);
    min = max = Vector2.zero;
    for(int cornerIndex= 0; cornerIndex < bufferForGetRectTransformScreenBounds.Length; cornerIndex++) {
      Vector3 p = camera.WorldToScreenPoint(bufferForGetRectTransformScreenBounds[cornerIndex]);
      // The first projected corner seeds both min and max, and the other three only widen them.
      // Assigning the Vector3 to a Vector2 drops the depth from the camera.
      if (cornerIndex == 0) {
        min = max = p;
      } else {
        min.x = Mathf.Min(min.x, p.x);
        min.y = Mathf.Min(min.y, p.y);
        max.x = Mathf.Max(max.x, p.x);
        max.y = Mathf.Max(max.y, p.y);
      }
    }
  }
}
