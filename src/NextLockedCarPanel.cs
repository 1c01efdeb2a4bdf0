using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Shown beside an unlocked selected car when the next car along is still locked: it names that
/// car and its price, and either offers to go to it (when affordable) or offers ways to get coins.
/// Callbacks are held only while shown and cleared by Hide.
/// </summary>
[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(CanvasGroup))]
public class NextLockedCarPanel : MonoBehaviour
{
	private const string CarNameTextFormat = "<size=12>{0}\n</size>{1}";
	/// <summary>
	/// How far the panel slides sideways per unit of offset; an offset of 1 is half a car away.
	/// </summary>
	private const float HorizontalSeparationPerUnitOffset = 110.0f;

	public TextMeshProUGUI CarName;
	public TextMeshProUGUI CarPrice;
	public TextMeshProUGUI CoinsNeeded;
	public Button ReadyToBuyButton;
	public GameObject GetCoinsButtonsContainer;
	public GameObject GetCoinsViaVideoButtonContainer;
	public Button GetCoinsViaVideoButton;
	public TextMeshProUGUI GetCoinsViaVideoRewardAmountLabel;
	public Button GetCoinsViaIAPButton;

	public BuyCoinsOverlay BuyCoinsOverlay;

	private Action onReadyToBuyClicked;
	private Action<int> onCoinBalanceChangedCallback;
	private RectTransform rectTransform;
	private CanvasGroup canvasGroup;
	private Vector2 origAnchoredPosition;

	void Awake()
	{
		rectTransform = GetComponent<RectTransform>();
		canvasGroup = GetComponent<CanvasGroup>();
		origAnchoredPosition = rectTransform.anchoredPosition;
	}

	void Start()
	{
		ReadyToBuyButton.onClick.AddListener(ReadyToBuyClicked);
		GetCoinsViaIAPButton.onClick.AddListener(GetCoinsViaIAPClicked);
	}

	public void UpdateAndShow(CarModel nextLockedCarModel, int playerCoinsBalance, VideoAdOffer adOfferOrNull, Action onReadyToBuyClicked, Action<int> onCoinBalanceChanged)
	{
		this.onReadyToBuyClicked = onReadyToBuyClicked;
		onCoinBalanceChangedCallback = onCoinBalanceChanged;

		var price = nextLockedCarModel.UnlockPriceCoins.Value;
		CarName.text = string.Format(CarNameTextFormat, nextLockedCarModel.ManufacturerName, nextLockedCarModel.DisplayName);
		CarPrice.text = price.ToString();

		// Affordable: offer to go straight to it. Otherwise show the shortfall and ways to close it.
		bool canBuy = playerCoinsBalance >= price;
		ReadyToBuyButton.gameObject.SetActive(canBuy);
		GetCoinsButtonsContainer.SetActive(!canBuy);
		CoinsNeeded.gameObject.SetActive(!canBuy);
		CoinsNeeded.text = (price - playerCoinsBalance).ToString();

		if (canBuy || adOfferOrNull == null)
		{
			GetCoinsViaVideoButtonContainer.SetActive(false);
		}
		else
		{
			GetCoinsViaVideoButtonContainer.SetActive(true);
			GetCoinsViaVideoButton.interactable = true;
			GetCoinsViaVideoRewardAmountLabel.text = adOfferOrNull.RewardCoins.Value.ToString();
		}

		gameObject.SetActive(true);
	}

	/// <summary>
	/// Slides the panel sideways by the given offset and fades it as it leaves the centre, as the
	/// selected car's own info panel does: 0 is its home position, and 2 is well off to the side.
	/// </summary>
	public void UpdatePosition(float offset)
	{
		rectTransform.anchoredPosition = origAnchoredPosition + Vector2.right * (HorizontalSeparationPerUnitOffset * offset);
		var absOffset = Mathf.Abs(offset);
		canvasGroup.alpha = (absOffset < 0.03f) ? 1f : Mathf.Clamp01(1f - Mathf.Sqrt(absOffset));
	}

	public void Hide()
	{
		gameObject.SetActive(false);

		onReadyToBuyClicked = null;
		onCoinBalanceChangedCallback = null;
	}

	void ReadyToBuyClicked()
	{
		onReadyToBuyClicked();
	}

	void GetCoinsViaIAPClicked()
	{
		// Taken now, so a purchase finishing after the panel was hidden still reaches the pane.
		var coinBalanceChanged = onCoinBalanceChangedCallback;
		BuyCoinsOverlay.ShowBuyCoinsMenu("NextLockedCarPanel", newBalance =>
		{
			coinBalanceChanged(newBalance);
		});
	}
}
