/*
 * Unity component that only exposes a Scale value, defaulting to one.
 */
using UnityEngine;

public class SceneResizer : MonoBehaviour {

	public float Scale = 1.0f;
}
