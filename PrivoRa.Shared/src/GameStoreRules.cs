/*
 * Holds store constants, picks an item's price by currency and checks an item's store fields.
 * IsValid applies basic bounds to every item and adds stricter rules only for items offered in the
 * store.
 */
namespace PrivoRa.Shared;

/// <summary>Pricing and presentation rules for the configured in-game store.</summary>
public static class GameStoreRules
{
    /// <summary>
    /// Three minutes, in milliseconds.
    /// </summary>
    public const int HuntGoldIntervalMilliseconds = 3 * 60 * 1000;
    public const long HuntGoldEarningCap = 2_500;
    public const int MaximumPurchaseAmount = 999;
    public const int PageSize = 40;

    public static readonly int[] TestTopUps = [1_000, 5_000, 10_000];

    /// <summary>
    /// Any currency other than GameGold is charged in HuntGoldPrice.
    /// </summary>
    public static long Price(ItemDefinition item, GameStoreCurrency currency) => currency switch
    {
        GameStoreCurrency.GameGold => item.GameGoldPrice,
        _ => item.HuntGoldPrice
    };

    public static bool IsValid(ItemDefinition item)
    {
        // A null category fails even for unavailable items. An available item must not be gold,
        // must have a non-blank category and must have at least one positive price.
        return item.GameGoldPrice >= 0
            && item.HuntGoldPrice >= 0
            && item.GameStoreCategory != null
            && item.GameStoreCategory.Length <= 64
            && item.GameStoreOrder >= 0
            && (!item.GameStoreAvailable
                || (item.SubType != ItemSubType.Gold
                    && (item.GameGoldPrice > 0 || item.HuntGoldPrice > 0)
                    && !string.IsNullOrWhiteSpace(item.GameStoreCategory)));
    }
}
