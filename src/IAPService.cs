/*
 * Holds a fixed catalogue of coin products and joins it with the products reported by the
 * UM_InAppPurchaseManager singleton, giving localised coin and track-pack lists for the UI. Coin
 * products are matched by exact id against the catalogue, and track packs are recognised by an id
 * prefix. The class also defines the result types and static events that carry purchase validation
 * and restore outcomes. Each Raise method invokes its event directly, so it must be called on the
 * UI thread, as the method names require.
 */
using System;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;

using LinqUtils;

using System.Text.RegularExpressions;

public static class IAPService {
    public delegate void PurchaseValidationCompletedDelegate(PurchaseValidationResultEventData result);
    public delegate void RestorePurchasesCompletedDelegate(PurchaseRestoreResultEventData result);

    public static event PurchaseValidationCompletedDelegate OnNewPurchaseTransactionValidationCompleted;
    public static event RestorePurchasesCompletedDelegate OnRestorePurchaseTransactionsAllValidationsCompleted;


    public class CoinsProduct {
        public string ProductId;
        public string FallbackTitle;

        /// <summary>
        /// ObscuredInt comes from the anti-cheat library and keeps the coin count obscured in
        /// memory. It converts implicitly from the int literals used below.
        /// </summary>
        public ObscuredInt NumCoins;

        public string SpriteName;
        public float SpriteMarginTop;
        public float SpriteMarginBottom;
    }
    /// <summary>
    /// The last entry sets no sprite fields, so its SpriteName is null and both of its margins are
    /// 0.
    /// </summary>
    private static CoinsProduct[] coinsProducts = new CoinsProduct[] {
            new CoinsProduct {
                ProductId = "coinssmall",
                FallbackTitle = "Quick Boost",
                NumCoins = 10000,
                SpriteName = "iap-coinssmall",
                SpriteMarginTop = 6,
                SpriteMarginBottom = 6
            },
            new CoinsProduct {
                ProductId = "coinsmedium",
                FallbackTitle = "Level Up",
                NumCoins = 30000,
                SpriteName = "iap-coinsmedium",
                 SpriteMarginTop = 1,
                SpriteMarginBottom = 1
            },
            new CoinsProduct {
                ProductId = "coinslarge",
                FallbackTitle = "Baller Pack",
                NumCoins = 70000,
                SpriteName = "iap-coinslarge",
                 SpriteMarginTop = 3,
                SpriteMarginBottom = 0
            },
            new CoinsProduct {
                ProductId = "coinsextralarge",
                FallbackTitle = "Trust Fund",
                NumCoins = 180000,
                SpriteName = "iap-coinsextralarge",
                 SpriteMarginTop = -5,
                SpriteMarginBottom = -8
            },
            new CoinsProduct {
                ProductId = "coinsextraextralarge",
                FallbackTitle = "Celebrity Status",
                NumCoins = 500000
            },
        };
    /// <summary>
    /// Id lookup used to keep only the store products that are in this catalogue, and to copy their
    /// coin and sprite data.
    /// </summary>
    private static Dictionary<string,CoinsProduct> coinsProductsById = coinsProducts.ToDictionary(x => x.ProductId, x => x);

    public class LocalisedCoinsProduct : CoinsProduct {
        public string LocalTitle;
        public float LocalPrice;
        public string FormattedLocalPrice;
        public string CurrencyCode;
    }
    public class LocalisedTrackPackProduct {
        public string ProductId;
        public float LocalPrice;
        public string FormattedLocalPrice;
        public string CurrencyCode;
    }

    /// <summary>
    /// The result follows the store's product order, not the catalogue's, and leaves out catalogue
    /// items the store does not report. An empty store title falls back to FallbackTitle. Otherwise
    /// a trailing parenthesised part is removed, for example "Level Up (Some Game)" becomes "Level
    /// Up".
    /// </summary>
    public static IList<LocalisedCoinsProduct> GetAvailableCoinsProducts_CallOnUIThread() {
        var fallbackProducts = SA_Singleton<UM_InAppPurchaseManager>.instance
            .InAppProducts
            .Where(p => coinsProductsById.ContainsKey(p.id))
            .Select(p => {
                var originalProduct = coinsProductsById[p.id];
                return new LocalisedCoinsProduct {
                    ProductId = originalProduct.ProductId,
                    NumCoins = originalProduct.NumCoins,
                    LocalTitle = string.IsNullOrEmpty(p.Title)
                        ? originalProduct.FallbackTitle
                        : StripOutTextInParentheses(p.Title),
                    LocalPrice = p.ActualPriceValue,
                    FormattedLocalPrice = p.LocalizedPrice,
                    CurrencyCode = p.CurrencyCode,
                    SpriteName = originalProduct.SpriteName,
                    SpriteMarginTop = originalProduct.SpriteMarginTop,
                    SpriteMarginBottom = originalProduct.SpriteMarginBottom
                };
            })
            .ToList();
        return fallbackProducts;
    }

    /// <summary>
    /// Only store products whose id starts with "trackpack_" are included, and their price fields
    /// are copied as the store reports them.
    /// </summary>
    public static IList<LocalisedTrackPackProduct> GetAvailableTrackPackProducts_CallOnUIThread() {
        return SA_Singleton<UM_InAppPurchaseManager>.instance
            .InAppProducts
            .Where(p => IAPService.IsTrackPackProduct(p.id))
            .Select(p => new LocalisedTrackPackProduct {
                ProductId = p.id,
                LocalPrice = p.ActualPriceValue,
                FormattedLocalPrice = p.LocalizedPrice,
                CurrencyCode = p.CurrencyCode
            })
            .ToList();
    }

    private const string trackPackProductIDPrefix = "trackpack_";
    public static bool IsTrackPackProduct(string productID) {
        // The comparison is case-sensitive, and a null productID throws NullReferenceException.
        return productID.StartsWith(trackPackProductIDPrefix);
    }

    /// <summary>
    /// Matches optional whitespace followed by one parenthesised group without nested ")", and only
    /// at the very end of the string. For example, "Pack (x) extra" is left unchanged.
    /// </summary>
    static Regex StripTrailingParensRegex = new Regex(@"\s*\([^\)]*\)$");
    static string StripOutTextInParentheses(string text) {
        return StripTrailingParensRegex.Replace(text, string.Empty);
    }

    public class BenefitsDescriptor {
        public string[] skus;
    }


    public enum PurchaseValidationResultEventStatus {
        Success,
        FailedWithError,
        FailedCancelledByUser,
        ValidationStillPending
    }

    public class PurchaseValidationResultEventData {
        public PurchaseValidationResultEventData(string transactionId, string productId) {
            TransactionId = transactionId;
            ProductId = productId;
        }

        public string TransactionId;
        public string ProductId { get; private set; }

        public PurchaseValidationResultEventStatus Status;
        public int? NewPlayerCoinsBalanceOrNullIfDefinitelyUnchanged;
    }

    public enum PurchaseRestoreResultEventStatus {
        NothingToRestore,
        Success,
        FailedWithError,
        ValidationStillPending
    }

    public class PurchaseRestoreResultEventData {
        /// <summary>
        /// Success is rejected here so that success results can only be built through AsSuccess,
        /// which supplies the product ids. Results made through this constructor always have
        /// ProductIDs set to null.
        /// </summary>
        public PurchaseRestoreResultEventData(PurchaseRestoreResultEventStatus status) {
            if(status == PurchaseRestoreResultEventStatus.Success) {
                throw new ArgumentException("For success results, use the AsSuccess factory method");
            }
            Status = status;
        }

        PurchaseRestoreResultEventData(PurchaseRestoreResultEventStatus status, ICollection<string> productIds) {
            Status = status;
            ProductIDs = productIds;
        }

        public PurchaseRestoreResultEventStatus Status { get; private set; }
        public ICollection<string> ProductIDs { get; private set; }

        public static PurchaseRestoreResultEventData AsSuccess(ICollection<string> productIds) {
            return new PurchaseRestoreResultEventData(PurchaseRestoreResultEventStatus.Success, productIds);
        }
    }

    public static void RaiseNewPurchaseTransactionValidationCompletedEvent_CallOnUIThread(PurchaseValidationResultEventData result) {
        // The event is read once into a local, so the null check and the invocation use the same
        // delegate instance.
        PurchaseValidationCompletedDelegate eventHandler = OnNewPurchaseTransactionValidationCompleted;
        if(eventHandler != null) {
            eventHandler(result);
        }
    }

    public static void RaiseRestorePurchaseTransactionsAllValidationsCompletedEvent_CallOnUIThread(PurchaseRestoreResultEventData result) {
        // Same single-read pattern as the purchase event above.
        RestorePurchasesCompletedDelegate eventHandler = OnRestorePurchaseTransactionsAllValidationsCompleted;
        if(eventHandler != null) {
            eventHandler(result);
        }
    }
}
