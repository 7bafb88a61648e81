/*
 * Serializes one marketplace activity record shown in administrative views and parses it back,
 * rejecting records whose values fall outside allowed ranges. Write emits the fields in
 * declaration order and Read consumes them in exactly that order, so adding, removing or
 * reordering a field means changing both methods together.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeMarketplaceActivity(
    long ActivityId, MarketplaceActivityType Type, DateTime OccurredUtc, long ListingId, long ItemDefinitionId,
    string ItemName, MirProfile Profile, int Quantity, long UnitPrice, long GrossPrice, long Tax,
    long SellerAccountId, string SellerName, long BuyerAccountId, string BuyerName,
    string AdministratorEndpoint, string RequestId, string Reason)
{
    /// <summary>
    /// Each enum is narrowed to one byte and OccurredUtc is sent as its tick count; this method
    /// checks none of the values, so all range checks happen only in Read.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ActivityId);
        writer.WriteByte((byte)Type);
        writer.WriteInt64(OccurredUtc.Ticks);
        writer.WriteInt64(ListingId);
        writer.WriteInt64(ItemDefinitionId);
        writer.WriteString(ItemName);
        writer.WriteByte((byte)Profile);
        writer.WriteInt32(Quantity);
        writer.WriteInt64(UnitPrice);
        writer.WriteInt64(GrossPrice);
        writer.WriteInt64(Tax);
        writer.WriteInt64(SellerAccountId);
        writer.WriteString(SellerName);
        writer.WriteInt64(BuyerAccountId);
        writer.WriteString(BuyerName);
        writer.WriteString(AdministratorEndpoint);
        writer.WriteString(RequestId);
        writer.WriteString(Reason);
    }

    /// <summary>
    /// The reader is taken by ref so its position advances past this record, which lets a container
    /// message read several records back to back from one payload.
    /// </summary>
    public static AdministrativeMarketplaceActivity Read(ref PacketReader reader)
    {
        var value = new AdministrativeMarketplaceActivity(
            reader.ReadInt64(), (MarketplaceActivityType)reader.ReadByte(), MarketplaceListingSnapshot.ReadUtc(ref reader),
            reader.ReadInt64(), reader.ReadInt64(), reader.ReadString(1024), (MirProfile)reader.ReadByte(),
            reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(),
            reader.ReadString(80), reader.ReadInt64(), reader.ReadString(80),
            reader.ReadString(256),
            reader.ReadString(32), reader.ReadString(2000));
        // ActivityId must be positive, while listing, item and account ids may be zero; tax may
        // not exceed gross, so GrossPrice 500 with Tax 600 throws while Tax 500 passes. Any single
        // failure rejects the whole record.
        if (value.ActivityId <= 0 || !Enum.IsDefined(value.Type) || value.ListingId < 0 || value.ItemDefinitionId < 0 ||
            !Enum.IsDefined(value.Profile) || value.Quantity < 0 || value.UnitPrice < 0 || value.GrossPrice < 0 ||
            value.Tax < 0 || value.Tax > value.GrossPrice || value.SellerAccountId < 0 || value.BuyerAccountId < 0)
        {
            throw new InvalidDataException("The administrative marketplace activity is invalid.");
        }

        return value;
    }
}
