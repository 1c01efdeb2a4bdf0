/*
 * Asks the server which track packs to offer for purchase, and reports how an offer turned out.
 * GetAvailableTrackPacks collects the remaining unlockable tracks, store products whose IDs are
 * not among past purchases, the finished-race count and a saved token, posts them, and saves any
 * new token. SendGetMoreTracksOfferOutcome sends back whatever token was saved last.
 */
using System.Collections.Generic;
using LinqUtils;

public static class IAPTracks
{
    public class TrackPack
    {
        public string iapProductName;
        public string[] trackSkus;
    }

    class GetTrackPackOffersRequest
    {
        public string stepLength;
        public string deviceModel;
        public string deviceOS;
        public int numRaces;
        public string[] candidateTrackSkus;
        public string[] validProducts;
        public string requestToken;
    } 
    class GetTrackPackOffersResponse
    {
        public TrackPack[] offers;
        public string responseToken;
    }
    public static TrackPack[] GetAvailableTrackPacks(string deviceId, string deviceModel, string deviceOS)
    {
        IList<TrackInfo> unlockableTracks = Tracks.GetRemainingUnlockableTracks();
        // With no unlockable tracks it returns an empty array without contacting the store or the
        // server.
        if (unlockableTracks.Count == 0)
        {
            return new TrackPack[0];
        }

        // The store lookup runs as a foreground task, and this thread blocks until it finishes.
        IList<IAPService.LocalisedTrackPackProduct> localisedProducts = BackgroundWorker.Instance.ExecuteForegroundTaskAndBlock(() => IAPService.GetAvailableTrackPackProducts_CallOnUIThread());
        // Used as a set of product IDs; the values are unused nulls.
        Dictionary<string, object> possiblyPurchasedTrackPackProducts = GameDb.Instance.GetDistinctProductIDsPurchased(true).ToDictionary(id => id, id => (object)null);
        List<IAPService.LocalisedTrackPackProduct> trackPackProductsAvailableForPurchaseAccordingToStores = localisedProducts.Where(prod => !possiblyPurchasedTrackPackProducts.ContainsKey(prod.ProductId)).ToList();

        // deviceId is sent in the field stepLength.
        var request = new GetTrackPackOffersRequest()
        {
            stepLength = deviceId,
            deviceModel = deviceModel,
            deviceOS = deviceOS,
            numRaces = GameDb.Instance.GetPlayerAllTimeRacesFinishedCount(),
            candidateTrackSkus = unlockableTracks.Select(x => x.UnlockableItemSkuOrNull).ToArray(),
            validProducts = trackPackProductsAvailableForPurchaseAccordingToStores.Select(x => x.ProductId).ToArray(),
            requestToken = GameDb.Instance.LoadTrackPackProductsResponseCookie()
        };

        var response = ApiRequest.MakeApiRequest<GetTrackPackOffersRequest, GetTrackPackOffersResponse>(ApiRequestMethod.POST, "/iap/trackpackoffers", request);
        // A response without a token leaves the previously saved token in place.
        if (response.responseToken != null)
        {
            GameDb.Instance.SaveTrackPackProductsResponseCookie(response.responseToken);
        }
        return response.offers;
    }

    private class TrackPackOfferOutcomeRequest
    {
        public string openerId;
        public string productId;
        public string transactionId;
        public string token;
    }
    public static void SendGetMoreTracksOfferOutcome(string openerId, string purchasedProductId, string transactionId)
    {
        TrackPackOfferOutcomeRequest request = new TrackPackOfferOutcomeRequest()
        {
            openerId = openerId,
            productId = purchasedProductId,
            transactionId = transactionId,
            token = GameDb.Instance.LoadTrackPackProductsResponseCookie()
        };

        // Fire-and-report call: no response body is read.
        ApiRequest.MakeApiRequestVoid(ApiRequestMethod.POST, "/iap/trackpackoutcome", request);
    }
}
