using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Offers the next locked car at a discount, at most once a day, once the player has raced a while
/// with their current car and still can't afford the next one. Buying goes through the car
/// selection pane's own purchase; the offer is recorded for analytics when the overlay closes.
/// </summary>
public class CarSpecialOfferOverlay : MenuPaneBase
{
	private const string CarNameTextFormat = "<size=12>{0}\n</size>{1}";
	private const string DiscountTextFormat = "{0}% off!";
	private const int DiscountPercentage = 25;
	/// <summary>
	/// Used when the next race isn't a global-multiplayer race, whose league sets its own count.
	/// </summary>
	private const int DefaultNumRacesWithCurrentCarBeforeOffer = 10;
	private static readonly TimeSpan MinIntervalBetweenOffers = TimeSpan.FromDays(1);

	public TextMeshProUGUI CarNameText;
	public TextMeshProUGUI OriginalPriceText;
	public TextMeshProUGUI DealPriceText;
	public TextMeshProUGUI DiscountText;
	public TextMeshProUGUI PlayerCoinsBalanceText;
	public Button BuyNowButton;
	public Button GetCoinsButton;
	public Button NoThanksButton;
	public BuyCoinsOverlay BuyCoinsOverlay;
	public CarShowroomManager CarShowroom;
	public RectTransform CarShowroomRect;

	private string playerDriverGuid;
	private CarModel offeredCarModel;
	private int dealPrice;
	private int playerCoinBalanceOnArrival;
	private int playerCoinBalance;
	private int currentGlobalMultiplayerLevel;
	private int numRacesSincePreviousCarPurchase;
	private Action<CarModel, int> buyCarNow;
	private bool didAcceptOffer;
	private float shownAtUnscaledTime;

	void Start()
	{
		BuyNowButton.onClick.AddListener(OnBuyNowClicked);
		GetCoinsButton.onClick.AddListener(OnGetCoinsClicked);
		NoThanksButton.onClick.AddListener(OnNoThanksClicked);
	}

	/// <summary>
	/// True when the offer is due: the player has started enough races since last buying a car,
	/// can't afford the next car at full price, and hasn't been shown an offer in the last day.
	/// playerRaceLevel is the number of races started since the last car purchase.
	/// </summary>
	public static bool ShouldShowCarSpecialOffer(CarModel nextLockedCarModel, int playerCoinBalance, GlobalMultiplayerLeagueSummary globalMultiplayerLeagueSummaryOrNull, out int playerRaceLevel)
	{
		playerRaceLevel = UnityPrefs.NumRacesStartedSinceLastBoughtCar;

		var numRacesBeforeOffer = (globalMultiplayerLeagueSummaryOrNull != null && globalMultiplayerLeagueSummaryOrNull.NumRacesWithCurrentCarBeforeOffer.HasValue)
			? globalMultiplayerLeagueSummaryOrNull.NumRacesWithCurrentCarBeforeOffer.Value
			: DefaultNumRacesWithCurrentCarBeforeOffer;
		var ticksSinceLastOffer = DateTime.UtcNow.Ticks - UnityPrefs.LastShowedCarSpecialOfferDateTicks;

		return playerRaceLevel >= numRacesBeforeOffer
			&& playerCoinBalance < nextLockedCarModel.UnlockPriceCoins.Value
			&& ticksSinceLastOffer >= MinIntervalBetweenOffers.Ticks;
	}

	/// <summary>
	/// Rounded to whole coins; e.g. 25% off 9000 gives 6750.
	/// </summary>
	private static int GetDealPrice(CarModel carModel)
	{
		return Mathf.RoundToInt(carModel.UnlockPriceCoins.Value * (100 - DiscountPercentage) / 100f);
	}

	public void Show(string playerDriverGuid, CarModel offeredCarModel, int playerCoinBalance, int currentGlobalMultiplayerLevel, int numRacesSincePreviousCarPurchase, Action<CarModel, int> buyCarNow)
	{
		this.playerDriverGuid = playerDriverGuid;
		this.offeredCarModel = offeredCarModel;
		this.dealPrice = GetDealPrice(offeredCarModel);
		this.playerCoinBalanceOnArrival = playerCoinBalance;
		this.playerCoinBalance = playerCoinBalance;
		this.currentGlobalMultiplayerLevel = currentGlobalMultiplayerLevel;
		this.numRacesSincePreviousCarPurchase = numRacesSincePreviousCarPurchase;
		this.buyCarNow = buyCarNow;
		didAcceptOffer = false;

		CarNameText.text = string.Format(CarNameTextFormat, offeredCarModel.ManufacturerName, offeredCarModel.DisplayName);
		OriginalPriceText.text = offeredCarModel.UnlockPriceCoins.Value.ToString();
		DealPriceText.text = dealPrice.ToString();
		DiscountText.text = string.Format(DiscountTextFormat, DiscountPercentage);
		UpdateBalanceDisplay();

		// Counted from now, whatever the player then does with the offer.
		UnityPrefs.LastShowedCarSpecialOfferDateTicks = DateTime.UtcNow.Ticks;
		shownAtUnscaledTime = Time.unscaledTime;

		MenuManager.ShowModalOverlay(this);
		CarShowroom.PopulateWithCarPrefab(offeredCarModel);
		CarShowroom.Show(CarShowroomRect, MenuManager.UICamera.GetComponent<Camera>());
	}

	public override void OnShow()
	{
		CanvasGroup.alpha = 0;
		StartCoroutine(AnimationUtils.CrossfadeAlpha(CanvasGroup, 1, 0.15f));
		StartCoroutine(AnimationUtils.FloatUpOverlay(GetComponent<RectTransform>()));
	}

	private void UpdateBalanceDisplay()
	{
		PlayerCoinsBalanceText.text = playerCoinBalance.ToString();
		bool canAfford = playerCoinBalance >= dealPrice;
		BuyNowButton.gameObject.SetActive(canAfford);
		GetCoinsButton.gameObject.SetActive(!canAfford);
	}

	private void OnBuyNowClicked()
	{
		if (playerCoinBalance < dealPrice)
		{
			StartCoroutine(AnimationUtils.ValidationWobble(GetCoinsButton.GetComponent<RectTransform>()));
			return;
		}

		didAcceptOffer = true;
		// The callback may be cleared by the exit below, so it is called first.
		buyCarNow(offeredCarModel, dealPrice);
		MenuManager.CloseModalOverlay();
	}

	private void OnGetCoinsClicked()
	{
		BuyCoinsOverlay.ShowBuyCoinsMenu("CarSpecialOfferOverlay", newBalance =>
		{
			playerCoinBalance = newBalance;
			UpdateBalanceDisplay();
		});
	}

	private void OnNoThanksClicked()
	{
		MenuManager.CloseModalOverlay();
	}

	protected override void OnExitWillOccur()
	{
		CarShowroom.Hide();
		// The balance only rises here through coins bought while the offer was open; the car
		// purchase itself is made by the pane, from the deal price.
		var numCoinsBought = Mathf.Max(0, playerCoinBalance - playerCoinBalanceOnArrival);
		AnalyticsService.RecordShownCarSpecialOffer(playerDriverGuid, offeredCarModel, dealPrice, DiscountPercentage,
			playerCoinBalanceOnArrival, numCoinsBought, didAcceptOffer, currentGlobalMultiplayerLevel,
			numRacesSincePreviousCarPurchase, Time.unscaledTime - shownAtUnscaledTime);
		buyCarNow = null;
	}
}
