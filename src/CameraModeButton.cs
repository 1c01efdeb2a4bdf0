/*
 * A data-only component holding a camera mode and an auto-switching flag for other code to read.
 */
using UnityEngine;

public class CameraModeButton : MonoBehaviour
{
    public CameraSwitcher.CameraMode CameraMode;
    public bool EnableAutoSwitching;
}
