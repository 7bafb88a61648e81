/*
 * Encodes one marketplace activity record as a fixed sequence of primitive fields and decodes it
 * back. Write and Read walk the fields in the same order, so the two must change together. Read
 * checks the value rules only after every field has been consumed. Stats encoding is handed to the
 * SystemSnapshotMessage helpers.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct MarketplaceActivitySnapshot(long ActivityId, MarketplaceActivityType Type, DateTime OccurredUtc, long ListingId,
    long ItemDefinitionId, string ItemName, MirProfile Profile, int Quantity, long UnitPrice, long GrossPrice, long Tax, string SellerName,
    string BuyerName, int CurrentDurability, int Colour, Stats AddedStats, Stats EnhancementStats)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ActivityId);
        writer.WriteByte((byte)Type);
        // Only the tick count is written, so the DateTime's Kind is not part of the wire form.
        writer.WriteInt64(OccurredUtc.Ticks);
        writer.WriteInt64(ListingId);
        writer.WriteInt64(ItemDefinitionId);
        writer.WriteString(ItemName);
        writer.WriteByte((byte)Profile);
        writer.WriteInt32(Quantity);
        writer.WriteInt64(UnitPrice);
        writer.WriteInt64(GrossPrice);
        writer.WriteInt64(Tax);
        writer.WriteString(SellerName);
        writer.WriteString(BuyerName);
        writer.WriteInt32(CurrentDurability);
        writer.WriteInt32(Colour);
        SystemSnapshotMessage.WriteStats(writer, AddedStats);
        SystemSnapshotMessage.WriteStats(writer, EnhancementStats);
    }

    public static MarketplaceActivitySnapshot Read(ref PacketReader reader)
    {
        // C# evaluates constructor arguments left to right, which keeps these reads in Write's
        // order; the item name is read with 1024 and each player name with 80.
        MarketplaceActivitySnapshot activity = new(reader.ReadInt64(), (MarketplaceActivityType)reader.ReadByte(), MarketplaceListingSnapshot.ReadUtc(ref reader), reader.ReadInt64(),
            reader.ReadInt64(), reader.ReadString(1024), (MirProfile)reader.ReadByte(), reader.ReadInt32(),
            reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadString(80),
            reader.ReadString(80), reader.ReadInt32(), reader.ReadInt32(),
            SystemSnapshotMessage.ReadStats(ref reader), SystemSnapshotMessage.ReadStats(ref reader));
        // Type and Profile come from raw bytes, so unknown values fail here. ActivityId must be
        // positive, while the listing and definition ids may be zero. Tax 50 against GrossPrice 40
        // throws.
        if (activity.ActivityId <= 0 || !Enum.IsDefined(activity.Type) || activity.ListingId < 0 || activity.ItemDefinitionId < 0 ||
            !Enum.IsDefined(activity.Profile) || activity.Quantity < 0 || activity.UnitPrice < 0 || activity.GrossPrice < 0 || activity.Tax < 0 ||
            activity.Tax > activity.GrossPrice || activity.CurrentDurability < 0)
        {
            throw new InvalidDataException("The marketplace activity is invalid.");
        }
        return activity;
    }
}
