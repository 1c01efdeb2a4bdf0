/*
 * Each frame mirrors another camera across a horizontal plane at ReflectInPlaneAtYPos. The
 * projection is copied once in Awake.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ReflectiveDepthCamera : MonoBehaviour
{
	public Camera CameraToReflect;
	public float ReflectInPlaneAtYPos;

	private Transform cameraMainTransform;

	void Awake()
	{
		this.GetComponent<Camera>().projectionMatrix = CameraToReflect.projectionMatrix;
	}

	void LateUpdate()
	{
		if (cameraMainTransform == null)
		{
			cameraMainTransform = CameraToReflect.transform;
		}

		Vector3 mainCamPos = cameraMainTransform.position;
		// Mirrored height: with the plane at y=1 and the camera at y=3, this camera sits at y=-1.
		this.transform.position = new Vector3(
			mainCamPos.x,
			2 * ReflectInPlaneAtYPos - mainCamPos.y,
			mainCamPos.z
		);

		this.transform.rotation = Quaternion.LookRotation(
			Vector3.Reflect(cameraMainTransform.forward, Vector3.up)
		);
	}
}
