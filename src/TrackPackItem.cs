/*
 * Displays one purchasable track pack. Populate resolves the pack's SKUs to tracks and fills in
 * the title, price, saving badge, background colour and a list of track entries. It also keeps the
 * offer and store product, which GetMoreTracksOverlay reads back when the buy button is clicked.
 * The track list can auto-scroll from top to bottom, with at most one scroll coroutine running.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TrackPackItem : MonoBehaviour {
    public TextMeshProUGUI Title;
    public TextMeshProUGUI PriceLabel;
    public TextMeshProUGUI DiscountLabel;
    public GameObject DiscountGameObject;
    public Image Background;
    public TrackPackTrackEntry TrackPickerTemplate;
    public ScrollRect TrackListScrollRect;
    public Button PurchaseButton;

    private Coroutine currentAutoScrollCoroutine;
    // The auto-scroll duration is this time multiplied by the number of tracks in the pack.
    public float AutoScrollTimePerItem = 0.5f;
    /// <summary>
    /// Number of SKUs that resolved to a track, used for the scroll duration.
    /// </summary>
    private int numTracks;

    public IAPTracks.TrackPack Data {
        get;
        private set; }

    public IAPService.LocalisedTrackPackProduct IAPProduct {
        get;
        private set; }
    
    private const string DiscountLabelFormat = "<size=8.5>SAVE</size>\n {0:F0}%";
    
    private GetMoreTracksOverlay hostUI;

    public void Populate(IAPTracks.TrackPack data, IAPService.LocalisedTrackPackProduct iapProduct, float undiscountedTrackPriceInLocalCurrencyUnits, string backgroundCol, GetMoreTracksOverlay hostUI) {
        // Repopulating stops any running scroll before the list is rebuilt.
        StopAutoScrolling();

        this.hostUI = hostUI;

        Data = data;
        IAPProduct = iapProduct;

        // SKUs with no matching track are dropped, so the title and saving use only the resolved
        // tracks.
        List<TrackInfo> tracks = data.trackSkus.Select(sku => Tracks.FindBySku(sku, false)).Where(x => x != null).ToList();
        numTracks = tracks.Count;
        Title.text = tracks.Count + " track" + (tracks.Count == 1 ? string.Empty : "s");
        PriceLabel.text = BuyCoinsOptionButton.GetLocalPriceTextWithSafeCharacters(
            iapProduct.FormattedLocalPrice, iapProduct.LocalPrice, iapProduct.CurrencyCode, PriceLabel.font);
        
        var undiscountedTotalPrice = tracks.Count * undiscountedTrackPriceInLocalCurrencyUnits;
        // Example: 10 tracks at a baseline of 1.00 give 10.00 undiscounted. At a price of 7.00 the
        // saving is 30, shown as 30% because F0 drops decimals. Savings of 5% or less hide the
        // badge.
        var discountPerc = 100 * (undiscountedTotalPrice - iapProduct.LocalPrice) / undiscountedTotalPrice;
        if (discountPerc > 5) {
            DiscountGameObject.SetActive(true);
            DiscountLabel.text = string.Format(DiscountLabelFormat, discountPerc);
        } else
            DiscountGameObject.SetActive(false);
        Color backgroundColor;
        ColorUtils.TryParseHtmlStringAllowingBackgroundThread(backgroundCol, out backgroundColor);
        Background.color = backgroundColor;

        CollectionUtils.MapCollectionToTemplateSiblings(tracks, TrackPickerTemplate,
            (index, trackInfo, ui) => ui.Populate(trackInfo));
        
        SetButtonInteractable(true);
    }
    
    public void SetButtonInteractable(bool interactable) {
        PurchaseButton.interactable = interactable;
    }
    
    public void BeginAutoScroll() {
        // Any earlier scroll is stopped first so two coroutines never drive the scrollbar at once.
        StopAutoScrolling();
        // The scroll jumps to the top (value 1) and animates to 0 over AutoScrollTimePerItem times
        // the track count. For example, 6 tracks at 0.5 take 3 seconds.
        TrackListScrollRect.verticalScrollbar.value = 1;
        currentAutoScrollCoroutine = StartCoroutine(AnimationUtils.AnimateScrollBarToPosition(
                TrackListScrollRect, 0, AutoScrollTimePerItem * numTracks));
    }
    
    public void StopAutoScrolling() {
        if (currentAutoScrollCoroutine != null) {
            StopCoroutine(currentAutoScrollCoroutine);
            currentAutoScrollCoroutine = null;
        }
    }

    public void OnPurchaseButtonClicked() {
        hostUI.OnPurchaseRequested(this);
    }
}
