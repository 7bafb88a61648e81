/*
 * Encodes and checks the trade messages exchanged between client and server: four serverbound
 * requests that each name a trade session, and two clientbound messages carrying the full trade
 * state or its closure. Each Write emits fields in a fixed order through PacketWriter. The
 * matching Read pulls them back in the same order with PacketReader, calls Complete, and then
 * throws InvalidDataException on out-of-range values. Because the payload carries no field tags,
 * changing the order or width of any field in Write requires the same change in Read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>Places, changes, or removes one client-proposed inventory item in a trade offer.</summary>
public readonly record struct TradeOfferItemMessage(
    long SessionId,
    int OfferSlot,
    long ItemId,
    int Amount)
{
    /// <summary>Writes this serverbound trade item offer.</summary>
    public void Write(PacketWriter writer)
    {
        // Field order and widths (Int64, Int32, Int64, Int32) must match the four reads in Read
        // exactly.
        writer.WriteInt64(SessionId);
        writer.WriteInt32(OfferSlot);
        writer.WriteInt64(ItemId);
        writer.WriteInt32(Amount);
    }

    /// <summary>Reads a serverbound trade item offer.</summary>
    public static TradeOfferItemMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new TradeOfferItemMessage(
            reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt32());
        reader.Complete();
        // An ItemId of 0 together with an Amount of 0 means the slot is being cleared. For
        // example, slot 3 with item 0 and amount 0 passes, but item 0 with amount 5 is rejected
        // because the removal exemption needs both values to be zero.
        bool removesOffer = message.ItemId == 0L && message.Amount == 0;
        // Slots run from 0 to 14, which is the same limit of 15 that TradeStateMessage applies to
        // each item list.
        if (message.SessionId <= 0L || message.OfferSlot is < 0 or >= 15
            || (!removesOffer && (message.ItemId <= 0L || message.Amount <= 0)))
        {
            throw new InvalidDataException("The trade item offer is invalid.");
        }

        return message;
    }
}

/// <summary>Replaces the complete gold amount in the client's active trade offer.</summary>
public readonly record struct TradeOfferGoldMessage(
    long SessionId,
    long Amount)
{
    /// <summary>Writes this serverbound trade gold offer.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(SessionId);
        writer.WriteInt64(Amount);
    }

    /// <summary>Reads a serverbound trade gold offer.</summary>
    public static TradeOfferGoldMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new TradeOfferGoldMessage(reader.ReadInt64(), reader.ReadInt64());
        reader.Complete();
        // Zero is accepted, so sending Amount 0 removes all gold from the offer; only negative
        // amounts are rejected.
        if (message.SessionId <= 0L || message.Amount < 0L)
        {
            throw new InvalidDataException("The trade gold offer is invalid.");
        }

        return message;
    }
}

/// <summary>Signals that a participant has reviewed the current offers and is ready.</summary>
public readonly record struct TradeConfirmMessage(long SessionId)
{
    /// <summary>Writes this serverbound trade confirmation request.</summary>
    public void Write(PacketWriter writer) => writer.WriteInt64(SessionId);

    /// <summary>Reads a serverbound trade confirmation request.</summary>
    public static TradeConfirmMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new TradeConfirmMessage(reader.ReadInt64());
        reader.Complete();
        // The session id is the whole payload and must be positive.
        if (message.SessionId <= 0L)
        {
            throw new InvalidDataException("The trade confirmation is invalid.");
        }

        return message;
    }
}

/// <summary>Cancels the client's active trade.</summary>
public readonly record struct TradeCloseMessage(long SessionId)
{
    /// <summary>Writes this serverbound trade cancellation request.</summary>
    public void Write(PacketWriter writer) => writer.WriteInt64(SessionId);

    /// <summary>Reads a serverbound trade cancellation request.</summary>
    public static TradeCloseMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new TradeCloseMessage(reader.ReadInt64());
        reader.Complete();
        if (message.SessionId <= 0L)
        {
            throw new InvalidDataException("The trade close request is invalid.");
        }

        return message;
    }
}

/// <summary>The authoritative trade state sent only to its two participants.</summary>
public readonly record struct TradeStateMessage(
    long SessionId,
    string PartnerName,
    IReadOnlyList<TradeOfferItemSnapshot> SelfItems,
    IReadOnlyList<TradeOfferItemSnapshot> PartnerItems,
    long SelfGold,
    long PartnerGold,
    bool SelfConfirmed,
    bool PartnerConfirmed)
{
    /// <summary>Writes this clientbound trade state.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(SessionId);
        writer.WriteString(PartnerName);
        WriteItems(writer, SelfItems);
        WriteItems(writer, PartnerItems);
        writer.WriteInt64(SelfGold);
        writer.WriteInt64(PartnerGold);
        // Each flag is written as exactly 1 or 0, and Read rejects any other byte value.
        writer.WriteByte(SelfConfirmed ? (byte)1 : (byte)0);
        writer.WriteByte(PartnerConfirmed ? (byte)1 : (byte)0);
    }

    /// <summary>Reads a clientbound trade state.</summary>
    public static TradeStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        long sessionId = reader.ReadInt64();
        // ReadString is given 80 as its limit; names that are empty or only whitespace pass this
        // read but are rejected by the check below.
        string partnerName = reader.ReadString(80);
        // The reader is passed by ref so that the reads inside ReadItems move this reader forward
        // before the gold and flag fields are read.
        var selfItems = ReadItems(ref reader);
        var partnerItems = ReadItems(ref reader);
        long selfGold = reader.ReadInt64();
        long partnerGold = reader.ReadInt64();
        byte selfConfirmed = reader.ReadByte();
        byte partnerConfirmed = reader.ReadByte();
        reader.Complete();
        // These checks run only after every field has been read and Complete has been called; a
        // bad item list has already thrown inside ReadItems.
        if (sessionId <= 0L || string.IsNullOrWhiteSpace(partnerName) || selfGold < 0L || partnerGold < 0L
            || selfConfirmed > 1 || partnerConfirmed > 1)
        {
            throw new InvalidDataException("The trade state is invalid.");
        }

        return new TradeStateMessage(sessionId, partnerName, selfItems, partnerItems,
            selfGold, partnerGold, selfConfirmed != 0, partnerConfirmed != 0);
    }

    private static void WriteItems(PacketWriter writer, IReadOnlyList<TradeOfferItemSnapshot> items)
    {
        // The cap of 15 matches the count limit in ReadItems, so Write refuses a list the receiver
        // would reject. The list is encoded as an Int32 count followed by each snapshot.
        if (items.Count > 15)
        {
            throw new InvalidDataException("The trade offer contains too many items.");
        }

        writer.WriteInt32(items.Count);
        foreach (var item in items)
        {
            item.Write(writer);
        }
    }

    private static TradeOfferItemSnapshot[] ReadItems(ref PacketReader reader)
    {
        int count = reader.ReadInt32();
        // The count is checked before the array is allocated, so a negative or oversized count
        // never reaches the allocation.
        if (count is < 0 or > 15)
        {
            throw new InvalidDataException("The trade offer count is invalid.");
        }

        var items = new TradeOfferItemSnapshot[count];
        // HashSet.Add returns false for a value already present, so duplicates are caught. For
        // example, if two snapshots both use slot 2, the second Add fails and the whole list is
        // rejected; repeated item ids are caught the same way.
        var offerSlots = new HashSet<int>();
        var itemIds = new HashSet<long>();
        for (int index = 0; index < items.Length; index++)
        {
            var item = TradeOfferItemSnapshot.Read(ref reader);
            if (item.OfferSlot is < 0 or >= 15 || item.Id <= 0L
                || item.ItemDefinitionId <= 0L || item.Amount <= 0 || item.CurrentDurability < 0
                || !offerSlots.Add(item.OfferSlot) || !itemIds.Add(item.Id))
            {
                throw new InvalidDataException("The trade offer contains an invalid item.");
            }

            items[index] = item;
        }

        return items;
    }
}

/// <summary>Notifies the authorized participants that their trade session has closed.</summary>
public readonly record struct TradeClosedMessage(long SessionId, TradeCloseReason Reason)
{
    /// <summary>Writes this clientbound trade closure notification.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(SessionId);
        // The reason is sent as a single byte cast from the enum.
        writer.WriteByte((byte)Reason);
    }

    /// <summary>Reads a clientbound trade closure notification.</summary>
    public static TradeClosedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // The byte is cast to TradeCloseReason without a check here; Enum.IsDefined below rejects
        // any value that has no named member.
        var message = new TradeClosedMessage(reader.ReadInt64(), (TradeCloseReason)reader.ReadByte());
        reader.Complete();
        if (message.SessionId <= 0L || !Enum.IsDefined(message.Reason))
        {
            throw new InvalidDataException("The trade closure is invalid.");
        }

        return message;
    }
}
