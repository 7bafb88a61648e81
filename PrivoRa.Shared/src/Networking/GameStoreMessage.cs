/*
 * Defines the binary wire formats for Game Store traffic: a request sent to the store and a state
 * reply carrying balances, item ids, a page of receipts and a completion message. Each message
 * type has a Write that emits fields through PacketWriter and a static Read that parses them from
 * a span with PacketReader. Read consumes fields in exactly the order Write emits them, so both
 * sides must change together. Read then rejects malformed or out-of-range values with
 * InvalidDataException.
 */
namespace PrivoRa.Shared.Networking;

using System;
using System.IO;

public readonly record struct GameStoreRequestMessage(
    GameStoreAction Action,
    Guid RequestId = default,
    long ItemId = 0,
    GameStoreCurrency Currency = GameStoreCurrency.GameGold,
    int Amount = 1,
    long UnitPrice = 0,
    long ReceiptId = 0,
    int Page = 0)
{
    /// <summary>
    /// Field order here is the wire layout: action byte, 16-byte id, item id, currency byte,
    /// amount, unit price, receipt id, page.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Action);
        // Guid.ToByteArray yields 16 bytes, matching the fixed ReadBytes(16) in Read.
        writer.WriteBytes(RequestId.ToByteArray());
        writer.WriteInt64(ItemId);
        writer.WriteByte((byte)Currency);
        writer.WriteInt32(Amount);
        writer.WriteInt64(UnitPrice);
        writer.WriteInt64(ReceiptId);
        writer.WriteInt32(Page);
    }

    public static GameStoreRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GameStoreRequestMessage(
            (GameStoreAction)reader.ReadByte(),
            new Guid(reader.ReadBytes(16)),
            reader.ReadInt64(),
            (GameStoreCurrency)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32());
        // All fields are parsed and Complete is called before any value is validated.
        reader.Complete();
        // Amount must be at least 1, ids and price non-negative, and page at most 1,000,000. Only
        // an action whose byte value is 0 may carry an empty RequestId.
        if (!Enum.IsDefined(message.Action) || !Enum.IsDefined(message.Currency)
            || message.Amount <= 0 || message.ItemId < 0 || message.UnitPrice < 0
            || message.ReceiptId < 0 || message.Page < 0 || message.Page > 1_000_000
            || ((byte)message.Action != 0 && message.RequestId == Guid.Empty))
            throw new InvalidDataException("Invalid Game Store request.");
        return message;
    }
}

public readonly record struct GameStoreReceiptSnapshot(
    long Id,
    long ItemId,
    string Name,
    long CreatedUtcTicks,
    GameStoreCurrency Currency,
    long UnitPrice,
    int Amount,
    int Refunded,
    int Refundable,
    bool TestTopUp);

public readonly record struct GameStoreStateMessage(
    long GameGold,
    long HuntGold,
    int HuntGoldRemainingMilliseconds,
    int Page,
    int TotalReceipts,
    System.Collections.Generic.IReadOnlyList<long> ItemIds,
    System.Collections.Generic.IReadOnlyList<GameStoreReceiptSnapshot> Receipts,
    Guid CompletedRequestId,
    string Message)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(GameGold);
        writer.WriteInt64(HuntGold);
        writer.WriteInt32(HuntGoldRemainingMilliseconds);
        writer.WriteInt32(Page);
        writer.WriteInt32(TotalReceipts);
        // Each list is length-prefixed with an Int32 count so Read knows how many entries follow.
        writer.WriteInt32(ItemIds.Count);
        foreach (var itemId in ItemIds)
            writer.WriteInt64(itemId);
        writer.WriteInt32(Receipts.Count);
        foreach (var receipt in Receipts)
        {
            writer.WriteInt64(receipt.Id);
            writer.WriteInt64(receipt.ItemId);
            writer.WriteString(receipt.Name);
            writer.WriteInt64(receipt.CreatedUtcTicks);
            writer.WriteByte((byte)receipt.Currency);
            writer.WriteInt64(receipt.UnitPrice);
            writer.WriteInt32(receipt.Amount);
            writer.WriteInt32(receipt.Refunded);
            writer.WriteInt32(receipt.Refundable);
            // TestTopUp travels as one byte, 1 or 0; Read accepts no other value.
            writer.WriteByte(receipt.TestTopUp ? (byte)1 : (byte)0);
        }
        writer.WriteBytes(CompletedRequestId.ToByteArray());
        writer.WriteString(Message);
    }

    public static GameStoreStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var gold = reader.ReadInt64();
        var huntGold = reader.ReadInt64();
        var huntMs = reader.ReadInt32();
        var page = reader.ReadInt32();
        var total = reader.ReadInt32();
        var itemCount = reader.ReadInt32();
        // Hunt gold time must lie in 1..180,000 ms. The item count is capped by the bytes left, at
        // 8 per id: with 80 bytes remaining, at most 10 ids pass. This bounds the array allocated
        // below.
        if (gold < 0 || huntGold < 0 || huntMs is < 1 or > 180_000 || page < 0 || total < 0
            || itemCount < 0 || itemCount > reader.RemainingLength / sizeof(long))
            throw new InvalidDataException("Invalid Game Store state.");
        var itemIds = new long[itemCount];
        for (var i = 0; i < itemCount; i++)
        {
            itemIds[i] = reader.ReadInt64();
            // Item ids must be strictly positive.
            if (itemIds[i] <= 0) throw new InvalidDataException("Invalid Game Store item.");
        }
        var receiptCount = reader.ReadInt32();
        // A receipt page holds at most 40 entries.
        if (receiptCount is < 0 or > 40) throw new InvalidDataException("Invalid receipt page.");
        var receipts = new GameStoreReceiptSnapshot[receiptCount];
        for (var i = 0; i < receiptCount; i++)
        {
            var receipt = new GameStoreReceiptSnapshot(
                reader.ReadInt64(),
                reader.ReadInt64(),
                reader.ReadString(256),
                reader.ReadInt64(),
                (GameStoreCurrency)reader.ReadByte(),
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                false);
            // The flag byte is read separately so values above 1 can be rejected rather than
            // silently treated as true.
            var testTopUp = reader.ReadByte();
            receipt = receipt with { TestTopUp = testTopUp == 1 };
            // Test top-up receipts may have ItemId 0; others may not. Refunded plus Refundable is
            // summed as long so large ints cannot overflow. With Amount 5, Refunded 2 and
            // Refundable 3 it passes, but Refundable 4 fails. Creation ticks must fit a DateTime.
            if (testTopUp > 1 || receipt.Id <= 0 || receipt.ItemId < 0
                || (!receipt.TestTopUp && receipt.ItemId == 0)
                || !Enum.IsDefined(receipt.Currency) || receipt.UnitPrice <= 0 || receipt.Amount <= 0
                || receipt.Refunded < 0 || receipt.Refundable < 0
                || receipt.Refunded + (long)receipt.Refundable > receipt.Amount
                || receipt.CreatedUtcTicks < 0 || receipt.CreatedUtcTicks > DateTime.MaxValue.Ticks)
                throw new InvalidDataException("Invalid Game Store receipt.");
            receipts[i] = receipt;
        }
        // The completed request id and message follow the receipts, in Write's order.
        var completedRequestId = new Guid(reader.ReadBytes(16));
        var message = reader.ReadString(512);
        reader.Complete();
        return new GameStoreStateMessage(
            gold,
            huntGold,
            huntMs,
            page,
            total,
            itemIds,
            receipts,
            completedRequestId,
            message);
    }
}
