using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

/// <summary>
/// Wired up to the events of a Panel GameObject so the player can move their joystick anywhere they want.
/// Plop this script on a Panel GameObject, along with it is a list of things that the Panel is supposed to interact with
/// and you should be able to get this working.
/// </summary>
public class PlaceJoystickScreen : MonoBehaviour, IPointerDownHandler, IDragHandler
{
	public Canvas Canvas;
	public Transform ControllersContainer;
	/// <summary>
	/// The centre position of the joystick of interest will be set to the PointerDown and Drag events.
	/// </summary>
	public MovableJoystick DraggableJoystick;
	public RectTransform AllowedJoystickRect;

	public CanvasElementActivationManager CanvasElementActivationManager;
	public CameraSwitcher CameraSwitcher;
	public GameObject ControlModeUIContainer;
	public Image[] ControlModeBackgrounds_Joystick;
	public Image[] ControlModeBackgrounds_Tilt;
	public Color ControlModeRadioButtonSelected;
	public Color ControlModeRadioButtonNotSelected;
	public Text PlaceJoystickCaption;


	private List<GameObject> itemsThatWereHiddenOnShow = new List<GameObject>();

	public void Show()
	{
		// Cleared first so a second Show without a Hide in between does not record the same
		// children twice.
		itemsThatWereHiddenOnShow.Clear();
		for (int i = 0; i < Canvas.transform.childCount; ++i)
		{
			var child = Canvas.transform.GetChild(i).gameObject;
			// Only children active right now are recorded, so Hide brings back exactly those and
			// leaves ones that were already hidden hidden.
			if (child != gameObject && child.activeSelf)
				itemsThatWereHiddenOnShow.Add(child);
		}

		// Other canvas children are hidden before this panel is shown, leaving only the placement
		// screen visible.
		for (int i = 0; i < itemsThatWereHiddenOnShow.Count; ++i)
			CanvasElementActivationManager.SetCanvasElementActivation(itemsThatWereHiddenOnShow[i], false, false);
		CanvasElementActivationManager.SetCanvasElementActivation(this.gameObject, true, false);

		UpdateControlModeUIDisplay();
	}

	public void Hide()
	{
		// The draggable joystick is only a placement preview; its position is copied to the real
		// joystick, which is then saved and restyled.
		var realJoystick = GetRealJoystick();
		// Both joysticks are assumed to share the same parent space, since the anchored position
		// is copied without conversion.
		realJoystick.GetComponent<RectTransform>().anchoredPosition = DraggableJoystick.GetComponent<RectTransform>().anchoredPosition;
		realJoystick.SaveCentrePosition();
		realJoystick.RefreshAppearanceToMatchControlMode();

		for (int i = 0; i < itemsThatWereHiddenOnShow.Count; ++i)
			CanvasElementActivationManager.SetCanvasElementActivation(itemsThatWereHiddenOnShow[i], true, false);
		itemsThatWereHiddenOnShow.Clear();
		CanvasElementActivationManager.SetCanvasElementActivation(this.gameObject, false, false);
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		DraggableJoystick.SetCentreToScreenPosition(eventData.position, AllowedJoystickRect);
	}

	public void OnDrag(PointerEventData eventData)
	{
		DraggableJoystick.SetCentreToScreenPosition(eventData.position, AllowedJoystickRect);
	}

	public void OnControlModeChosen_Joystick()
	{
		OnControlModeChosen(ControlModeChoice.Joystick);
	}

	public void OnControlModeChosen_Tilt()
	{
		OnControlModeChosen(ControlModeChoice.Tilt);
	}

	private void OnControlModeChosen(ControlModeChoice value)
	{
		// The choice is stored before the UI, the preview joystick and the camera are refreshed,
		// because each of those reads the current mode.
		ControlMode.CurrentChoice = value;
		UpdateControlModeUIDisplay();
		DraggableJoystick.RefreshAppearanceToMatchControlMode();
		CameraSwitcher.InterpolateToCameraMode(global::CameraSwitcher.GetDefaultGameplayModeForCurrentController());
	}

	private MovableJoystick GetRealJoystick()
	{
		// The real joystick may be inactive while this screen is open, so the search must include
		// disabled children.
		return ControllersContainer.transform.FindComponentInChildrenEvenIfDisabled<MovableJoystick>();
	}

	private void UpdateControlModeUIDisplay()
	{
		// Show the tilt control option only when the device supports it.
		if (!TiltInput.IsSupportedByDevice())
		{
			ControlModeUIContainer.SetActive(false);
		}
		else
		{
			ControlModeUIContainer.SetActive(true);
			SetAllImagesColor(ControlModeBackgrounds_Joystick,
				ControlMode.CurrentChoice == ControlModeChoice.Joystick ? ControlModeRadioButtonSelected : ControlModeRadioButtonNotSelected);
			SetAllImagesColor(ControlModeBackgrounds_Tilt, 
				ControlMode.CurrentChoice == ControlModeChoice.Tilt ? ControlModeRadioButtonSelected : ControlModeRadioButtonNotSelected);
		}

		// In tilt mode the joystick stands in for the pedal, so the caption changes while the
		// placement flow stays the same.
		PlaceJoystickCaption.text = ControlMode.CurrentChoice == ControlModeChoice.Joystick ? "PLACE JOYSTICK" : 
			(ControlMode.CurrentChoice == ControlModeChoice.Tilt ? "PLACE PEDAL" : "Unknown control mode");
	}

	private void SetAllImagesColor(Image[] images, Color color)
	{
		for (int i = 0; i < images.Length; ++i)
			images[i].color = color;
	}
}
