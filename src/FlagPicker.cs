/*
 * Modal flag picker that clones a template button once per nationality, in the service's
 * GDP-descending order. A click passes the chosen nationality to OnSelection and closes the
 * overlay.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class FlagPicker : MenuPaneBase
{
	public NationalityService NationalityService;

	public Button ButtonTemplate;
	public Action<Nationality> OnSelection;

	/// <summary>
	/// Makes EnsurePopulated build the buttons only once, whichever of Start or OnShow runs first.
	/// </summary>
	private bool isPopulated;

	void Start()
	{
		this.EnsurePopulated();
	}

	public override void OnShow()
	{
		base.OnShow();

		this.EnsurePopulated();

		// Scroll back to top each time:
		this.GetComponent<ScrollRect>().verticalNormalizedPosition = 1;

		// Display "overlay" equiv using float up
		StartCoroutine(AnimationUtils.FloatUpOverlay(this.GetComponent<RectTransform>()));
	}

	private void EnsurePopulated()
	{
		if (!isPopulated)
		{
			foreach (var natl in this.NationalityService.NationalitiesByGdpDecending)
			{
				this.AddButton(natl);
			}

			// Remove the template as we now don't need it
			DestroyObject(ButtonTemplate.gameObject);
			// The template is destroyed just before this, so AddButton cannot clone it again; the
			// flag stops a second pass.
			isPopulated = true;
		}
	}

	private void AddButton(Nationality nationality)
	{
		var newButton = Instantiate(ButtonTemplate);
		newButton.transform.SetParent(ButtonTemplate.transform.parent);
		// Needed to reset the layout correctly
		newButton.transform.localPosition = new Vector3(
			newButton.transform.localPosition.x, 
			newButton.transform.localPosition.y, 
			0
		);
		newButton.transform.localScale = Vector3.one;

		newButton.GetComponent<Image>().sprite = nationality.FlagHires;
		newButton.GetComponent<Button>().onClick.AddListener(() =>
		{
			// When OnSelection is null, a click only closes the overlay.
			if (this.OnSelection != null)
				this.OnSelection(nationality);
			MenuManager.CloseModalOverlay();
		});
	}
}
