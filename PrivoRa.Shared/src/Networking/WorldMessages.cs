/*
 * Defines two binary network messages, each with a Write that emits fields through a PacketWriter
 * and a static Read that parses the same layout from a byte span. Every list goes on the wire as
 * an Int32 count followed by its elements, so Write and Read must keep the exact same field order.
 * Read checks each count against a bound before allocating, checks identities and slots as it
 * goes, throws InvalidDataException at the first bad value, and ends with reader.Complete(). Item
 * sets and item definitions are encoded by helpers on SystemSnapshotMessage. Item stats and
 * ItemProgress are encoded by their own helpers.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// Carries item-set and item-definition changes. Each kind has a list of definitions to add or
/// replace and a list of ids to remove.
/// </summary>
public readonly record struct ItemDefinitionBatchMessage(
    IReadOnlyList<ItemSetDefinition> ItemSets,
    IReadOnlyList<long> RemovedItemSetIds,
    IReadOnlyList<ItemDefinition> Definitions,
    IReadOnlyList<long> RemovedDefinitionIds)
{
    /// <summary>
    /// Read rejects any definition or removed-definition count above this bound before it allocates
    /// the array for it.
    /// </summary>
    private const int MaximumDefinitionCount = 4096;
    /// <summary>
    /// Read applies this bound to both the item-set count and the removed item-set count.
    /// </summary>
    private const int MaximumItemSetCount = 1024;

    /// <summary>
    /// Writes four sections in a fixed order: item sets, removed item-set ids, item definitions,
    /// removed definition ids. Read consumes them in that same order.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(ItemSets.Count);
        foreach (ItemSetDefinition definition in ItemSets)
        {
            // Element bytes come from SystemSnapshotMessage.WriteItemSet, so they must stay in
            // step with the ReadItemSet call in Read.
            SystemSnapshotMessage.WriteItemSet(writer, definition);
        }

        writer.WriteInt32(RemovedItemSetIds.Count);
        foreach (long definitionId in RemovedItemSetIds)
        {
            writer.WriteInt64(definitionId);
        }

        writer.WriteInt32(Definitions.Count);
        foreach (ItemDefinition definition in Definitions)
        {
            SystemSnapshotMessage.WriteItem(writer, definition);
        }

        writer.WriteInt32(RemovedDefinitionIds.Count);
        foreach (long definitionId in RemovedDefinitionIds)
        {
            writer.WriteInt64(definitionId);
        }
    }

    /// <summary>
    /// Parses the four sections in write order. It throws InvalidDataException on a bad count, on a
    /// repeated id, or on a removal id that is not positive.
    /// </summary>
    public static ItemDefinitionBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        int itemSetCount = reader.ReadInt32();
        // Negative counts and counts above 1024 are rejected. A count of 0 yields an empty array,
        // and the loop below is skipped.
        if (itemSetCount is < 0 or > MaximumItemSetCount)
        {
            throw new InvalidDataException("The item-set batch count is invalid.");
        }

        ItemSetDefinition[] itemSets = new ItemSetDefinition[itemSetCount];
        // One identity set covers both item-set upserts and item-set removals. For example, if set
        // 7 appears in the upsert list and id 7 also appears in the removals, Add returns false on
        // the removal and Read throws.
        HashSet<long> identities = [];
        for (int index = 0; index < itemSets.Length; index++)
        {
            ItemSetDefinition definition = SystemSnapshotMessage.ReadItemSet(ref reader, false);
            if (!identities.Add(definition.Id))
            {
                throw new InvalidDataException("The item-set batch contains a duplicate identity.");
            }

            itemSets[index] = definition;
        }

        int removedItemSetCount = reader.ReadInt32();
        if (removedItemSetCount is < 0 or > MaximumItemSetCount)
        {
            throw new InvalidDataException("The removed item-set count is invalid.");
        }

        long[] removedItemSetIds = new long[removedItemSetCount];
        for (int index = 0; index < removedItemSetIds.Length; index++)
        {
            long definitionId = reader.ReadInt64();
            // Removal ids must be greater than zero and must not repeat an id seen earlier in
            // either item-set list.
            if (definitionId <= 0 || !identities.Add(definitionId))
            {
                throw new InvalidDataException("The item-set batch contains a duplicate or invalid removal.");
            }

            removedItemSetIds[index] = definitionId;
        }

        int definitionCount = reader.ReadInt32();
        if (definitionCount is < 0 or > MaximumDefinitionCount)
        {
            throw new InvalidDataException("The item-definition batch count is invalid.");
        }

        ItemDefinition[] definitions = new ItemDefinition[definitionCount];
        // Definition ids are tracked apart from item-set ids, so an item set and an item
        // definition may share the same numeric id without being treated as duplicates.
        HashSet<long> definitionIdentities = [];
        for (int index = 0; index < definitions.Length; index++)
        {
            ItemDefinition definition = SystemSnapshotMessage.ReadItem(ref reader, false, false);
            if (!definitionIdentities.Add(definition.Id))
            {
                throw new InvalidDataException("The item-definition batch contains a duplicate identity.");
            }

            definitions[index] = definition;
        }

        int removedDefinitionCount = reader.ReadInt32();
        if (removedDefinitionCount is < 0 or > MaximumDefinitionCount)
        {
            throw new InvalidDataException("The removed item-definition count is invalid.");
        }

        long[] removedDefinitionIds = new long[removedDefinitionCount];
        for (int index = 0; index < removedDefinitionIds.Length; index++)
        {
            long definitionId = reader.ReadInt64();
            // Applies the same rule as the item-set removals: a positive id that is not already
            // among the definitions or earlier removals.
            if (definitionId <= 0 || !definitionIdentities.Add(definitionId))
            {
                throw new InvalidDataException("The item-definition batch contains a duplicate or invalid removal.");
            }

            removedDefinitionIds[index] = definitionId;
        }

        // Called only after all four sections have been read.
        reader.Complete();
        return new ItemDefinitionBatchMessage(
            itemSets,
            removedItemSetIds,
            definitions,
            removedDefinitionIds);
    }
}

/// <summary>
/// Carries a character's gold, container capacities, and the items held in inventory, equipment,
/// storage, the companion bag and companion equipment.
/// </summary>
public readonly record struct InventorySnapshotMessage(
    long CharacterId,
    long Gold,
    int Capacity,
    int StorageCapacity,
    int CompanionBagCapacity,
    IReadOnlyList<InventoryItemSnapshot> Items,
    IReadOnlyList<EquipmentItemSnapshot> Equipment,
    IReadOnlyList<StorageItemSnapshot> Storage,
    IReadOnlyList<CompanionBagItemSnapshot> CompanionBag)
{
    /// <summary>
    /// Bounds the inventory, storage and companion-bag counts. Equipment and companion equipment
    /// use their own literal limits, 64 and 4.
    /// </summary>
    private const int MaximumItemCount = 4096;
    /// <summary>
    /// Sits outside the positional parameters, so it defaults to an empty array when not set. Write
    /// can then still emit a zero count for it.
    /// </summary>
    public IReadOnlyList<CompanionBagItemSnapshot> CompanionEquipment { get; init; } =
        Array.Empty<CompanionBagItemSnapshot>();

    /// <summary>
    /// Writes a header of character id, gold and three capacities, then five lists. Each entry
    /// writes id, definition id, slot, amount, durability, colour, added stats, enhancement stats,
    /// lock flag and progress, in that order.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        writer.WriteInt64(Gold);
        writer.WriteInt32(Capacity);
        writer.WriteInt32(StorageCapacity);
        writer.WriteInt32(CompanionBagCapacity);
        writer.WriteInt32(Items.Count);
        foreach (InventoryItemSnapshot item in Items)
        {
            writer.WriteInt64(item.Id);
            writer.WriteInt64(item.ItemDefinitionId);
            writer.WriteInt32(item.Slot);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
            SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
            // The lock flag is written as exactly 0 or 1, the only values ReadBoolean accepts.
            writer.WriteByte(item.IsLocked ? (byte)1 : (byte)0);
            item.Progress.Write(writer);
        }
        writer.WriteInt32(Equipment.Count);
        foreach (EquipmentItemSnapshot item in Equipment)
        {
            writer.WriteInt64(item.Id);
            writer.WriteInt64(item.ItemDefinitionId);
            // The equipment slot takes a single byte, and Read casts one byte back to
            // EquipmentSlot.
            writer.WriteByte((byte)item.Slot);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
            SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
            writer.WriteByte(item.IsLocked ? (byte)1 : (byte)0);
            item.Progress.Write(writer);
        }

        writer.WriteInt32(Storage.Count);
        foreach (StorageItemSnapshot item in Storage)
        {
            writer.WriteInt64(item.Id);
            writer.WriteInt64(item.ItemDefinitionId);
            writer.WriteInt32(item.Slot);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
            SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
            writer.WriteByte(item.IsLocked ? (byte)1 : (byte)0);
            item.Progress.Write(writer);
        }

        writer.WriteInt32(CompanionBag.Count);
        foreach (CompanionBagItemSnapshot item in CompanionBag)
        {
            writer.WriteInt64(item.Id);
            writer.WriteInt64(item.ItemDefinitionId);
            writer.WriteInt32(item.Slot);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
            SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
            writer.WriteByte(item.IsLocked ? (byte)1 : (byte)0);
            item.Progress.Write(writer);
        }

        // Companion equipment comes last, after the positional lists, matching where Read expects
        // it.
        writer.WriteInt32(CompanionEquipment.Count);
        foreach (CompanionBagItemSnapshot item in CompanionEquipment)
        {
            writer.WriteInt64(item.Id);
            writer.WriteInt64(item.ItemDefinitionId);
            writer.WriteInt32(item.Slot);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
            SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
            writer.WriteByte(item.IsLocked ? (byte)1 : (byte)0);
            item.Progress.Write(writer);
        }
    }

    /// <summary>
    /// Reads the header and the five lists in write order. It checks every entry and rejects an
    /// item id that appears anywhere else in the snapshot.
    /// </summary>
    public static InventorySnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long characterId = reader.ReadInt64();
        long gold = reader.ReadInt64();
        int capacity = reader.ReadInt32();
        int storageCapacity = reader.ReadInt32();
        int companionBagCapacity = reader.ReadInt32();
        int itemCount = reader.ReadInt32();
        // Character id must be positive, and gold and the inventory and storage capacities must be
        // non-negative. Companion-bag capacity must lie between 20 and 40 inclusive, so 19 or 41
        // throws. The inventory item count is checked here together with the header.
        if (characterId <= 0 || gold < 0 || capacity < 0 || storageCapacity < 0 ||
            companionBagCapacity is < 20 or > 40 || itemCount is < 0 or > MaximumItemCount)
        {
            throw new InvalidDataException("The inventory snapshot header is invalid.");
        }
        InventoryItemSnapshot[] items = new InventoryItemSnapshot[itemCount];
        // This id set is shared by all five lists. For example, id 12 in the inventory followed by
        // id 12 in storage fails when the storage entry is added.
        HashSet<long> itemIds = [];
        HashSet<int> inventorySlots = [];
        for (int index = 0; index < items.Length; index++)
        {
            // C# evaluates constructor arguments left to right, so the reads below consume fields
            // in the order Write emitted them.
            InventoryItemSnapshot item = new(
                reader.ReadInt64(),
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                SystemSnapshotMessage.ReadStats(ref reader),
                SystemSnapshotMessage.ReadStats(ref reader),
                ReadBoolean(ref reader),
                ItemProgress.Read(ref reader));
            // An inventory entry needs positive ids and amount, a non-negative slot and
            // durability, an id unique in the snapshot, and a slot not used by another inventory
            // entry.
            if (item.Id <= 0 || item.ItemDefinitionId <= 0 || item.Slot < 0 ||
                item.Amount <= 0 || item.CurrentDurability < 0 ||
                !itemIds.Add(item.Id) || !inventorySlots.Add(item.Slot))
            {
                throw new InvalidDataException("The inventory snapshot contains an invalid item.");
            }
            items[index] = item;
        }

        int equipmentCount = reader.ReadInt32();
        // Up to 64 equipped items are accepted.
        if (equipmentCount is < 0 or > 64)
        {
            throw new InvalidDataException("The equipment snapshot count is invalid.");
        }
        EquipmentItemSnapshot[] equipment = new EquipmentItemSnapshot[equipmentCount];
        HashSet<EquipmentSlot> equipmentSlots = [];
        for (int index = 0; index < equipment.Length; index++)
        {
            EquipmentItemSnapshot item = new(
                reader.ReadInt64(),
                reader.ReadInt64(),
                (EquipmentSlot)reader.ReadByte(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                SystemSnapshotMessage.ReadStats(ref reader),
                SystemSnapshotMessage.ReadStats(ref reader),
                ReadBoolean(ref reader),
                ItemProgress.Read(ref reader));
            // The slot must be a defined EquipmentSlot other than None, and no two equipped items
            // may share a slot.
            if (item.Id <= 0 || item.ItemDefinitionId <= 0 || item.Slot == EquipmentSlot.None ||
                !Enum.IsDefined(item.Slot) || item.Amount <= 0 || item.CurrentDurability < 0 ||
                !itemIds.Add(item.Id) || !equipmentSlots.Add(item.Slot))
            {
                throw new InvalidDataException("The equipment snapshot contains an invalid item.");
            }
            equipment[index] = item;
        }

        int storageCount = reader.ReadInt32();
        if (storageCount is < 0 or > MaximumItemCount)
        {
            throw new InvalidDataException("The storage snapshot count is invalid.");
        }
        StorageItemSnapshot[] storage = new StorageItemSnapshot[storageCount];
        HashSet<int> storageSlots = [];
        for (int index = 0; index < storage.Length; index++)
        {
            StorageItemSnapshot item = new(
                reader.ReadInt64(),
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                SystemSnapshotMessage.ReadStats(ref reader),
                SystemSnapshotMessage.ReadStats(ref reader),
                ReadBoolean(ref reader),
                ItemProgress.Read(ref reader));
            // Storage slots must fall in [0, storageCapacity). With a capacity of 10, slot 9
            // passes and slot 10 throws. A capacity of 0 makes every storage entry invalid.
            if (item.Id <= 0 || item.ItemDefinitionId <= 0 || item.Slot < 0 ||
                item.Slot >= storageCapacity || item.Amount <= 0 || item.CurrentDurability < 0 ||
                !itemIds.Add(item.Id) || !storageSlots.Add(item.Slot))
            {
                throw new InvalidDataException("The storage snapshot contains an invalid item.");
            }
            storage[index] = item;
        }

        int companionBagCount = reader.ReadInt32();
        if (companionBagCount is < 0 or > MaximumItemCount)
        {
            throw new InvalidDataException("The companion-bag snapshot count is invalid.");
        }
        CompanionBagItemSnapshot[] companionBag = new CompanionBagItemSnapshot[companionBagCount];
        HashSet<int> companionBagSlots = [];
        for (int index = 0; index < companionBag.Length; index++)
        {
            CompanionBagItemSnapshot item = new(
                reader.ReadInt64(),
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                SystemSnapshotMessage.ReadStats(ref reader),
                SystemSnapshotMessage.ReadStats(ref reader),
                ReadBoolean(ref reader),
                ItemProgress.Read(ref reader));
            // Companion-bag slots are bounded by the header's companion-bag capacity. For example,
            // with a capacity of 20, slots 0 through 19 are accepted.
            if (item.Id <= 0 || item.ItemDefinitionId <= 0 || item.Slot < 0 ||
                item.Slot >= companionBagCapacity || item.Amount <= 0 || item.CurrentDurability < 0 ||
                !itemIds.Add(item.Id) || !companionBagSlots.Add(item.Slot))
            {
                throw new InvalidDataException("The companion-bag snapshot contains an invalid item.");
            }

            companionBag[index] = item;
        }

        int companionEquipmentCount = reader.ReadInt32();
        // At most four companion-equipment entries are accepted, matching the four slots allowed
        // below.
        if (companionEquipmentCount is < 0 or > 4)
        {
            throw new InvalidDataException("The companion equipment count is invalid.");
        }

        CompanionBagItemSnapshot[] companionEquipment = new CompanionBagItemSnapshot[companionEquipmentCount];
        HashSet<int> companionEquipmentSlots = [];
        for (int index = 0; index < companionEquipment.Length; index++)
        {
            CompanionBagItemSnapshot item = new(
                reader.ReadInt64(),
                reader.ReadInt64(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                SystemSnapshotMessage.ReadStats(ref reader),
                SystemSnapshotMessage.ReadStats(ref reader),
                ReadBoolean(ref reader),
                ItemProgress.Read(ref reader));
            // Companion-equipment slots must be 0 to 3 and unique, and the item id must not appear
            // in any earlier list.
            if (item.Id <= 0 || item.ItemDefinitionId <= 0 ||
                item.Slot is < 0 or >= 4 ||
                item.Amount <= 0 || item.CurrentDurability < 0 ||
                !itemIds.Add(item.Id) || !companionEquipmentSlots.Add(item.Slot))
            {
                throw new InvalidDataException("The companion equipment contains an invalid item.");
            }

            companionEquipment[index] = item;
        }

        reader.Complete();
        // CompanionEquipment is not a positional parameter, so it is set through the object
        // initializer.
        return new InventorySnapshotMessage(
            characterId,
            gold,
            capacity,
            storageCapacity,
            companionBagCapacity,
            items,
            equipment,
            storage,
            companionBag)
        {
            CompanionEquipment = companionEquipment
        };
    }

    /// <summary>
    /// Accepts only the bytes 0 and 1 and throws on any other value, so a corrupt lock flag is
    /// rejected rather than read as true.
    /// </summary>
    private static bool ReadBoolean(ref PacketReader reader)
    {
        return reader.ReadByte() switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException("The inventory snapshot contains an invalid Boolean value.")
        };
    }
}
