/*
 * Fills one coin-pack purchase button from a localised store product and works out how much that
 * pack saves compared with the smallest pack. Populate first caches the Button and the product. It
 * then writes the title, coin count and price, and derives an undiscounted price by scaling the
 * smallest pack's price by the coin ratio. When this pack is cheaper than that figure, the
 * crossed-out price and a percent-saved bubble are shown. The store's formatted price string is
 * used only if the label font has a glyph for every character in it; otherwise a plain amount and
 * currency code are shown.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BuyCoinsOptionButton : MonoBehaviour
{
    /// <summary>
    /// Puts a smaller "SAVE" line above the percentage, which is rounded to a whole number.
    /// </summary>
    const string DiscountPercentTextFormat = "<size=8.5>SAVE</size>\n {0:F0}%";

    public GameObject DiscountPercentBubble;
    public TextMeshProUGUI DiscountPercentText;
    public TextMeshProUGUI ProductNameText;
    public TextMeshProUGUI NumCoinsText;
    public TextMeshProUGUI LocalPriceText;
    public TextMeshProUGUI LocalUndiscountedPriceText;
    public Image BuyCoinImageIfApplicable;
    public NamedSpriteSet BuyCoinsSpriteSet;

    /// <summary>
    /// Product and Button are assigned only in Populate, so they are null until it has run.
    /// </summary>
    public IAPService.LocalisedCoinsProduct Product { get; private set; }
    public Button Button { get; private set; }

    public void Populate(IAPService.LocalisedCoinsProduct minCoinsProduct, IAPService.LocalisedCoinsProduct thisProduct)
    {
        Button = GetComponent<Button>();

        this.Product = thisProduct;
        ProductNameText.text = thisProduct.LocalTitle;
        // Groups thousands and drops decimals, using the current culture; for example, 12500
        // becomes "12,500".
        NumCoinsText.text = string.Format("{0:#,##0}", thisProduct.NumCoins.Value);
        LocalPriceText.text = GetLocalPriceTextWithSafeCharacters(thisProduct.FormattedLocalPrice,
                                                                  thisProduct.LocalPrice,
                                                                  thisProduct.CurrencyCode,
                                                                  LocalPriceText.font);

        // The float cast makes the division fractional. Example: the smallest pack has 100 coins
        // at 0.99 and this pack has 500 coins at 3.99, so 500 / 100 * 0.99 = 4.95.
        var localUndiscountedPrice = (float)thisProduct.NumCoins.Value / minCoinsProduct.NumCoins.Value * minCoinsProduct.LocalPrice;
        // The smallest pack itself has a ratio of 1, so its undiscounted price equals its real
        // price and it never shows a saving.
        if (localUndiscountedPrice <= thisProduct.LocalPrice)
        {
            DiscountPercentBubble.SetActive(false);
            LocalUndiscountedPriceText.gameObject.SetActive(false);
        }
        else
        {
            DiscountPercentBubble.SetActive(true);
            LocalUndiscountedPriceText.gameObject.SetActive(true);
            // Shown as a bare two-decimal number with no currency symbol or code.
            LocalUndiscountedPriceText.text = string.Format("{0:F2}", localUndiscountedPrice);
            // Continuing the example: 100 * (4.95 - 3.99) / 4.95 is about 19.39, which the format
            // shows as "19%".
            var discountPercent = 100 * (localUndiscountedPrice - thisProduct.LocalPrice) / localUndiscountedPrice;
            DiscountPercentText.text = string.Format(DiscountPercentTextFormat, discountPercent);
        }

        if (BuyCoinImageIfApplicable != null)
        {
            if (string.IsNullOrEmpty(thisProduct.SpriteName))
            {
                BuyCoinImageIfApplicable.enabled = false;
            }
            else
            {
                BuyCoinImageIfApplicable.enabled = true;
                BuyCoinImageIfApplicable.sprite = BuyCoinsSpriteSet.GetSprite(thisProduct.SpriteName);
                var rt = BuyCoinImageIfApplicable.GetComponent<RectTransform>();
                // offsetMin.y is the bottom inset and offsetMax.y is the negated top inset, so
                // positive margins pull the image in from both edges while the horizontal offsets
                // stay as they are.
                rt.offsetMin = new Vector2(rt.offsetMin.x, thisProduct.SpriteMarginBottom);
                rt.offsetMax = new Vector2(rt.offsetMax.x, -thisProduct.SpriteMarginTop);                
            }
        }
    }

    public static string GetLocalPriceTextWithSafeCharacters(string preFormattedLocalPriceWithUnknownChars, float localPriceValue, string currencyCode, TMPro.TMP_FontAsset font)
    {
        // Any character missing from the font, such as an unusual currency symbol, triggers the
        // fallback.
        if (FontContainsAllCharacters(font, preFormattedLocalPriceWithUnknownChars))
        {
            return preFormattedLocalPriceWithUnknownChars;
        }
        else
        {
            // Example: 3.99 with code "eur" becomes "3.99 EUR".
            return string.Format("{0:F2} {1}", localPriceValue, currencyCode.ToUpperInvariant());
        }
    }

    private static bool FontContainsAllCharacters(TMPro.TMP_FontAsset font, string str)
    {
        for (var i = 0; i < str.Length; i++)
        {
            var c = str[i];
            // Returns at the first character the font lacks; an empty string passes the check.
            if (!font.characterDictionary.ContainsKey(c)) return false;
        }
        return true;
    }
}
