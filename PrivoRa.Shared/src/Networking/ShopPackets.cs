/*
 * Encodes and decodes the shop messages that go over the network: quick-buy target snapshots, an
 * empty quick-buy request, a priced preview, a confirmation, an empty shop-closed notice and a
 * town-work action. Each Write sends its fields in a fixed order through PacketWriter, and the
 * matching Read takes them back in the same order from a byte span with PacketReader, so the two
 * methods must change together. The Read methods that carry fields reject bad values with
 * InvalidDataException, and every Read calls Complete after its last field.
 */
namespace PrivoRa.Shared.Networking;

using System;
using System.Collections.Generic;
using System.IO;

public readonly record struct QuickBuyTargetsSnapshotMessage(IReadOnlyList<QuickBuyTargetSnapshotEntry> Targets)
{
    /// <summary>
    /// This bounds the count before the array is allocated, so a large count on the wire cannot
    /// size a huge array. The preview and confirmation messages use the same 1000 limit as a
    /// literal.
    /// </summary>
    private const int MaximumTargets = 1000;

    /// <summary>
    /// The layout is an Int32 count, then for each target an Int64 item id and an Int32 amount.
    /// Write does not check the values; only Read does.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Targets.Count);
        foreach (var target in Targets)
        {
            writer.WriteInt64(target.ItemDefinitionId);
            writer.WriteInt32(target.TargetAmount);
        }
    }

    public static QuickBuyTargetsSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        int count = reader.ReadInt32();
        // A count of zero passes here and gives an empty snapshot, unlike the confirmation, which
        // needs at least one item.
        if (count is < 0 or > MaximumTargets)
            throw new InvalidDataException("The quick-buy target count is invalid.");

        var targets = new QuickBuyTargetSnapshotEntry[count];
        // HashSet.Add returns false for an id it has already seen, so duplicates are rejected in
        // the same pass as the range checks.
        var itemIds = new HashSet<long>();
        for (int i = 0; i < count; i++)
        {
            // C# evaluates arguments left to right, so the id is read before the amount, matching
            // the order Write uses.
            var target = new QuickBuyTargetSnapshotEntry(reader.ReadInt64(), reader.ReadInt32());
            if (target.ItemDefinitionId <= 0 || target.TargetAmount <= 0 || !itemIds.Add(target.ItemDefinitionId))
                throw new InvalidDataException("The quick-buy target entry is invalid.");
            targets[i] = target;
        }

        reader.Complete();
        return new QuickBuyTargetsSnapshotMessage(targets);
    }
}

public readonly record struct NpcQuickBuyMessage
{
    /// <summary>
    /// The message has no fields, so it writes nothing, and Read only calls Complete on the empty
    /// payload.
    /// </summary>
    public void Write(PacketWriter writer) { }

    public static NpcQuickBuyMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        reader.Complete();
        return new NpcQuickBuyMessage();
    }
}

public readonly record struct NpcQuickBuyPreviewEntry(long ItemId, int Amount, long UnitPrice, long Total);

public readonly record struct NpcQuickBuyPreviewMessage(long ShopId, long Gold, IReadOnlyList<NpcQuickBuyPreviewEntry> Items, long Total)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ShopId);
        writer.WriteInt64(Gold);
        writer.WriteInt32(Items.Count);
        foreach (var item in Items)
        {
            writer.WriteInt64(item.ItemId);
            writer.WriteInt32(item.Amount);
            writer.WriteInt64(item.UnitPrice);
            writer.WriteInt64(item.Total);
        }
        writer.WriteInt64(Total);
    }

    public static NpcQuickBuyPreviewMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        long shopId = reader.ReadInt64();
        long gold = reader.ReadInt64();
        int count = reader.ReadInt32();
        // Zero gold is allowed, but the shop id must be positive and the item count must be from 0
        // to 1000.
        if (shopId <= 0 || gold < 0 || count is < 0 or > 1000)
            throw new InvalidDataException("The NPC quick-buy preview header is invalid.");

        var items = new NpcQuickBuyPreviewEntry[count];
        var itemIds = new HashSet<long>();
        long calculatedTotal = 0;
        for (int i = 0; i < count; i++)
        {
            var item = new NpcQuickBuyPreviewEntry(
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadInt64(),
                reader.ReadInt64());
            // Each line's Total must equal UnitPrice times Amount, for example 25 times 4 requires
            // 100. The checked multiplication throws OverflowException instead of wrapping around.
            if (item.ItemId <= 0 || item.Amount <= 0 || item.UnitPrice < 0 ||
                item.Total != checked(item.UnitPrice * item.Amount) ||
                !itemIds.Add(item.ItemId))
                throw new InvalidDataException("The NPC quick-buy preview contains an invalid item.");
            // The running sum is also checked, so an overflow throws OverflowException rather than
            // InvalidDataException.
            calculatedTotal = checked(calculatedTotal + item.Total);
            items[i] = item;
        }

        long total = reader.ReadInt64();
        reader.Complete();
        // The total comes after the items and must equal their sum and must not exceed Gold. For
        // example, lines of 100 and 50 need a total of 150, which is rejected when Gold is 120.
        if (total != calculatedTotal || total > gold)
            throw new InvalidDataException("The NPC quick-buy preview total is invalid.");
        return new NpcQuickBuyPreviewMessage(shopId, gold, items, total);
    }
}

public readonly record struct NpcQuickBuyConfirmEntry(long ItemId, int Amount, long UnitPrice);

public readonly record struct NpcQuickBuyConfirmMessage(long ShopId, IReadOnlyList<NpcQuickBuyConfirmEntry> Items)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ShopId);
        writer.WriteInt32(Items.Count);
        foreach (var item in Items)
        {
            writer.WriteInt64(item.ItemId);
            writer.WriteInt32(item.Amount);
            writer.WriteInt64(item.UnitPrice);
        }
    }

    public static NpcQuickBuyConfirmMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        long shopId = reader.ReadInt64();
        int count = reader.ReadInt32();
        // At least one item is required, and the message carries only unit prices, with no line
        // totals or overall total.
        if (shopId <= 0 || count is < 1 or > 1000)
            throw new InvalidDataException("The NPC quick-buy confirmation header is invalid.");

        var items = new NpcQuickBuyConfirmEntry[count];
        var itemIds = new HashSet<long>();
        for (int i = 0; i < count; i++)
        {
            var item = new NpcQuickBuyConfirmEntry(reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt64());
            if (item.ItemId <= 0 || item.Amount <= 0 || item.UnitPrice < 0 || !itemIds.Add(item.ItemId))
                throw new InvalidDataException("The NPC quick-buy confirmation contains an invalid item.");
            items[i] = item;
        }

        reader.Complete();
        return new NpcQuickBuyConfirmMessage(shopId, items);
    }
}

public readonly record struct NpcShopClosedMessage
{
    public void Write(PacketWriter writer) { }

    public static NpcShopClosedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        reader.Complete();
        return new NpcShopClosedMessage();
    }
}

public readonly record struct NpcTownWorkActionMessage(long ObjectId, NpcTownWorkAction Action)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        // The action is written as a single byte. Read casts that byte back and uses
        // Enum.IsDefined to reject bytes that have no named value.
        writer.WriteByte((byte)Action);
    }

    public static NpcTownWorkActionMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        long objectId = reader.ReadInt64();
        var action = (NpcTownWorkAction)reader.ReadByte();
        reader.Complete();
        if (objectId <= 0 || !Enum.IsDefined(action))
            throw new InvalidDataException("The NPC town-work action is invalid.");
        return new NpcTownWorkActionMessage(objectId, action);
    }
}
