/*
 * Holds the market's fees, tax rate, listing limits and price bounds, plus a result that pairs an
 * outcome with an optional listing id and gold amount.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared;

public readonly record struct MarketplacePolicy(
    long ListingFee,
    int TaxBasisPoints,
    int DurationDays,
    int ListingLimit,
    long MinimumUnitPrice,
    long MaximumUnitPrice,
    int ActivityRetentionDays)
{
    /// <summary>
    /// The complete rules of the retail market.
    /// </summary>
    public static MarketplacePolicy Default => new(
        1000,
        500,
        DurationDays: 7,
        ListingLimit: 10,
        MinimumUnitPrice: 1,
        MaximumUnitPrice: 1_000_000_000,
        ActivityRetentionDays: 90);

    /// <summary>
    /// Tax is in basis points, so 10,000 means 100%; the default 500 is 5%.
    /// </summary>
    public bool IsValid =>
        ListingFee >= 0 &&
        TaxBasisPoints is >= 0 and <= 10_000 &&
        DurationDays > 0 &&
        ListingLimit > 0 &&
        MinimumUnitPrice > 0 &&
        MaximumUnitPrice >= MinimumUnitPrice &&
        ActivityRetentionDays > 0;
}

public readonly record struct MarketplaceMutationResult(
    MarketplaceOperationResult Result,
    long ListingId = 0,
    long GoldAmount = 0)
{
    /// <summary>
    /// Only Success counts; ListingId and GoldAmount otherwise default to 0.
    /// </summary>
    public bool Succeeded => Result == MarketplaceOperationResult.Success;
}
