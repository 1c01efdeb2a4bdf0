/*
 * Fades in a spinner as the content of a vertical ScrollRect is dragged past the end of its scroll
 * range, and raises RefreshRequested when a full pull is released. The ScrollRect's drag callbacks
 * must be forwarded to it. The listener then calls RefreshStarted and RefreshCompleted to hold the
 * spinner open and to collapse it again.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// A pull-to-refresh element that works within a ScrollRect which has the Vertical scroll direction.
/// </summary>
public class PullToRefresh : MonoBehaviour 
{
	public Camera UICamera;
	public float VerticalHeightWhenRefreshing;
	public UnityEvent RefreshRequested;

	private Image spinner;
	private Animator spinnerAnimator;
	private CanvasGroup canvasGroup;
	private ScrollRect scrollRect;
	private RectTransform scrollRectTransform;
	private LayoutElement ownLayoutElement;

	private bool isRefreshing;
	private bool willRefreshOnDragEnd;


	void Start()
	{
		canvasGroup = GetComponent<CanvasGroup>();
		scrollRect = transform.GetComponentInClosest<ScrollRect>();
		spinner = GetComponentInChildren<Image>();
		spinnerAnimator = spinner.GetComponent<Animator>();
		scrollRectTransform = scrollRect.GetComponent<RectTransform>();

		ownLayoutElement = GetComponent<LayoutElement>();
	}

	public void OnScrollRectDrag()
	{
		if (!isRefreshing && !willRefreshOnDragEnd)
		{
			// How far content.y goes past its largest in-range value (the overflow, or 0 if the
			// content fits). For example, content 500 tall in a 400 viewport has overflow 100, so
			// y 160 gives 60, and with VerticalHeightWhenRefreshing 120 the opacity is 0.5.
			float pullDistance = scrollRect.content.anchoredPosition.y - Mathf.Max(0f, scrollRect.content.rect.height - scrollRectTransform.rect.height);

			float spinnerOpacity = Mathf.Clamp01(pullDistance / VerticalHeightWhenRefreshing);
			canvasGroup.alpha = spinnerOpacity;
			if (spinnerOpacity == 1f)
			{
				willRefreshOnDragEnd = true;
				spinnerAnimator.enabled = true;
			}
		}
	}

	public void OnScrollRectDragEnded()
	{
		if (willRefreshOnDragEnd)
		{
			willRefreshOnDragEnd = false;
			RefreshRequested.Invoke();
		}
		else if (!isRefreshing)
		{
			StartCoroutine(AnimationUtils.CrossfadeAlpha(canvasGroup, 0f, 0.1f, null));
		}
	}

	public void RefreshStarted()
	{
		isRefreshing = true;
		GetComponent<LayoutElement>().preferredHeight = VerticalHeightWhenRefreshing;
		transform.FindSelfOrChild("Spinner").GetComponent<Animator>().enabled = true;

		// We use 'alpha' to determine whether the element is already showing or not.
		var cg = GetComponent<CanvasGroup>();
		// A pull that reached full opacity leaves alpha at 1, so only a refresh started without a
		// pull fades in here.
		if ((cg.alpha == 0f) && this.isActiveAndEnabled)
			StartCoroutine(AnimationUtils.CrossfadeAlpha(cg, 1f, 0.4f, null));
	}

	public void RefreshCompleted()
	{
		if (isRefreshing)
		{
			ownLayoutElement.preferredHeight = 0f;
			spinnerAnimator.enabled = false;
			isRefreshing = false;

			if (this.isActiveAndEnabled)
				StartCoroutine(AnimationUtils.CrossfadeAlpha(canvasGroup, 0f, 0.2f, null));
		}
	}
}
