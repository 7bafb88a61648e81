/*
 * Turns two administrative messages into packet bytes and back: one page of mail audit entries,
 * and a marketplace listing with its seller details. Each Write sends its fields through a
 * PacketWriter in a fixed order. The matching Read takes them back in that same order and throws
 * InvalidDataException on values out of range. The history result parses its whole payload and
 * hands each entry to the snapshot's own reader. The listing reader takes a reader by reference,
 * so the caller's position moves past the listing.
 */
namespace PrivoRa.Shared.Networking;

using System.Buffers;

/// <summary>Returns administrative mail history.</summary>
public readonly record struct AdministrativeMailHistoryResultMessage(
    string RequestId,
    int Page,
    int TotalEntries,
    IReadOnlyList<AdministrativeMailAuditSnapshot> Entries)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteInt32(Page);
        writer.WriteInt32(TotalEntries);
        // The count goes before the entries so Read knows how many snapshots to parse, and every
        // field here must keep the order that Read expects.
        writer.WriteInt32(Entries.Count);
        foreach (var entry in Entries)
            entry.Write(writer);
    }

    public static AdministrativeMailHistoryResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var requestId = reader.ReadString(32);
        var page = reader.ReadInt32();
        var totalEntries = reader.ReadInt32();
        var entryCount = reader.ReadInt32();
        // Rejects negative values, more than 50 entries on one page, and a total smaller than the
        // page's own count; for example, a total of 3 with 5 entries fails.
        if (page < 0 || totalEntries < 0 || entryCount is < 0 or > 50 || totalEntries < entryCount)
            throw new InvalidDataException("The administrative mail history result is invalid.");
        var entries = new AdministrativeMailAuditSnapshot[entryCount];
        for (var index = 0; index < entries.Length; index++)
            entries[index] = AdministrativeMailAuditSnapshot.Read(ref reader);
        reader.Complete();
        // The request ID is checked only after the whole payload has parsed, using the rules of
        // the settings request.
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(requestId);
        return new(requestId, page, totalEntries, entries);
    }
}

/// <summary>Sender-specific administrative marketplace listing details.</summary>
public readonly record struct AdministrativeMarketplaceListing(
    long ListingId,
    long SellerAccountId,
    string SellerName,
    long ItemDefinitionId,
    string ItemName,
    MirProfile Profile,
    int Quantity,
    long UnitPrice,
    DateTime CreatedUtc,
    DateTime ExpiresUtc,
    int TaxBasisPoints)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ListingId);
        writer.WriteInt64(SellerAccountId);
        writer.WriteString(SellerName);
        writer.WriteInt64(ItemDefinitionId);
        writer.WriteString(ItemName);
        // The profile is sent as a single byte, so Read checks that the value is a defined enum
        // member.
        writer.WriteByte((byte)Profile);
        writer.WriteInt32(Quantity);
        writer.WriteInt64(UnitPrice);
        // Timestamps are sent as raw tick counts; the DateTime Kind is not written.
        writer.WriteInt64(CreatedUtc.Ticks);
        writer.WriteInt64(ExpiresUtc.Ticks);
        writer.WriteInt32(TaxBasisPoints);
    }

    public static AdministrativeMarketplaceListing Read(ref PacketReader reader)
    {
        var listing = new AdministrativeMarketplaceListing(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadString(80),
            reader.ReadInt64(),
            reader.ReadString(1024),
            (MirProfile)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt64(),
            MarketplaceListingSnapshot.ReadUtc(ref reader),
            MarketplaceListingSnapshot.ReadUtc(ref reader),
            reader.ReadInt32());
        // Expiry must come strictly after creation, and TaxBasisPoints must lie between 0 and
        // 10,000 (0% to 100%), so 250 means 2.5%.
        if (listing.ListingId <= 0 || listing.SellerAccountId <= 0
            || string.IsNullOrWhiteSpace(listing.SellerName)
            || listing.ItemDefinitionId <= 0
            || string.IsNullOrWhiteSpace(listing.ItemName)
            || !Enum.IsDefined(listing.Profile)
            || listing.Quantity <= 0
            || listing.UnitPrice <= 0
            || listing.ExpiresUtc <= listing.CreatedUtc
            || listing.TaxBasisPoints is < 0 or > 10_000)
            throw new InvalidDataException("The administrative marketplace listing is invalid.");
        return listing;
    }
}
