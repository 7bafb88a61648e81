/*
 * Defines the wire format for the NPC repair and sell screens. Each message's Write puts its
 * fields on a PacketWriter in a fixed order, and its static Read parses the same order back from a
 * byte span, so the two must be changed together. Read checks each header and item as it goes and
 * throws InvalidDataException on the first bad value. It calls Complete on the reader after the
 * last field. Write does no checking, so Read can reject a message that Write produced.
 */
using System.Buffers;

namespace PrivoRa.Shared.Networking;

public readonly record struct NpcRepairItemEntry(
    long ItemId,
    ItemOwnerType OwnerType,
    int CurrentDurability,
    long Cost);

/// <summary>
/// Layout is gold (8 bytes), item count (4 bytes), then 21 bytes per item: id 8, owner 1,
/// durability 4, cost 8. For example, two items take 8 + 4 + 42 = 54 bytes.
/// </summary>
public readonly record struct NpcRepairStateMessage(long Gold, IReadOnlyList<NpcRepairItemEntry> Items)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Gold);
        writer.WriteInt32(Items.Count);
        foreach (NpcRepairItemEntry item in Items)
        {
            writer.WriteInt64(item.ItemId);
            writer.WriteByte((byte)item.OwnerType);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt64(item.Cost);
        }
    }

    public static NpcRepairStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long gold = reader.ReadInt64();
        int count = reader.ReadInt32();
        // The header is checked before the array is allocated, so the 2048 cap bounds memory. A
        // count of zero is allowed here, so an empty repair list is valid.
        if (gold < 0 || count is < 0 or > 2048)
        {
            throw new InvalidDataException("The NPC repair state header is invalid.");
        }

        NpcRepairItemEntry[] items = new NpcRepairItemEntry[count];
        // Duplicates are found by ItemId alone. The same id under two different owner types
        // rejects the whole message.
        HashSet<long> seen = [];
        for (int index = 0; index < count; index++)
        {
            long itemId = reader.ReadInt64();
            ItemOwnerType ownerType = (ItemOwnerType)reader.ReadByte();
            int currentDurability = reader.ReadInt32();
            long cost = reader.ReadInt64();
            // Only the three listed owner types are accepted. Cost may be zero, but not negative.
            if (itemId <= 0
                || ownerType is not (ItemOwnerType.CharacterInventory or ItemOwnerType.CharacterEquipment or ItemOwnerType.CompanionBag)
                || currentDurability < 0
                || cost < 0
                || !seen.Add(itemId))
            {
                throw new InvalidDataException("The NPC repair state contains an invalid item.");
            }

            items[index] = new NpcRepairItemEntry(itemId, ownerType, currentDurability, cost);
        }

        reader.Complete();
        return new NpcRepairStateMessage(gold, items);
    }
}

public readonly record struct NpcRepairSelection(long ItemId, ItemOwnerType OwnerType);

public readonly record struct NpcRepairItemsMessage(IReadOnlyList<NpcRepairSelection> Items)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Items.Count);
        foreach (NpcRepairSelection item in Items)
        {
            writer.WriteInt64(item.ItemId);
            writer.WriteByte((byte)item.OwnerType);
        }
    }

    public static NpcRepairItemsMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        int count = reader.ReadInt32();
        // A repair request must select at least one item, so a count of zero is rejected, unlike
        // in the state message.
        if (count is < 1 or > 2048)
        {
            throw new InvalidDataException("The NPC repair request header is invalid.");
        }

        NpcRepairSelection[] items = new NpcRepairSelection[count];
        HashSet<long> seen = [];
        for (int index = 0; index < count; index++)
        {
            NpcRepairSelection item = new(reader.ReadInt64(), (ItemOwnerType)reader.ReadByte());
            if (item.ItemId <= 0
                || item.OwnerType is not (ItemOwnerType.CharacterInventory or ItemOwnerType.CharacterEquipment or ItemOwnerType.CompanionBag)
                || !seen.Add(item.ItemId))
            {
                throw new InvalidDataException("The NPC repair request contains an invalid item.");
            }

            items[index] = item;
        }

        reader.Complete();
        return new NpcRepairItemsMessage(items);
    }
}

/// <summary>
/// This message has no fields. Write emits nothing, and Read reads nothing before calling Complete,
/// then returns the default value.
/// </summary>
public readonly record struct NpcRepairClosedMessage
{
    public void Write(PacketWriter writer)
    {
    }

    public static NpcRepairClosedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        reader.Complete();
        return default;
    }
}

public readonly record struct NpcSellItemEntry(
    long ItemId,
    long Price,
    QuickSellMode QuickSellMode,
    int QuickBuyTarget);

/// <summary>
/// The filter block comes between gold and the item count. ItemFilterStateMessage.WriteFilters and
/// ReadFilters must stay in matching order.
/// </summary>
public readonly record struct NpcSellStateMessage(
    long Gold,
    long QuickSellFilterId,
    IReadOnlyList<ItemFilterSummary> QuickSellFilters,
    IReadOnlyList<NpcSellItemEntry> Items)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Gold);
        ItemFilterStateMessage.WriteFilters(writer, QuickSellFilterId, QuickSellFilters);
        writer.WriteInt32(Items.Count);
        foreach (NpcSellItemEntry item in Items)
        {
            writer.WriteInt64(item.ItemId);
            writer.WriteInt64(item.Price);
            writer.WriteByte((byte)item.QuickSellMode);
            writer.WriteInt32(item.QuickBuyTarget);
        }
    }

    public static NpcSellStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long gold = reader.ReadInt64();
        (long QuickSellFilterId, ItemFilterSummary[] QuickSellFilters) filters =
            ItemFilterStateMessage.ReadFilters(ref reader, "Quick Sell");
        int count = reader.ReadInt32();
        // Gold and count are checked only after the filter block has been parsed. The cap here is
        // 4096, twice the repair limit.
        if (gold < 0 || count is < 0 or > 4096)
        {
            throw new InvalidDataException("The NPC sell state header is invalid.");
        }

        NpcSellItemEntry[] items = new NpcSellItemEntry[count];
        HashSet<long> seen = [];
        for (int index = 0; index < count; index++)
        {
            NpcSellItemEntry item = new(
                reader.ReadInt64(),
                reader.ReadInt64(),
                (QuickSellMode)reader.ReadByte(),
                reader.ReadInt32());
            // Price must be strictly positive, whereas repair cost may be zero. Enum.IsDefined
            // rejects any byte that is not a named QuickSellMode value.
            if (item.ItemId <= 0
                || item.Price <= 0
                || !Enum.IsDefined(item.QuickSellMode)
                || item.QuickBuyTarget < 0
                || !seen.Add(item.ItemId))
            {
                throw new InvalidDataException("The NPC sell state contains an invalid item.");
            }
            items[index] = item;
        }

        reader.Complete();
        return new NpcSellStateMessage(gold, filters.QuickSellFilterId, filters.QuickSellFilters, items);
    }
}
