/*
 * Builds rewarded video ad offers and pays them out. Each offer method runs on a background
 * thread: it blocks while the availability checks run on the foreground thread, then works out the
 * coin reward from the player's car unlock progress and coin balance. The track-unlock and
 * post-race multiplier offers reuse the general offer and then replace its reward. Playing an ad
 * resets the stored race countdown and acceptance time that later availability checks read. It
 * credits the coins on the background thread and then calls back with the new balance.
 */
using System;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

public static class AdOffers
{
    /// <summary>
    /// The base reward is interpolated between these bounds by the proportion of cars unlocked,
    /// then rounded to the nearest multiple of AdRewardRoundToNearest.
    /// </summary>
    private const float MinVideoAdReward = 1000;
    private const float MaxVideoAdReward = 2500;
    private const int AdRewardRoundToNearest = 50;

    /// <summary>
    /// After each ad that was available to play, the races until the next offer are drawn from a
    /// normal distribution with this mean and deviation, rounded, and clamped to the Min..Max range
    /// below.
    /// </summary>
    private const float RacesBetweenVideoAdOffers_Mean = 2.5f;
    private const float RacesBetweenVideoAdOffers_StdDev = 0.9f;
    private const int RacesBetweenVideoAdOffers_Min = 1;
    private const int RacesBetweenVideoAdOffers_Max = 5;
    /// <summary>
    /// 15 minutes; once this long has passed since the last accepted ad, the race countdown no
    /// longer blocks an offer.
    /// </summary>
    private const float MaxTimeBetweenAdOffersInSeconds = 15 * 60;

    /// <summary>
    /// Used by the post-race multiplier offer to scale the next ad's reward by how far the
    /// countdown has progressed.
    /// </summary>
    public static float MeanRacesBetweenVideoAdOffers { get { return RacesBetweenVideoAdOffers_Mean; } }

    public static VideoAdOffer TryGetVideoAdOffer_CallOnBackgroundThread(bool enforceMinRacesSinceLastAd, bool allowExtraRewardIfCloseToBuyingNextCar, out AvailabilityType availabilityType)
    {
        // The checks read UnityPrefs, Application and AdService, so they run on the foreground
        // thread while this thread waits for the result.
        availabilityType = BackgroundWorker.Instance.ExecuteForegroundTaskAndBlock(() =>
        {
            long now = NumericUtils.GetClientDateNowJavaScriptTicks();
            long lastAdAccepted = UnityPrefs.LastVideoAdAcceptedDateTicks;
            // Both values are in milliseconds, hence the division by 1000 below.
            long msSinceLastAdAccepted = now - lastAdAccepted;
            float secondsSinceLastAdAccepted = msSinceLastAdAccepted/1000f;

            bool acceptedTooRecently = secondsSinceLastAdAccepted < MaxTimeBetweenAdOffersInSeconds;
            bool hasReachedMinRacesBetweenAdOffers = UnityPrefs.RaceCountUntilNextVideoAd <= 0;

            // An offer is blocked only when all three hold. For example, an ad accepted 600 s ago
            // (under 900) with 2 races still to go is blocked when enforcement is on, but allowed
            // when it is off or the countdown has reached 0.
            if (acceptedTooRecently && enforceMinRacesSinceLastAd && !hasReachedMinRacesBetweenAdOffers)
            {
                return AvailabilityType.NotAvailableBecauseAcceptedTooRecently;
            }

            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                return AvailabilityType.NotAvailableBecauseNoInternetReachable;
            }

            if (!AdService.IsVideoAdAvailable())
            {
                return AvailabilityType.NotAvailableBecauseAdServiceFailedToFill;
            }

            return AvailabilityType.Available;
        });
        if (availabilityType == AvailabilityType.Available)
        {
            // A close-to-next-car top-up, when one applies, replaces the normal progress-based
            // reward rather than adding to it.
            int coinsRewardNeededToBuyNextCar = allowExtraRewardIfCloseToBuyingNextCar ? GetRewardNeededToAffordNextCarIfCloseEnough() : 0;
            int reward = (coinsRewardNeededToBuyNextCar > 0) ? coinsRewardNeededToBuyNextCar : GetRewardForNextVideoAd();
            return new VideoAdOffer { RewardCoins = reward };
        }
        // No offer; availabilityType says which check failed.
        return null;
    }

    private static int GetRewardNeededToAffordNextCarIfCloseEnough()
    {
        // Used only as a set of unlocked car SKUs.
        Dictionary<string, string> unlockedCarSkus = GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Car).ToDictionary(x => x.ItemSku, x => x.ItemSku);
        // With zero or one car unlocked, no top-up is offered.
        if (unlockedCarSkus.Count < 2) // can't prescribe watching videos if you haven't won any cars yet, since we don't know enough about the player
        {
            return 0;
        }
        // The first still-locked model in ModelsExpectedForPlayerProgress order is the target.
        // Models without a SKU are never counted as locked.
        List<CarModel> modelsNotUnlocked = CarModels.ModelsExpectedForPlayerProgress.Where(m => m.UnlockableItemSkuOrNull != null && !unlockedCarSkus.ContainsKey(m.UnlockableItemSkuOrNull)).ToList();
        CarModel nextModelToUnlock = modelsNotUnlocked.FirstOrDefault(null);
        if (nextModelToUnlock == null) // all unlocked - return 0
        {
            return 0;
        }

        int coinsBalance = GameDb.Instance.GetCoinsBalance();
        int coinsNeededForNextModel = nextModelToUnlock.UnlockPriceCoins.Value - coinsBalance; // may be negative if player already has the coins, in which case we wouldn't award extra reward
        float proportionOfCarsStillLocked = (float) modelsNotUnlocked.Count/CarModels.ModelsExpectedForPlayerProgress.Length;
        float approxRewardPer5RacesIfVeryEarlyInGame = Mathf.Lerp(MinVideoAdReward, 3000f, 1f - proportionOfCarsStillLocked);
        // Example: 10 models with 4 locked gives 0.4, so the Lerp yields 2200. Needing 3000 coins
        // gives 3000/2200 ≈ 1.36 watches. A top-up is therefore offered only while fewer than 3960
        // coins are missing.
        float approxWatchesRequired = coinsNeededForNextModel/approxRewardPer5RacesIfVeryEarlyInGame;

        if (coinsNeededForNextModel > 0 && approxWatchesRequired < 1.8f) // if it's 1.8 videos or more away then don't promise new car
        {
            // Continuing the example, 3000 + 250 = 3250 rounds up to 3400. The top-up is never
            // below 1000.
            return Math.Max(1000, RoundUp(coinsNeededForNextModel + 250, 200)); // give a bit extra
        }
        return 0;
    }

    private static int RoundUp(int number, int toMultipleOf)
    {
        // Rounds up to the next multiple. For example, 3250 to a multiple of 200 gives ceil(16.25)
        // = 17, so 3400.
        return Mathf.CeilToInt((float) number / toMultipleOf)*toMultipleOf;
    }

    public static VideoAdOffer TryGetUnlockTrackVideoAdOffer_CallOnBackgroundThread(out AvailabilityType availabilityType)
    {
        // Track-unlock offers skip the race countdown and the car top-up. The reward is then
        // zeroed, so only availability matters.
        bool enforceMinRacesSinceLastAd = false;
        bool allowExtraRewardIfCloseToBuyingNextCar = false;
        VideoAdOffer offer = TryGetVideoAdOffer_CallOnBackgroundThread(enforceMinRacesSinceLastAd, allowExtraRewardIfCloseToBuyingNextCar, out availabilityType);
        if (offer != null)
        {
            offer.RewardCoins = 0; // just the ability to unlock a track
        }
        return offer;
    }

    /// <param name="winningsCoins">must be >= 0</param>
    /// <param name="deductionsCoins">must be >= 0</param>
    /// <param name="maxPossibleWinningsCoins">if not positive, no offer is made</param>
    public static VideoAdOffer TryGetPostRaceRewardMultiplierVideOAdOffer_CallOnBackgroundThread(float winningsCoins, float deductionsCoins, float maxPossibleWinningsCoins, out AvailabilityType availabilityType)
    {
        float netPayout = winningsCoins - deductionsCoins;
        // Example: with a maximum of 1000, a net payout above 700 gets no offer. Deductions lower
        // the net payout, but the multiplier below is applied to the gross winnings.
        if (maxPossibleWinningsCoins <= 0 || netPayout > 0.7f * maxPossibleWinningsCoins)
        {
            availabilityType = AvailabilityType.NotAvailableBecauseNoGoodMatchToWinnings;
            return null;
        }

        // This supplies the progress-based reward, because the car top-up is disabled here.
        VideoAdOffer adOffer = TryGetVideoAdOffer_CallOnBackgroundThread(false, false, out availabilityType);
        if (adOffer == null)
        {
            return null;
        }

        // A negative countdown is treated as 0, so the proportion below is at most 1.
        int racesUntilNextVideoAd = System.Math.Max(0, BackgroundWorker.Instance.ExecuteForegroundTaskAndBlock(() => UnityPrefs.RaceCountUntilNextVideoAd));
        // Example: a countdown of 1 gives (2.5-1)/2.5 = 0.6. A 1500 base reward becomes 900;
        // against 500 winnings that is 1.8, so the triple branch pays 1000. A countdown above 2.5
        // makes the proportion negative, which falls to the no-offer branch.
        float NextVideoAdProportion = (MeanRacesBetweenVideoAdOffers - racesUntilNextVideoAd)/MeanRacesBetweenVideoAdOffers;
        float nextVideoAdCoins = NextVideoAdProportion*adOffer.RewardCoins.Value;
        float proportionToWinning = nextVideoAdCoins/winningsCoins;
        string offerMessage;
        int correctedCoins;
        // The extra reward is 1, 2 or 3 times the winnings. It is chosen by which band the ratio
        // falls in: above 0.7 up to 1.5, from 1.5 up to 2.5, or from 2.5 up to 3.5.
        if (proportionToWinning > 0.7f && proportionToWinning < 1.5f)
        {
            correctedCoins = Mathf.RoundToInt(1*winningsCoins);
            offerMessage = "Double your winnings";
        }
        else if (proportionToWinning >= 1.5f && proportionToWinning < 2.5f)
        {
            correctedCoins = Mathf.RoundToInt(2*winningsCoins);
            offerMessage = "Triple your winnings";
        }
        else if (proportionToWinning >= 2.5f && proportionToWinning < 3.5f)
        {
            correctedCoins = Mathf.RoundToInt(3*winningsCoins);
            offerMessage = "Quadruple your winnings";
        }
        else
        {
            correctedCoins = 0;
            offerMessage = null;
        }

        // Catches ratios outside every band, and winnings that round to zero coins.
        if (correctedCoins <= 0 || offerMessage == null)
        {
            availabilityType = AvailabilityType.NotAvailableBecauseNoGoodMatchToWinnings;
            return null;
        }

        return new VideoAdOffer { RewardCoins = correctedCoins, CaptionOrNull = offerMessage };
    }

    public static void WatchVideoAdNow_CallOnForegroundThread(string contextForAnalytics, string playerDriverGuid, VideoAdOffer adOffer, Action<VideoAdResult> callback)
    {
        AdService.PlayVideoAd_CallOnForegroundThread(serviceResult =>
        {
            AnalyticsService.RecordVideoAdAction(playerDriverGuid, contextForAnalytics, "watched", serviceResult, adOffer);
            // Only when an ad actually played are the countdown and acceptance time reset.
            // Together they gate the next TryGetVideoAdOffer call.
            if (serviceResult.AdWasAvailable)
            {
                int raceCountUntilNextVideoAd = Mathf.RoundToInt(NumericUtils.ThreadSafeRandomNormallyDistributed(RacesBetweenVideoAdOffers_Mean, RacesBetweenVideoAdOffers_StdDev));
                UnityPrefs.RaceCountUntilNextVideoAd = Mathf.Clamp(raceCountUntilNextVideoAd, RacesBetweenVideoAdOffers_Min, RacesBetweenVideoAdOffers_Max);
                UnityPrefs.LastVideoAdAcceptedDateTicks = NumericUtils.GetClientDateNowJavaScriptTicks();
            }

            BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
            {
                // Coins are credited only for a completed video with a positive reward, so
                // zero-reward track-unlock offers credit nothing.
                if (serviceResult.UserCompletedVideo && adOffer.RewardCoins.Value > 0)
                {
                    GameDb.Instance.AdjustCoinsBalance(adOffer.RewardCoins.Value);
                }
                // The balance is read back even when nothing was credited, so the callback always
                // gets the current balance.
                return GameDb.Instance.GetCoinsBalance();
            }, newCoinBalance =>
            {
                callback(new VideoAdResult { Success = serviceResult.UserCompletedVideo, NewCoinBalance = newCoinBalance });
            });
        });
    }

    private static int GetRewardForNextVideoAd()
    {
        // Example: half the cars unlocked gives 1750, which divided by 50 is 35, so 1750. A
        // proportion of 0.37 gives 1555, which divided by 50 rounds to 31, so 1550.
        float videoReward = NumericUtils.Lerp(MinVideoAdReward, MaxVideoAdReward, GetProportionOfCarsUnlocked());
        return AdRewardRoundToNearest * (int) Math.Round(videoReward/AdRewardRoundToNearest);
    }

    private static float GetProportionOfCarsUnlocked()
    {
        Dictionary<string, UnlockedItem> unlockedCarsDict = GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Car).ToDictionary(x => x.ItemSku, x => x);
        // Models with no SKU count as unlocked.
        int numUnlocked = CarModels.ModelsExpectedForPlayerProgress.Count(m => m.UnlockableItemSkuOrNull == null || unlockedCarsDict.ContainsKey(m.UnlockableItemSkuOrNull));
        return (float) numUnlocked/CarModels.ModelsExpectedForPlayerProgress.Length;
    }

    /// <summary>
    /// Reports why an offer method returned null, or Available when the checks passed.
    /// </summary>
    public enum AvailabilityType
    {
        NotSet,
        Available,
        NotAvailableBecauseAdServiceNotInitialised,
        NotAvailableBecauseAcceptedTooRecently,
        NotAvailableBecauseNoInternetReachable,
        NotAvailableBecauseNoGoodMatchToWinnings,
        NotAvailableBecauseAdServiceFailedToFill,
    }
}

public class VideoAdOffer
{
    /// <summary>
    /// Set once per offer in hyphenated "d" GUID format.
    /// </summary>
    public readonly string OfferGuid;
    /// <summary>
    /// Read via .Value wherever the reward is used in arithmetic.
    /// </summary>
    public ObscuredInt RewardCoins;
    public string CaptionOrNull;

    public VideoAdOffer()
    {
        OfferGuid = Guid.NewGuid().ToString("d");
    }
}
