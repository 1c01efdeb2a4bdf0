/*
 * Shows a car's coin price against the player's balance, and offers either a buy button or ways to
 * get more coins. UpdateAndShow must run before the button handlers, since it stores the car and
 * the two callbacks they invoke. Hide clears those callbacks.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(RectTransform))]
public class BuyCarPanel : MonoBehaviour
{
    public TextMeshProUGUI CarPrice;
    public TextMeshProUGUI PlayerCoinsBalance;
    public Button BuyCarNowButton;
    public GameObject GetCoinsButtonsContainer;
    public GameObject GetCoinsViaVideoButtonContainer;
    public Button GetCoinsViaVideoButton;
    public TextMeshProUGUI GetCoinsViaVideoRewardAmountLabel;
    public Button GetCoinsViaIAPButton;

    public BuyCoinsOverlay BuyCoinsOverlay;

    Action<CarModel, int> onBuyCarRequested;
    Action<int> onCoinBalanceChangedCallback;
    CarModel currentCarModel;

    void Start()
    {
        GetCoinsViaIAPButton.onClick.AddListener(GetCoinsViaIAPClicked);
        BuyCarNowButton.onClick.AddListener(BuyCarClicked);
    }

    public void UpdateAndShow(CarModel carModel, int playerCoinsBalance, VideoAdOffer adOfferOrNull, Action<CarModel, int> onBuyCarRequested, Action<int> onCoinBalanceChanged)
    {
        currentCarModel = carModel;
        this.onBuyCarRequested = onBuyCarRequested;
        onCoinBalanceChangedCallback = onCoinBalanceChanged;

        CarPrice.text = carModel.UnlockPriceCoins.ToString();
        PlayerCoinsBalance.text = playerCoinsBalance.ToString();


        // An equal balance is enough: a 500-coin car with 500 coins shows the buy button and hides
        // the get-coins options.
        bool canBuy = playerCoinsBalance >= carModel.UnlockPriceCoins.Value;

        BuyCarNowButton.gameObject.SetActive(canBuy);
        GetCoinsButtonsContainer.gameObject.SetActive(!canBuy);

        // The video offer appears only when the player is short of coins and an offer was passed
        // in.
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

    public void Hide()
    {
        gameObject.SetActive(false);

        onBuyCarRequested = null;
        onCoinBalanceChangedCallback = null;
    }

    void GetCoinsViaIAPClicked()
    {
        BuyCoinsOverlay.ShowBuyCoinsMenu("BuyCarPanel", newBalance =>
        {
            PlayerCoinsBalance.text = newBalance.ToString();
            this.onCoinBalanceChangedCallback(newBalance);
        });
    }

    void BuyCarClicked()
    {
        this.onBuyCarRequested(this.currentCarModel, this.currentCarModel.UnlockPriceCoins.Value);
    }
}
