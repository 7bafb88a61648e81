/*
 * Encodes and decodes three marketplace packets: the outcome of a listing mutation, a paged
 * history request, and the page of activities that answers it. Each Write emits fields in a fixed
 * order, and the matching Read takes them back in that same order from a payload span. Read then
 * rejects out-of-range values by throwing InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct MarketplaceMutationResultMessage(
    MarketplaceMutationKind Kind,
    MarketplaceOperationResult Result,
    long ListingId,
    long GoldAmount)
{
    /// <summary>
    /// Kind and Result go out as single bytes, so their values must fit in a byte. This field order
    /// is the layout Read expects.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Kind);
        writer.WriteByte((byte)Result);
        writer.WriteInt64(ListingId);
        writer.WriteInt64(GoldAmount);
    }

    public static MarketplaceMutationResultMessage Read(System.ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MarketplaceMutationResultMessage(
            (MarketplaceMutationKind)reader.ReadByte(),
            (MarketplaceOperationResult)reader.ReadByte(),
            reader.ReadInt64(),
            reader.ReadInt64());
        reader.Complete();
        // Casting a byte to an enum accepts any value from 0 to 255, so IsDefined is what rejects
        // unknown kinds or results. Negative listing ids and gold amounts are refused as well.
        if (!System.Enum.IsDefined(message.Kind) || !System.Enum.IsDefined(message.Result) || message.ListingId < 0 ||
            message.GoldAmount < 0)
        {
            throw new InvalidDataException("The marketplace mutation result is invalid.");
        }

        return message;
    }
}

public readonly record struct MarketplaceHistoryRequestMessage(int RequestId, int Page)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(RequestId);
        writer.WriteInt32(Page);
    }

    public static MarketplaceHistoryRequestMessage Read(System.ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MarketplaceHistoryRequestMessage(reader.ReadInt32(), reader.ReadInt32());
        reader.Complete();
        // Zero passes for both fields, so page 0 is a valid request; only negative values fail.
        if (message.RequestId < 0 || message.Page < 0)
        {
            throw new InvalidDataException("The marketplace history request is invalid.");
        }

        return message;
    }
}

public readonly record struct MarketplaceHistoryResultMessage(
    int RequestId,
    int Page,
    int TotalActivities,
    IReadOnlyList<MarketplaceActivitySnapshot> Activities)
{
    /// <summary>
    /// The same cap governs both writing and reading, so a page that Write accepts is never refused
    /// by Read for its size.
    /// </summary>
    private const int MaximumPageSize = 20;

    public void Write(PacketWriter writer)
    {
        // The check runs before any field is written, so an oversized list throws without putting
        // a partial packet into the writer.
        if (Activities.Count > MaximumPageSize)
        {
            throw new InvalidDataException("The marketplace history page is too large.");
        }

        writer.WriteInt32(RequestId);
        writer.WriteInt32(Page);
        writer.WriteInt32(TotalActivities);
        // The count goes ahead of the entries so that Read knows how many snapshots to parse.
        writer.WriteInt32(Activities.Count);
        foreach (var activity in Activities)
        {
            activity.Write(writer);
        }
    }

    public static MarketplaceHistoryResultMessage Read(System.ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var requestId = reader.ReadInt32();
        var page = reader.ReadInt32();
        var total = reader.ReadInt32();
        var count = reader.ReadInt32();
        // Count is checked before the array is allocated, which caps the allocation at 20 entries.
        // Total must be at least count: total 5 with count 6 fails, while total 40 with count 20
        // passes.
        if (requestId < 0 || page < 0 || count < 0 || count > MaximumPageSize ||
            total < count)
        {
            throw new InvalidDataException("The marketplace history result is invalid.");
        }

        var activities = new MarketplaceActivitySnapshot[count];
        for (var i = 0; i < activities.Length; i++)
        {
            // The reader is passed by ref, so each snapshot advances the shared position for the
            // next one.
            activities[i] = MarketplaceActivitySnapshot.Read(ref reader);
        }

        reader.Complete();
        return new MarketplaceHistoryResultMessage(requestId, page, total, activities);
    }
}
