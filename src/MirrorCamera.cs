/*
 * Mirrors a camera's image left to right while this component is enabled. It multiplies the
 * projection by a negative X scale and, because the flip reverses triangle winding, inverts
 * culling around each render of this camera. EnablementChanged reports the new enabled state on
 * each enable and disable.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class MirrorCamera : MonoBehaviour
{
	public delegate void EnablementChangedHandler(bool isEnabled);

	private static Matrix4x4 scaleMatrix = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));

	private Camera attachedCamera;

	public event EnablementChangedHandler EnablementChanged;

	private void OnEnable()
	{
		if (!attachedCamera)
		{
			attachedCamera = GetComponent<Camera>();
		}
		ToggleProjectionMatrixModification(shouldModify: true);
		RaiseEnablementChangedEvent();
	}

	private void OnDisable()
	{
		ToggleProjectionMatrixModification(shouldModify: false);
		RaiseEnablementChangedEvent();
	}

	private void RaiseEnablementChangedEvent()
	{
		if (this.EnablementChanged != null)
		{
			this.EnablementChanged(base.enabled);
		}
	}

	private void ToggleProjectionMatrixModification(bool shouldModify)
	{
		// Resetting first means enabling again never stacks a second flip, and disabling restores
		// the default projection.
		attachedCamera.ResetProjectionMatrix();
		if (shouldModify)
		{
			attachedCamera.projectionMatrix = attachedCamera.projectionMatrix * scaleMatrix;
		}
	}

	private void OnPreRender()
	{
		GL.invertCulling = true;
	}

	private void OnPostRender()
	{
		GL.invertCulling = false;
	}
}
