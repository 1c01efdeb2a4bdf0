/*
 * Implements a draggable on-screen joystick whose driving vector is read through CurrentDelta.
 * Pointer down and drag events convert screen positions into the joystick's own local space and
 * add a small velocity-based lead. The result then passes through a dead zone and an exponential
 * curve, and the mapped vector becomes the target that Update eases the visible knob toward. In
 * pedal mode, a press sets a fixed sentinel output instead. The joystick centre can be moved and
 * saved to PlayerPrefs, and Start restores it, falling back to a bottom-right default when no
 * usable saved position exists.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class MovableJoystick : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
{
	private const string SavedPositionKey_FromLeft  = "MovableJoystick.anchoredPosition.fromLeft";
	private const string SavedPositionKey_FromBottom = "MovableJoystick.anchoredPosition.fromBottom";

	/// <summary>
	/// Driving output stays zero until the finger passes this radius, although the knob already
	/// moves once it is beyond the 9-unit dead zone.
	/// </summary>
	private const float JoystickStartMovingMinRadius = 38f;
	private const float JoystickEffectMinRadius = 9f;
	public const float JoystickEffectMaxRadius = 86f;

	private const float MovingPartImageSize_Joystick = 90f;
	private const float MovingPartImageSize_Tilt = 110f;

	public Sprite MovingPartSprite_Joystick;
	public Sprite MovingPartSprite_Tilt;
	public Image MovingPart;
	public Image StaticPart;
	public Camera UiCamera;

	private RectTransform rectTransform;
	private RectTransform parentRectTransform;
	private RectTransform movingPartRectTransform;

	/// <summary>
	/// The previous sample and its unscaled timestamp let the prediction estimate finger velocity
	/// between drag events, and this still works while timeScale is 0.
	/// </summary>
	private Vector2 prevLocalCoords;
	private float prevLocalCoordsUnscaledTime;
	private Vector2 localCoordsSmoothedVelocity;
	/// <summary>
	/// While set, OnPointerUp leaves the knob and output where they are, so a screenshot can show
	/// the joystick mid-drag.
	/// </summary>
	private bool isFrozenForScreenshot;	

	/// <summary>
	/// The driving delta is the output, while the visible delta is only where the knob is drawn;
	/// they differ below the start radius, where the knob moves but the output stays zero.
	/// </summary>
	private Vector2 currentDrivingDelta;
	private Vector2 targetVisibleDelta;
	private bool allowCurrentDrag;
	private bool hasStartedDriving;
	private bool enableMovement = true;

	internal bool IsPedal;

	internal bool EnableMovement
	{
		get
		{
			return enableMovement;
		}
		set
		{
			enableMovement = value;
			// Both images share one colour, so a disabled joystick shows at half alpha.
			float alpha = enableMovement ? 1f : 0.5f;
			StaticPart.color = MovingPart.color = new Color(1f, 1f, 1f, alpha);
		}
	}

	public Vector2 CurrentDelta
	{
		get
		{
			return currentDrivingDelta;
		}
	}

	/// <summary>
	/// Offset from the parent's bottom-right corner: 120 units left and 120 units up.
	/// </summary>
	private static Vector2 DefaultAnchoredPositionRelativeToBottomRight = new Vector2(-120f, 120f);

	void Start()
	{
		rectTransform = GetComponent<RectTransform>();
		// The cached references must exist before LoadCentrePosition and
		// RefreshAppearanceToMatchControlMode run, because those methods use them without null
		// checks.
		parentRectTransform = transform.parent.GetComponent<RectTransform>();
		movingPartRectTransform = MovingPart.GetComponent<RectTransform>();

		LoadCentrePosition();
		RefreshAppearanceToMatchControlMode();
	}
	
	void Update()
	{
		Vector2 gap = targetVisibleDelta - movingPartRectTransform.anchoredPosition;
		// Each frame closes 70% of the remaining gap. A 100-unit gap goes to 30, 9, 2.7 and then
		// 0.81, where movement stops because the squared gap drops below 1.
		if (gap.sqrMagnitude > 1f)
		{
			// Exponential snap
			movingPartRectTransform.anchoredPosition = movingPartRectTransform.anchoredPosition + gap * 0.7f;
		}
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		if (EnableMovement)
		{
			if (IsPedal)
			{
				allowCurrentDrag = false;
				targetVisibleDelta = Vector2.down * 10f; // Don't use 9f as JoystickControls.UpdateControlValues leaves it at 0 if we're exactly at the threshold
				hasStartedDriving = true;
				MovingPart.color = new Color(1f, 1f, 1f, 0.7f);
				currentDrivingDelta = Vector2.up; // Sentinel value to indicate pedals, causes trophy-hunt-friendly code path in JoystickControls
			}
			else
			{
				allowCurrentDrag = true;
				UpdatePositionInScreenCoordsWithPrediction(eventData.position);
			}
		}
		else
		{
			allowCurrentDrag = false;
		}
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		if (!isFrozenForScreenshot)
		{
			// Zero falls inside the dead zone, so the knob target returns to centre, the output
			// becomes zero and hasStartedDriving is cleared for the next touch.
			UpdatePositionInLocalCoords(Vector2.zero);			

			if (EnableMovement)
			{
				MovingPart.color = new Color(1f, 1f, 1f, 1f);
			}
		}
	}
	
	public void OnDrag(PointerEventData eventData)
	{
		if (allowCurrentDrag)
		{
			UpdatePositionInScreenCoordsWithPrediction(eventData.position);
		}
	}
		
	public void SetCentreToScreenPosition(Vector2 screenCoords, RectTransform clampToRectOrNull)
	{
		if (clampToRectOrNull != null)
		{
			Vector2 boundsMin, boundsMax;
			clampToRectOrNull.GetRectTransformScreenBounds(UiCamera, out boundsMin, out boundsMax);
			screenCoords.x = Mathf.Clamp(screenCoords.x, boundsMin.x, boundsMax.x);
			screenCoords.y = Mathf.Clamp(screenCoords.y, boundsMin.y, boundsMax.y);
		}

		Vector2 localCoords = Vector2.zero;
		// The null-coalescing fallbacks let this method, SaveCentrePosition and
		// FreezeInPlaceForScreenshot be called before Start has cached the references.
		RectTransform rectTf = rectTransform ?? GetComponent<RectTransform>();
		RectTransform parentRectTf = parentRectTransform ?? transform.parent.GetComponent<RectTransform>();
		RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRectTf, screenCoords, UiCamera, out localCoords);
		rectTf.anchoredPosition = localCoords;
	}

	public void SaveCentrePosition()
	{
		RectTransform rectTf = rectTransform ?? GetComponent<RectTransform>();
		Vector2 anchoredPosition = rectTf.anchoredPosition;
		PlayerPrefs.SetFloat(SavedPositionKey_FromLeft, anchoredPosition.x);
		PlayerPrefs.SetFloat(SavedPositionKey_FromBottom, anchoredPosition.y);
		PlayerPrefs.Save();
	}

	public void FreezeInPlaceForScreenshot(bool freeze)
	{
		this.isFrozenForScreenshot = freeze;
		
		// Put onscreen since we can't access it when offscreen
		RectTransform rectTf = rectTransform ?? GetComponent<RectTransform>();
		// The joystick is moved only while it is anchored at the left edge. It is re-anchored to
		// the bottom-right corner and placed at the default offset from that corner.
		if (rectTf.anchorMin.x == 0f)
		{
			rectTf.anchorMax = rectTf.anchorMin = new Vector2(1f, 0f);
			rectTf.anchoredPosition = DefaultAnchoredPositionRelativeToBottomRight;
		}
	}

	public void RefreshAppearanceToMatchControlMode()
	{
		IsPedal = ControlMode.CurrentChoice == ControlModeChoice.Tilt;

		// Circular background
		StaticPart.enabled = !IsPedal;

		// Arrow / pedal icon
		MovingPart.sprite = IsPedal ? MovingPartSprite_Tilt : MovingPartSprite_Joystick;
		Vector2 newSize = Vector2.one * (IsPedal ? MovingPartImageSize_Tilt : MovingPartImageSize_Joystick);
		movingPartRectTransform.offsetMin = -newSize / 2;
		movingPartRectTransform.offsetMax = newSize / 2;
	}

	private void LoadCentrePosition()
	{
		try
		{
			// Both keys are required; if only one exists, the default position is used.
			if (PlayerPrefs.HasKey(SavedPositionKey_FromLeft) && PlayerPrefs.HasKey(SavedPositionKey_FromBottom))
			{
				// Restore saved position
				rectTransform.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(SavedPositionKey_FromLeft), PlayerPrefs.GetFloat(SavedPositionKey_FromBottom));
			}
			else
			{
				// Default position
				LoadCentrePositionAsDefault();
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			LoadCentrePositionAsDefault();
		}

		// Sanity-check that we're on-screen
		Vector2 position = rectTransform.anchoredPosition;
		Vector2 viewSize = parentRectTransform.rect.size;
		// A position outside the parent, or within 10 units of any parent edge, is replaced by the
		// default.
		if (position.x < 10f || position.y < 10f || position.x > viewSize.x - 10f || position.y > viewSize.y - 10f)
		{
			LoadCentrePositionAsDefault();
		}
	}

	private void LoadCentrePositionAsDefault()
	{
		Rect rect = parentRectTransform.rect;
		// For a parent 1920 units wide, this gives (1920, 0) + (-120, 120) = (1800, 120).
		Vector2 bottomRightCornerWhenUsingCenterForPivotAndAnchors = new Vector2(rect.width, 0f);
		rectTransform.anchoredPosition = bottomRightCornerWhenUsingCenterForPivotAndAnchors + DefaultAnchoredPositionRelativeToBottomRight;
	}

	private void UpdatePositionInScreenCoordsWithPrediction(Vector2 screenCoords)
	{
		Vector2 localCoords = Vector2.zero;
		// Converting into this rect's own space gives the finger offset from the joystick pivot,
		// which UpdatePositionInLocalCoords treats as the knob offset.
		RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenCoords, UiCamera, out localCoords);
		UpdatePositionInLocalCoordsWithPrediction(localCoords);
	}

	private void UpdatePositionInLocalCoordsWithPrediction(Vector2 localCoords)
	{
		float timeSinceLastCoords = Time.unscaledTime - prevLocalCoordsUnscaledTime;
		// When two samples share a timestamp, velocity is not computed, which avoids dividing by
		// zero. That sample only refreshes the previous-sample state and does not move the knob.
		if (timeSinceLastCoords > 0f)
		{
			// Use some degree of prediction to offset the input lag
			Vector2 velocity = (localCoords - prevLocalCoords) / timeSinceLastCoords;
			const float velocitySmoothing = 0.3f;
			// An exponential average with factor 0.3. A steady 500 units/s drag converges to 500,
			// and with 0.08 s of lead the knob is placed about 40 units ahead of the finger.
			localCoordsSmoothedVelocity = localCoordsSmoothedVelocity + (velocity - localCoordsSmoothedVelocity) * velocitySmoothing;
			const float predictionStrength = 0.08f;
			UpdatePositionInLocalCoords(localCoords + localCoordsSmoothedVelocity * predictionStrength);
		}

		prevLocalCoords = localCoords;
		prevLocalCoordsUnscaledTime = Time.unscaledTime;
	}

	private void UpdatePositionInLocalCoords(Vector2 localCoords)
	{
		// The user's finger travels a short distance, then we apply an exponential multiplier.
		// For sufficient speed over small differences, we need to special-case the origin.
		float distanceBeyondDeadZone = (localCoords.magnitude - JoystickEffectMinRadius);
		if (distanceBeyondDeadZone < 0f)
		{
			// Small intended distance - linear response
			targetVisibleDelta = localCoords;
			currentDrivingDelta = Vector2.zero;
			hasStartedDriving = false;
		}
		else
		{
			// Example: at radius 20, 11 units past the dead zone gives 9 × e^(11/14) ≈ 19.7. At
			// radius 38 the result is ≈ 71.4, and the 86 cap is reached at about radius 40.6.
			float multipliedMagnitude = Mathf.Min(JoystickEffectMinRadius * Mathf.Exp(distanceBeyondDeadZone / 14f), JoystickEffectMaxRadius);
			targetVisibleDelta = localCoords.normalized * multipliedMagnitude;

			// Once driving has started, output continues at any radius beyond the dead zone. Only
			// a return inside 9 units resets it, so crossing the 38 radius works as a one-way
			// trigger for each touch.
			if (hasStartedDriving || localCoords.magnitude > JoystickStartMovingMinRadius)
			{
				hasStartedDriving = true;
				currentDrivingDelta = targetVisibleDelta;
			}
		}
	}
}
