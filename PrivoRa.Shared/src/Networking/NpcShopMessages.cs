/*
 * Defines the binary messages for selling items to an NPC, closing the sell view, describing a
 * shop's stock and gold, buying an item and setting a quick-buy target. Each Write sends fields
 * through PacketWriter in a fixed order, and the matching Read takes them back in that same order
 * with PacketReader, so the two methods of a type must change together. The Read methods throw
 * InvalidDataException on bad counts, non-positive ids, repeated item ids or negative values, and
 * call Complete after the last field.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct NpcSellSelection(long ItemId, int Amount);

public readonly record struct NpcSellItemsMessage(IReadOnlyList<NpcSellSelection> Items)
{
    public void Write(PacketWriter writer)
    {
        // The count comes first, then an id and an amount for each entry, which is the layout Read
        // expects.
        writer.WriteInt32(Items.Count);
        foreach (NpcSellSelection entry in Items)
        {
            writer.WriteInt64(entry.ItemId);
            writer.WriteInt32(entry.Amount);
        }
    }

    public static NpcSellItemsMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        int count = reader.ReadInt32();
        // The count must be between 1 and 4096, so an empty sell request fails, unlike shop stock,
        // which allows zero. The bound is checked before the array is allocated.
        if (count is < 1 or > 4096)
        {
            throw new InvalidDataException("The NPC sell request count is invalid.");
        }

        NpcSellSelection[] items = new NpcSellSelection[count];
        HashSet<long> itemIds = [];
        for (int index = 0; index < count; index++)
        {
            NpcSellSelection entry = new(reader.ReadInt64(), reader.ReadInt32());
            // HashSet.Add returns false for a repeated id, so listing item 5 twice fails the whole
            // request rather than merging the two amounts.
            if (entry.ItemId <= 0 || entry.Amount <= 0 || !itemIds.Add(entry.ItemId))
            {
                throw new InvalidDataException("The NPC sell request contains an invalid item.");
            }

            items[index] = entry;
        }

        reader.Complete();
        return new NpcSellItemsMessage(items);
    }
}

/// <summary>
/// Has no fields, so Write emits nothing and Read only runs Complete on the payload before
/// returning the default value.
/// </summary>
public readonly record struct NpcSellClosedMessage()
{
    public void Write(PacketWriter writer)
    {
    }

    public static NpcSellClosedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        reader.Complete();
        return default;
    }
}

public readonly record struct NpcShopStockEntry(
    long ItemId,
    bool CanQuickBuy,
    int QuickBuyTarget,
    long Price,
    int MaximumPurchaseAmount);

public readonly record struct NpcShopStateMessage(
    long ShopId,
    string Name,
    long Gold,
    IReadOnlyList<NpcShopStockEntry> Stock)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ShopId);
        writer.WriteString(Name);
        writer.WriteInt64(Gold);
        writer.WriteInt32(Stock.Count);
        foreach (NpcShopStockEntry entry in Stock)
        {
            writer.WriteInt64(entry.ItemId);
            // The flag goes out as byte 1 or 0, and Read rejects any other byte.
            writer.WriteByte(entry.CanQuickBuy ? (byte)1 : (byte)0);
            writer.WriteInt32(entry.QuickBuyTarget);
            writer.WriteInt64(entry.Price);
            writer.WriteInt32(entry.MaximumPurchaseAmount);
        }
    }

    public static NpcShopStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long shopId = reader.ReadInt64();
        string name = reader.ReadString(100);
        long gold = reader.ReadInt64();
        int stockCount = reader.ReadInt32();
        // An empty stock list is allowed, while more than 1000 entries fail before the array is
        // allocated.
        if (stockCount < 0 || stockCount > 1000)
        {
            throw new InvalidDataException("The NPC shop stock count is invalid.");
        }

        NpcShopStockEntry[] stock = new NpcShopStockEntry[stockCount];
        HashSet<long> itemIds = [];
        for (int index = 0; index < stockCount; index++)
        {
            long itemId = reader.ReadInt64();
            byte quickBuy = reader.ReadByte();
            int quickBuyTarget = reader.ReadInt32();
            long price = reader.ReadInt64();
            int maximumPurchaseAmount = reader.ReadInt32();
            // A price, quick-buy target or purchase limit of zero is accepted; only negative
            // values fail, along with a non-positive or repeated item id.
            if (itemId <= 0 || quickBuy > 1 || quickBuyTarget < 0 || price < 0 || maximumPurchaseAmount < 0 || !itemIds.Add(itemId))
            {
                throw new InvalidDataException("The NPC shop stock entry is invalid.");
            }

            stock[index] = new NpcShopStockEntry(
                itemId,
                quickBuy != 0,
                quickBuyTarget,
                price,
                maximumPurchaseAmount);
        }

        reader.Complete();
        // The header fields are checked only after every stock entry is read and Complete runs. A
        // bad stock entry therefore raises its own error first, even when the shop id is also
        // invalid.
        if (shopId <= 0 || string.IsNullOrWhiteSpace(name) || gold < 0)
        {
            throw new InvalidDataException("The NPC shop state is invalid.");
        }

        return new NpcShopStateMessage(shopId, name, gold, stock);
    }
}

public readonly record struct NpcShopBuyMessage(long ItemId, int Amount)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemId);
        writer.WriteInt32(Amount);
    }

    public static NpcShopBuyMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        NpcShopBuyMessage message = new(reader.ReadInt64(), reader.ReadInt32());
        reader.Complete();
        // The amount must be at least 1, whereas a quick-buy target may be 0.
        if (message.ItemId <= 0 || message.Amount <= 0)
        {
            throw new InvalidDataException("The NPC shop purchase request is invalid.");
        }

        return message;
    }
}

public readonly record struct NpcQuickBuyTargetMessage(long ItemId, int Target)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemId);
        writer.WriteInt32(Target);
    }

    public static NpcQuickBuyTargetMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        NpcQuickBuyTargetMessage message = new(reader.ReadInt64(), reader.ReadInt32());
        reader.Complete();
        // A target of 0 is accepted here, unlike the purchase amount.
        if (message.ItemId <= 0 || message.Target < 0)
        {
            throw new InvalidDataException("The NPC quick-buy target request is invalid.");
        }

        return message;
    }
}

public readonly record struct QuickBuyTargetSnapshotEntry(long ItemDefinitionId, int TargetAmount);
