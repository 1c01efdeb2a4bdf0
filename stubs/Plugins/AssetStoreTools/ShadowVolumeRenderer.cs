// Stand-in for the shadow-volume asset-store tool's ShadowVolumeRenderer: draws the shadow volumes; inert here.
using UnityEngine;

public class ShadowVolumeRenderer : MonoBehaviour
{
}
