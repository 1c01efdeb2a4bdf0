// Stand-in for the shadow-volume asset-store tool's ShadowVolumeSource: the shadow settings of a caster; drawing is inert here.
using UnityEngine;

public class ShadowVolumeSource : MonoBehaviour
{
	public Color ShadowColor = new Color(0f, 0f, 0f, 0.5f);
	public float ExtrudeAmount = 100f;
}
