/*
 * Holds the camera at a fixed point in the player car's local space, chosen by
 * CurrentMountPosition. Each frame it places the camera at that point and turns it toward a
 * car-relative direction.
 */
using System.Collections.Generic;
using UnityEngine;

public class MountedOnTarget : MonoBehaviour
{
	public enum MountPosition
	{
		DriverView,
		WingMirror
	}

	public MountPosition CurrentMountPosition;

	private Transform cameraTransform;

	private Transform targetObject;

	private Dictionary<MountPosition, Vector3> mountPositionOffsets;

	private Dictionary<MountPosition, Vector3> mountRotationOffsets;

	private void Start()
	{
		cameraTransform = base.GetComponent<Transform>();
		targetObject = UnityEngine.Object.FindObjectOfType<SceneSetup>().PlayerCar.transform;
		// Offsets are in the car's local space. Driver view sits 1.2 back and 1.24 up; the wing
		// mirror sits 1.2 back, 1.3 to the left and 0.6 up.
		mountPositionOffsets = new Dictionary<MountPosition, Vector3>
		{
			{
				MountPosition.DriverView,
				-Vector3.forward * 1.2f + Vector3.up * 1.24f
			},
			{
				MountPosition.WingMirror,
				-Vector3.forward * 1.2f + -Vector3.right * 1.3f + Vector3.up * 0.6f
			}
		};
		// Both look directions point backward: driver view blends 12% toward down, and the wing
		// mirror blends 12% toward right.
		mountRotationOffsets = new Dictionary<MountPosition, Vector3>
		{
			{
				MountPosition.DriverView,
				Vector3.Lerp(-Vector3.forward, Vector3.down, 0.12f)
			},
			{
				MountPosition.WingMirror,
				Vector3.Lerp(-Vector3.forward, Vector3.right, 0.12f)
			}
		};
	}

	private void Update()
	{
		cameraTransform.position = targetObject.TransformPoint(mountPositionOffsets[CurrentMountPosition]);
		Quaternion desiredRotation = Quaternion.LookRotation(targetObject.TransformDirection(mountRotationOffsets[CurrentMountPosition]), targetObject.up);
		// Position snaps each frame, but rotation moves a fixed 10% of the remaining angle per
		// frame rather than per second.
		cameraTransform.rotation = Quaternion.Slerp(cameraTransform.rotation, desiredRotation, 0.1f);
	}
}
