/*
 * Makes a button act as one of a group of tabs under the same parent. Clicking an enabled tab
 * selects it, colours it, deselects the other TabButtons under that parent and fires OnSelected.
 * Setters used before Start only store values, because the components are null until Start caches
 * them and applies both states.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

[RequireComponent(typeof(CanvasGroup))]
[RequireComponent(typeof(UnityEngine.UI.Image))]
[RequireComponent(typeof(UnityEngine.UI.Button))]
public class TabButton : MonoBehaviour
{
	private const float AlphaWhenDisabled = 0.3f;

	public UnityEvent OnSelected;
	public Color SelectedColor;
	public Color DeselectedColor;

	private bool isSelected;
	private UnityEngine.UI.Button button;
	private CanvasGroup canvasGroup;
	private Image backgroundImage;
	private bool isEnabled = true;

	public bool IsEnabled
	{
		get { return isEnabled; }
		set
		{
			isEnabled = value;
			UpdateEnablementState();
		}
	}

	public bool IsSelected
	{
		get { return isSelected; }
		set
		{
			isSelected = value;
			UpdateSelectionState();
		}
	}

	void Start()
	{
		button = GetComponent<Button>();
		canvasGroup = GetComponent<CanvasGroup>();
		backgroundImage = GetComponent<Image>();

		button.onClick.AddListener(() =>
									{
										if (this.IsEnabled)
										{
											this.IsSelected = true;
										}
									});
		UpdateEnablementState();
		UpdateSelectionState();
	}

	private void UpdateEnablementState()
	{
		if (canvasGroup != null)
		{
			canvasGroup.alpha = isEnabled ? 1f : AlphaWhenDisabled;
		}
	}

	private void UpdateSelectionState()
	{
		if (backgroundImage != null)
		{
			backgroundImage.color = isSelected ? SelectedColor : DeselectedColor;

			if (isSelected)
			{
				// Deselect all siblings
				TabButton[] allTabs = transform.parent.GetComponentsInChildren<TabButton>();
				foreach (TabButton t in allTabs)
				{
					if (t != this)
					{
						t.IsSelected = false;
					}
				}

				// This fires every time true is assigned, even when the tab was already selected.
				OnSelected.Invoke();
			}
		}
	}
}
