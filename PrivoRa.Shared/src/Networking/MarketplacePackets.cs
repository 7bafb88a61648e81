/*
 * Holds marketplace access rules and the wire formats for listing data. A listing snapshot nests
 * an item snapshot and price statistics: Write emits them in the same order that Read consumes
 * them, through one PacketReader passed by ref. Each Read parses all fields first, then validates
 * them, and throws InvalidDataException on bad values.
 */
using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

public static class MarketplaceAccessRules
{
    /// <summary>
    /// Buy and CancelListing return false; any other kind throws ArgumentOutOfRangeException
    /// instead of defaulting to false, so adding a mutation kind needs a new arm here.
    /// </summary>
    public static bool RequiresSafeZone(MarketplaceMutationKind kind) => kind switch
    {
        MarketplaceMutationKind.Buy or MarketplaceMutationKind.CancelListing => false,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Listing from the character inventory or the companion bag needs a safe zone, while listing
    /// from account storage does not; any other owner type throws.
    /// </summary>
    public static bool RequiresSafeZone(ItemOwnerType listingSource) => listingSource switch
    {
        ItemOwnerType.CharacterInventory or ItemOwnerType.CompanionBag => true,
        ItemOwnerType.AccountStorage => false,
        _ => throw new ArgumentOutOfRangeException(nameof(listingSource))
    };
}

public readonly record struct MarketplaceItemSnapshot(
    long Id,
    long ItemDefinitionId,
    int Amount,
    int CurrentDurability,
    int Colour,
    Stats AddedStats,
    Stats EnhancementStats,
    ItemProgress Progress = default)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Id);
        writer.WriteInt64(ItemDefinitionId);
        writer.WriteInt32(Amount);
        writer.WriteInt32(CurrentDurability);
        writer.WriteInt32(Colour);
        SystemSnapshotMessage.WriteStats(writer, AddedStats);
        SystemSnapshotMessage.WriteStats(writer, EnhancementStats);
        Progress.Write(writer);
    }

    public static MarketplaceItemSnapshot Read(ref PacketReader reader)
    {
        MarketplaceItemSnapshot snapshot = new(
            reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
            SystemSnapshotMessage.ReadStats(ref reader), SystemSnapshotMessage.ReadStats(ref reader), ItemProgress.Read(ref reader));
        // Ids and amount must be positive, but durability may be zero.
        if (snapshot.Id <= 0 || snapshot.ItemDefinitionId <= 0 || snapshot.Amount <= 0 || snapshot.CurrentDurability < 0)
        {
            throw new InvalidDataException("The marketplace item is invalid.");
        }

        return snapshot;
    }
}

public readonly record struct MarketplacePriceStatistics(
    long SaleQuantity,
    long LastUnitPrice,
    long WeightedAverageUnitPrice)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(SaleQuantity);
        writer.WriteInt64(LastUnitPrice);
        writer.WriteInt64(WeightedAverageUnitPrice);
    }

    public static MarketplacePriceStatistics Read(ref PacketReader reader)
    {
        MarketplacePriceStatistics statistics = new(reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64());
        bool noHistory = statistics.LastUnitPrice == 0 && statistics.WeightedAverageUnitPrice == 0;
        // The values must agree. A zero quantity requires both prices to be zero, and a positive
        // quantity requires both to be nonzero. For example, (0,0,0) and (3,120,110) pass.
        // (0,50,0) fails because noHistory is false while the quantity is zero, and (2,0,80) fails
        // the final check.
        if (statistics.SaleQuantity < 0 || statistics.LastUnitPrice < 0 || statistics.WeightedAverageUnitPrice < 0
            || statistics.SaleQuantity == 0 != noHistory
            || statistics.SaleQuantity > 0 && (statistics.LastUnitPrice == 0 || statistics.WeightedAverageUnitPrice == 0))
        {
            throw new InvalidDataException("The marketplace price statistics are invalid.");
        }

        return statistics;
    }
}

public readonly record struct MarketplaceListingSnapshot(
    long ListingId,
    string SellerName,
    long UnitPrice,
    DateTime CreatedUtc,
    DateTime ExpiresUtc,
    MarketplaceItemSnapshot Item,
    MarketplacePriceStatistics PriceStatistics)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ListingId);
        writer.WriteString(SellerName);
        writer.WriteInt64(UnitPrice);
        // Timestamps travel as raw tick counts, and the DateTimeKind is not sent; ReadUtc marks
        // them as Utc on arrival.
        writer.WriteInt64(CreatedUtc.Ticks);
        writer.WriteInt64(ExpiresUtc.Ticks);
        Item.Write(writer);
        PriceStatistics.Write(writer);
    }

    public static MarketplaceListingSnapshot Read(ref PacketReader reader)
    {
        MarketplaceListingSnapshot snapshot = new(
            reader.ReadInt64(), reader.ReadString(80),
            reader.ReadInt64(), ReadUtc(ref reader), ReadUtc(ref reader),
            MarketplaceItemSnapshot.Read(ref reader), MarketplacePriceStatistics.Read(ref reader));
        // Besides positive ids and prices and a non-blank seller name, expiry must come strictly
        // after creation, so equal timestamps are rejected.
        if (snapshot.ListingId <= 0 || string.IsNullOrWhiteSpace(snapshot.SellerName)
            || snapshot.UnitPrice <= 0 || snapshot.ExpiresUtc <= snapshot.CreatedUtc)
        {
            throw new InvalidDataException("The marketplace listing is invalid.");
        }

        return snapshot;
    }

    internal static DateTime ReadUtc(ref PacketReader reader)
    {
        long ticks = reader.ReadInt64();
        // Without this range check, the DateTime constructor would throw
        // ArgumentOutOfRangeException for out-of-range ticks. The check reports that case as
        // InvalidDataException, like the other read failures.
        if (ticks < 0 || ticks > DateTime.MaxValue.Ticks)
        {
            throw new InvalidDataException("The marketplace timestamp is invalid.");
        }

        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
