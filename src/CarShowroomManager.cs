using UnityEngine;

public class CarShowroomManager : MonoBehaviour 
{
	public Camera[] CamerasToDisableWhileShowing;
	public CarShowroomCamera ShowroomCamera;
	public GameObject CarContainer;

	/// <summary>
	/// The canvas is refreshed first so the rect's screen bounds are current before viewports are
	/// set.
	/// </summary>
	public void Show(RectTransform displayInsideRect, Camera displayInsideRectCamera)
	{
		this.gameObject.SetActive(true);

		// We're going to use the rect bounds, so we need
		// the canvas to have the proper size
		Canvas.ForceUpdateCanvases();

		UpdateCameraViewportRects(displayInsideRect, displayInsideRectCamera);

		// Other cameras are switched off while the showroom shows and back on in Hide.
		ToggleCamerasToDisable(false);

		// HACK: For some reason Android renders trails when rendering; clear the camera before
		// rendering, only on Android, to avoid this issue
		if (Application.platform == RuntimePlatform.Android)
			ShowroomCamera.ClearScreenBeforeRender = true;
	}

	public void PopulateWithCarPrefab(CarModel carModelOrNull)
	{
		// First, clear out any existing car:
		CarContainer.transform.DestroyImmediateChildren();
		if (carModelOrNull != null)
		{
			var carScript = carModelOrNull.LoadAndInstantiate();

			var carTransform = carScript.transform;
			carTransform.SetParent(CarContainer.transform);
			carTransform.localPosition = Vector3.zero;
			carTransform.localRotation = Quaternion.identity;
			carTransform.localScale = Vector3.one;

			// Set up the car so the wheels get off the ground
			carScript.GetComponent<Rigidbody>().isKinematic = true;
			carScript.GetComponentInChildren<WheelSuspensionPositioner>().enabled = false;

			// Rejig the camera to show this new car
			ShowroomCamera.UpdateTarget(carScript);

			// Set the appropriate color:
			var carPainter = carScript.GetComponent<CarPainter>();
			carPainter.PaintStyle = carModelOrNull.DefaultPaintStyle;
			carPainter.UpdateMeshColor();
		}
	}

	public void Hide()
	{
		this.gameObject.SetActive(false);
		ToggleCamerasToDisable(true);
	}

	private void UpdateCameraViewportRects(RectTransform displayInsideRect, Camera displayInsideRectCamera)
	{
		// Rect bounds are 0-1 based, so we're going to convert a pixel space rect into that appropriately
		var viewportRect = RectTransformToViewportSpace(displayInsideRect, displayInsideRectCamera);

		// Inform any direct child cameras that this is their new rect. Don't update the target camera itself; 
		// it has its own behaviour
		foreach (var cam in GetComponentsInChildren<Camera>())
		{
			// Cameras rendering to a texture keep their own rect; only screen cameras are fitted
			// to the UI rect.
			if (cam.targetTexture == null)
				cam.rect = viewportRect;
		}
	}

	private static Rect RectTransformToViewportSpace(RectTransform rect, Camera rectCamera)
	{
		Vector2 bottomLeft, topRight;
		rect.GetRectTransformScreenBounds(rectCamera, out bottomLeft, out topRight);

		// Ceil and floor round inward to whole pixels so the viewport never spills past the rect.
		bottomLeft = new Vector2(Mathf.Ceil(bottomLeft.x), Mathf.Ceil(bottomLeft.y));
		topRight = new Vector2(Mathf.Floor(topRight.x), Mathf.Floor(topRight.y));

		Vector2 normalisationMult = new Vector2(1f / Screen.width, 1f / Screen.height);
		Vector2 viewportPosition = Vector2.Scale(bottomLeft, normalisationMult);
		Vector2 viewportSize = Vector2.Scale(topRight - bottomLeft, normalisationMult);

		return new Rect(
			viewportPosition, 
			viewportSize
		);
	}

	private void ToggleCamerasToDisable(bool enable)
	{
		for (int i = 0; i < CamerasToDisableWhileShowing.Length; i++)
		{
			CamerasToDisableWhileShowing[i].enabled = enable;
		}
	}
}
