// Stand-in for the PSD-to-terrain asset-store tool's PSD2Terrain component: an editor-time tool, inert at run time.
using UnityEngine;

public class PSD2Terrain : MonoBehaviour
{
}
