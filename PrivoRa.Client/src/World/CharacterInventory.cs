using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

/// <summary>
/// Communicates with the equipment layer without depending on the equipment system.
/// </summary>
internal interface IEquipmentView
{
    /// <summary>Attempts to retrieve an equipment item for the supplied slot.</summary>
    bool TryGetEquipment(EquipmentSlot slot, out EquipmentItemSnapshot item);

    /// <summary>Attempts to retrieve an equipment item by the supplied identifier.</summary>
    bool TryGetEquipment(long itemId, out EquipmentItemSnapshot item);

    /// <summary>Attempts to retrieve an inventory-bound transfer snapshot by identifier.</summary>
    bool TryGetCarriedInventorySnapshot(long itemId, out InventoryItemSnapshot item);

    ItemDefinition GetDefinition(long definitionId);

    bool TryGetDefinition(long definitionId, out ItemDefinition definition);
}

internal sealed class CharacterInventory : IEquipmentView
{
    private readonly Dictionary<long, InventoryItemSnapshot> _items = [];
    private readonly Dictionary<long, EquipmentItemSnapshot> _equipment = [];
    private readonly Dictionary<long, StorageItemSnapshot> _storage = [];
    private readonly Dictionary<long, StorageItemSnapshot> _guildStorage = [];
    private readonly Dictionary<long, CompanionBagItemSnapshot> _companionBag = [];
    private readonly Dictionary<long, CompanionBagItemSnapshot> _companionEquipment = [];
    private readonly Dictionary<long, ItemSetDefinition> _itemSets = [];
    private readonly Dictionary<long, ItemDefinition> _definitions = [];
    private readonly long[] _beltShortcuts = new long[10];

    /// <summary>Replaces the selected item's progress without reshuffling the replicated snapshot order.</summary>
    public void ApplyItemProgress(long itemId, ItemProgress progress)
    {
        // Progress may only target equipped items. Carried or stored copies are rejected.
        if (!_equipment.TryGetValue(itemId, out var item))
        {
            throw new InvalidDataException("Weapon progress references unequipped equipment.");
        }
        // The value is replaced under the same key in place, so the dictionary's enumeration order
        // stays as replicated.
        _equipment[itemId] = item with { Progress = progress };
    }

    /// <summary>Gets the character identifier associated with the snapshot.</summary>
    public long CharacterId { get; private set; }

    /// <summary>Gets the current gold balance.</summary>
    public long Gold { get; private set; }

    /// <summary>Gets the authoritative maximum item count available to the character.</summary>
    public int Capacity { get; private set; }

    /// <summary>Gets the authoritative maximum storage item count available to the character.</summary>
    public int StorageCapacity { get; private set; }

    /// <summary>Gets the authoritative companion-bag capacity.</summary>
    public int CompanionBagCapacity { get; private set; }

    /// <summary>Gets a counter that changes whenever the snapshot is replaced.</summary>
    public long Revision { get; private set; }

    /// <summary>Gets how many authoritative inventory snapshots have been accepted.</summary>
    public long SnapshotRevision { get; private set; }

    /// <summary>Gets the carried items.</summary>
    public IReadOnlyCollection<InventoryItemSnapshot> Items => _items.Values;

    /// <summary>Gets the equipped items.</summary>
    public IReadOnlyCollection<EquipmentItemSnapshot> Equipment => _equipment.Values;

    /// <summary>Gets character-bound storage items.</summary>
    public IReadOnlyCollection<StorageItemSnapshot> Storage => _storage.Values;

    /// <summary>Gets guild-bound storage items.</summary>
    public IReadOnlyCollection<StorageItemSnapshot> GuildStorage => _guildStorage.Values;

    /// <summary>Gets Companion bag items.</summary>
    public IReadOnlyCollection<CompanionBagItemSnapshot> CompanionBag => _companionBag.Values;

    /// <summary>Gets equipped Companion gear.</summary>
    public IReadOnlyCollection<CompanionBagItemSnapshot> CompanionEquipment => _companionEquipment.Values;

    /// <summary>Gets all player-carried item instances.</summary>
    public IEnumerable<InventoryItemSnapshot> CarriedItems => _items.Values
        .Concat(_companionBag.Values.Select(ToInventorySnapshot));

    /// <summary>Gets the replicated item definitions.</summary>
    public IReadOnlyCollection<ItemDefinition> Definitions => _definitions.Values;

    /// <summary>Gets account-owned belt slots in player-chosen carousel order.</summary>
    public IReadOnlyList<long> BeltShortcuts => _beltShortcuts;

    /// <summary>Gets which belt projection the authoritative server returned.</summary>
    public MirProfile BeltProfile { get; private set; }

    /// <summary>Gets unused inventory slots.</summary>
    public int FreeSlots => Math.Max(0, Capacity - _items.Values.Count(item => item.Slot < Capacity));

    /// <summary>Gets unused companion-bag slots.</summary>
    public int CompanionBagFreeSlots => Math.Max(0, CompanionBagCapacity - _companionBag.Count);

    /// <summary>Applies incrementally replicated item definitions.</summary>
    public void Apply(ItemDefinitionBatchMessage message)
    {
        // Removals run before additions in each batch, so an id that is both removed and sent in
        // the same batch ends up present.
        foreach (var itemSetId in message.RemovedItemSetIds)
        {
            _itemSets.Remove(itemSetId);
        }
        foreach (var set in message.ItemSets)
        {
            _itemSets[set.Id] = set;
        }
        foreach (var definitionId in message.RemovedDefinitionIds)
        {
            _definitions.Remove(definitionId);
        }
        foreach (var definition in message.Definitions)
        {
            _definitions[definition.Id] = definition;
        }
    }

    /// <summary>Finds an authoritative atomic set description.</summary>
    public ItemSetDefinition? FindItemSet(long itemSetId)
    {
        return _itemSets.TryGetValue(itemSetId, out var set) ? set : null;
    }

    /// <summary>Replaces all carried items and equipment from an authoritative snapshot.</summary>
    public void Replace(InventorySnapshotMessage snapshot)
    {
        // Every reference is checked before any state changes, so a snapshot that fails leaves the
        // previous inventory, gold and capacities untouched.
        foreach (var item in snapshot.Items)
        {
            if (!_definitions.ContainsKey(item.ItemDefinitionId))
            {
                throw new InvalidDataException("The inventory snapshot references an unsubscribed item definition.");
            }
        }
        foreach (var item in snapshot.Equipment)
        {
            if (!_definitions.ContainsKey(item.ItemDefinitionId))
            {
                throw new InvalidDataException("The equipment snapshot references an unsubscribed item definition.");
            }
        }
        foreach (var item in snapshot.Storage)
        {
            if (!_definitions.ContainsKey(item.ItemDefinitionId))
            {
                throw new InvalidDataException("The storage snapshot references an unsubscribed item definition.");
            }
        }
        foreach (var item in snapshot.CompanionBag.Concat(snapshot.CompanionEquipment))
        {
            if (!_definitions.ContainsKey(item.ItemDefinitionId))
            {
                throw new InvalidDataException("The companion-bag snapshot references an unsubscribed item definition.");
            }
        }
        CharacterId = snapshot.CharacterId;
        Gold = snapshot.Gold;
        Capacity = snapshot.Capacity;
        StorageCapacity = snapshot.StorageCapacity;
        CompanionBagCapacity = snapshot.CompanionBagCapacity;
        _items.Clear();
        _equipment.Clear();
        _storage.Clear();
        _companionBag.Clear();
        _companionEquipment.Clear();
        // Dictionary.Add throws on a duplicate item id, and this happens after the collections
        // were cleared. A snapshot with duplicate ids therefore leaves the collections partly
        // filled.
        foreach (var item in snapshot.Items)
        {
            _items.Add(item.Id, item);
        }
        foreach (var item in snapshot.Equipment)
        {
            _equipment.Add(item.Id, item);
        }
        foreach (var item in snapshot.Storage)
        {
            _storage.Add(item.Id, item);
        }
        foreach (var item in snapshot.CompanionBag)
        {
            _companionBag.Add(item.Id, item);
        }
        foreach (var item in snapshot.CompanionEquipment)
        {
            _companionEquipment.Add(item.Id, item);
        }
        // Both counters move together here. Guild storage changes move only Revision, so
        // SnapshotRevision counts full snapshots alone.
        SnapshotRevision++;
        Revision++;
    }

    /// <summary>Replaces the guild club storage snapshot.</summary>
    public void Apply(GuildStorageStateMessage state)
    {
        // Guild items are added without checking their definitions, unlike the character snapshot.
        // Duplicate ids throw after the clear.
        _guildStorage.Clear();
        foreach (var item in state.Items)
        {
            _guildStorage.Add(item.Id, item);
        }
        Revision++;
    }

    /// <summary>Releases sharing-dependent item identifiers after membership changes.</summary>
    public void ClearGuildStorage()
    {
        // Returning early keeps Revision unchanged when there was nothing to release.
        if (_guildStorage.Count == 0)
        {
            return;
        }
        _guildStorage.Clear();
        Revision++;
    }

    /// <summary>Applies the authoritative account-scoped chosen belt for this session.</summary>
    public void Apply(BeltShortcutSnapshotMessage snapshot)
    {
        // Zero marks an empty belt slot and is skipped. Every other id must be known, usable by
        // the snapshot's profile and allowed on the belt, or nothing is applied.
        foreach (var definitionId in snapshot.ItemDefinitionIds.Where(value => value != 0))
        {
            if (!_definitions.TryGetValue(definitionId, out var definition)
                || !ItemProfileRules.IsUsableBy(definition, snapshot.Profile)
                || !ItemUseRules.CanAssignToBelt(definition))
            {
                throw new InvalidDataException(
                    "The belt snapshot references an unavailable item definition.");
            }
        }
        // Unlike the other replacements, the belt does not change Revision.
        BeltProfile = snapshot.Profile;
        // The copy reads exactly ten entries. A snapshot carrying fewer than ten ids throws
        // partway through, after BeltProfile has already been changed, and any entries past ten
        // are ignored.
        for (var slot = 0; slot < _beltShortcuts.Length; slot++)
        {
            _beltShortcuts[slot] = snapshot.ItemDefinitionIds[slot];
        }
    }

    /// <summary>Attempts to retrieve an inventory item for the supplied slot.</summary>
    public bool TryGetItem(int slot, out InventoryItemSnapshot item)
    {
        // This is a linear scan. If two items share a slot, the first one found in dictionary
        // order is returned.
        foreach (var inventoryItem in _items.Values)
        {
            if (inventoryItem.Slot == slot)
            {
                item = inventoryItem;
                return true;
            }
        }
        item = default;
        return false;
    }

    /// <summary>Attempts to retrieve an inventory item by the supplied identifier.</summary>
    public bool TryGetItem(long itemId, out InventoryItemSnapshot item)
    {
        return _items.TryGetValue(itemId, out item);
    }

    /// <summary>Retrieves an item definition.</summary>
    public ItemDefinition GetDefinition(long definitionId)
    {
        return _definitions[definitionId];
    }

    /// <summary>Attempts to retrieve an item definition.</summary>
    public bool TryGetDefinition(long definitionId, out ItemDefinition definition)
    {
        return _definitions.TryGetValue(definitionId, out definition);
    }

    /// <summary>Gets the total number of inventory definition units carried.</summary>
    public int GetInventoryAmount(long definitionId)
    {
        // Only the main inventory is summed. Companion bag units are not counted.
        return _items.Values.Where(item => item.ItemDefinitionId == definitionId).Sum(item => item.Amount);
    }

    /// <summary>Reports whether an entire harvest manifest item fits in current vacancy.</summary>
    public bool CanGain(HarvestManifestItem item)
    {
        // The definition indexer throws if the manifest names a definition that has not been
        // replicated. The same holds for the floor check below.
        return CanGain(_definitions[item.ItemDefinitionId], item.Amount,
            candidate => IsMatch(candidate, item));
    }

    /// <summary>Reports whether a floor item can be taken without exceeding stacks or total slots.</summary>
    public bool CanGainFloorItem(long itemDefinitionId, int amount)
    {
        return CanGain(_definitions[itemDefinitionId], amount,
            candidate => candidate.ItemDefinitionId == itemDefinitionId);
    }

    private bool CanGain(ItemDefinition definition, int amount,
        Func<InventoryItemSnapshot, bool> isMatch)
    {
        // A stack already above StackSize adds negative vacancy, which lowers the total instead of
        // being clamped at zero.
        var existingStackVacancy = _items.Values.Where(isMatch)
            .Sum(candidate => (long)definition.StackSize - candidate.Amount);
        // Vacancy is counted in long, so StackSize times FreeSlots cannot overflow int. Example:
        // stack 20, two matching stacks of 15 and 18, three free slots gives 5 + 2 + 60 = 67 units
        // that fit.
        return existingStackVacancy + (long)FreeSlots * definition.StackSize >= amount;
    }

    /// <summary>Attempts to retrieve an account belt shortcut definition.</summary>
    public bool TryGetBeltDefinition(int slot, out ItemDefinition definition)
    {
        // Slot validity is checked first, so the array is only indexed for slots the rules accept.
        // A zero entry reports no shortcut.
        if (!BeltShortcutRules.IsValidSlot(slot) || _beltShortcuts[slot] == 0)
        {
            definition = default;
            return false;
        }
        // The indexer throws if the definition was removed by a later definition batch after the
        // belt was applied.
        definition = _definitions[_beltShortcuts[slot]];
        return true;
    }

    /// <summary>
    /// Harvest stacking also needs durability, colour and added stats to match. Floor pickups
    /// compare the definition only.
    /// </summary>
    private static bool IsMatch(InventoryItemSnapshot candidate, HarvestManifestItem item)
    {
        return candidate.ItemDefinitionId == item.ItemDefinitionId
            && candidate.CurrentDurability == item.CurrentDurability
            && candidate.Colour == item.Colour
            && candidate.AddedStats.Equals(item.AddedStats);
    }

    /// <inheritdoc/>
    public bool TryGetEquipment(EquipmentSlot slot, out EquipmentItemSnapshot item)
    {
        foreach (var equipmentItem in _equipment.Values)
        {
            if (equipmentItem.Slot == slot)
            {
                item = equipmentItem;
                return true;
            }
        }
        item = default;
        return false;
    }

    /// <inheritdoc/>
    public bool TryGetEquipment(long itemId, out EquipmentItemSnapshot item)
    {
        return _equipment.TryGetValue(itemId, out item);
    }

    /// <summary>Attempts to retrieve guild storage by physical slot.</summary>
    public bool TryGetGuildStorage(int slot, out StorageItemSnapshot item)
    {
        foreach (var gear in _guildStorage.Values)
        {
            if (gear.Slot == slot)
            {
                item = gear;
                return true;
            }
        }
        item = default;
        return false;
    }

    /// <summary>Attempts to retrieve guild storage by its persisted item identifier.</summary>
    public bool TryGetGuildStorage(long itemId, out StorageItemSnapshot item)
    {
        return _guildStorage.TryGetValue(itemId, out item);
    }

    /// <summary>Attempts to retrieve storage by physical slot.</summary>
    public bool TryGetStorage(int slot, out StorageItemSnapshot item)
    {
        foreach (var gear in _storage.Values)
        {
            if (gear.Slot == slot)
            {
                item = gear;
                return true;
            }
        }
        item = default;
        return false;
    }

    /// <summary>Attempts to retrieve storage by its persisted item identifier.</summary>
    public bool TryGetStorage(long itemId, out StorageItemSnapshot item)
    {
        return _storage.TryGetValue(itemId, out item);
    }

    /// <summary>Attempts to retrieve a Companion-bag occupant by physical slot.</summary>
    public bool TryGetCompanionBag(int slot, out CompanionBagItemSnapshot item)
    {
        foreach (var occupant in _companionBag.Values)
        {
            if (occupant.Slot == slot)
            {
                item = occupant;
                return true;
            }
        }
        item = default;
        return false;
    }

    /// <summary>Attempts to retrieve a Companion-bag occupant by item identity.</summary>
    public bool TryGetCompanionBag(long itemId, out CompanionBagItemSnapshot item)
    {
        return _companionBag.TryGetValue(itemId, out item);
    }

    /// <summary>Attempts to retrieve equipped Companion gear by slot.</summary>
    public bool TryGetCompanionEquipment(int slot, out CompanionBagItemSnapshot item)
    {
        foreach (var occupant in _companionEquipment.Values)
        {
            if (occupant.Slot == slot)
            {
                item = occupant;
                return true;
            }
        }
        item = default;
        return false;
    }

    /// <summary>Attempts to retrieve equipped Companion gear by item identity.</summary>
    public bool TryGetCompanionEquipment(long itemId, out CompanionBagItemSnapshot item)
    {
        return _companionEquipment.TryGetValue(itemId, out item);
    }

    /// <summary>Attempts to retrieve a player-carried instance by item identity.</summary>
    public bool TryGetCarriedItem(long itemId, out CarriedItemSnapshot item)
    {
        // The main inventory is searched before the companion bag, so an id present in both
        // resolves to the inventory item.
        if (_items.TryGetValue(itemId, out var inventoryItem))
        {
            item = new CarriedItemSnapshot(inventoryItem.Id,
                inventoryItem.ItemDefinitionId, inventoryItem.Slot, inventoryItem.Amount);
            return true;
        }
        if (_companionBag.TryGetValue(itemId, out var companionItem))
        {
            item = new CarriedItemSnapshot(companionItem.Id,
                companionItem.ItemDefinitionId, companionItem.Slot, companionItem.Amount);
            return true;
        }
        item = default;
        return false;
    }

    /// <summary>Attempts to retrieve a server-authoritative trade source snapshot by identity.</summary>
    public bool TryGetCarriedInventorySnapshot(long itemId, out InventoryItemSnapshot item)
    {
        if (_items.TryGetValue(itemId, out item))
        {
            return true;
        }
        if (_companionBag.TryGetValue(itemId, out var bagged))
        {
            item = ToInventorySnapshot(bagged);
            return true;
        }
        item = default;
        return false;
    }

    /// <summary>
    /// Finds which container holds an item and at which slot; equipment slots are the EquipmentSlot
    /// values, as item moves address them.
    /// </summary>
    public bool TryGetPlacement(long itemId, out ItemOwnerType owner, out int slot)
    {
        (owner, slot) = _items.TryGetValue(itemId, out var carried) ? (ItemOwnerType.CharacterInventory, carried.Slot)
            : _equipment.TryGetValue(itemId, out var equipped) ? (ItemOwnerType.CharacterEquipment, (int)equipped.Slot)
            : _storage.TryGetValue(itemId, out var stored) ? (ItemOwnerType.AccountStorage, stored.Slot)
            : _guildStorage.TryGetValue(itemId, out var guildStored) ? (ItemOwnerType.GuildStorage, guildStored.Slot)
            : _companionBag.TryGetValue(itemId, out var bagged) ? (ItemOwnerType.CompanionBag, bagged.Slot)
            : _companionEquipment.TryGetValue(itemId, out var companionEquipped) ? (ItemOwnerType.CompanionEquipment, companionEquipped.Slot)
            : (ItemOwnerType.None, -1);
        return owner != ItemOwnerType.None;
    }

    /// <summary>
    /// The bag's Slot is copied unchanged, so the projected snapshot keeps bag-relative positions.
    /// </summary>
    private static InventoryItemSnapshot ToInventorySnapshot(CompanionBagItemSnapshot item) =>
        new(item.Id, item.ItemDefinitionId, item.Slot, item.Amount,
            item.CurrentDurability, item.Colour, item.AddedStats,
            item.EnhancementStats, item.IsLocked, item.Progress);

    /// <summary>Selects the quick-transfer destination using combining option 0, then 1.</summary>
    public int? GetQuickTransferSlot(long itemId, ItemOwnerType destination)
    {
        // Single throws when the id is not in any carried, companion, storage, guild or equipment
        // collection. It also throws if the same id appears in more than one of them.
        var sourceAll = GetTransferItems().Single(item => item.Id == itemId);
        // Only the player inventory, storage and companion bag are valid destinations here. Any
        // other owner type throws.
        var items = destination switch
        {
            ItemOwnerType.CharacterInventory => (IEnumerable<InventoryItemSnapshot>)_items.Values,
            ItemOwnerType.AccountStorage => _storage.Values.Select(ToInventorySnapshot),
            ItemOwnerType.CompanionBag => _companionBag.Values.Select(ToInventorySnapshot),
            _ => throw new ArgumentOutOfRangeException(nameof(destination))
        };
        var capacity = destination switch
        {
            ItemOwnerType.CharacterInventory => Capacity,
            ItemOwnerType.AccountStorage => StorageCapacity,
            ItemOwnerType.CompanionBag => CompanionBagCapacity,
            _ => throw new ArgumentOutOfRangeException(nameof(destination))
        };
        // Items in slots at or beyond the destination capacity are left out, both as merge targets
        // and as occupants, so their slots count as free. This matches FreeSlots.
        var visible = items.Where(item => item.Slot < capacity).ToArray();
        var definition = GetDefinition(sourceAll.ItemDefinitionId);
        var stackSize = definition.StackSize;
        // Option 0 comes first: the lowest-slot partial stack whose definition and every instance
        // property match the source takes the item. The source itself is excluded, so moving
        // within one container never targets itself.
        foreach (var target in visible.OrderBy(item => item.Slot))
        {
            if (target.Id != sourceAll.Id
                && target.ItemDefinitionId == sourceAll.ItemDefinitionId
                && target.Amount < stackSize
                && target.CurrentDurability == sourceAll.CurrentDurability
                && target.Colour == sourceAll.Colour
                && target.IsLocked == sourceAll.IsLocked
                && target.Progress == sourceAll.Progress
                && target.AddedStats.Equals(sourceAll.AddedStats)
                && target.EnhancementStats.Equals(sourceAll.EnhancementStats))
            {
                return target.Slot;
            }
        }
        // Option 1: the lowest unoccupied slot below capacity is used. When every slot is taken,
        // the result is null.
        var occupied = visible.Select(item => item.Slot).ToHashSet();
        for (var slot = 0; slot < capacity; slot++)
        {
            if (!occupied.Contains(slot))
            {
                return slot;
            }
        }
        return null;
    }

    private IEnumerable<InventoryItemSnapshot> GetTransferItems()
    {
        return CarriedItems.Concat(
                _companionEquipment.Values.Select(ToInventorySnapshot))
            .Concat(_storage.Values.Select(ToInventorySnapshot))
            .Concat(_guildStorage.Values.Select(ToInventorySnapshot))
            .Concat(_equipment.Values.Select(item => new InventoryItemSnapshot(
                item.Id, item.ItemDefinitionId, (int)item.Slot, item.Amount,
                item.CurrentDurability, item.Colour, item.AddedStats,
                item.EnhancementStats, item.IsLocked, item.Progress)));
    }

    private static InventoryItemSnapshot ToInventorySnapshot(StorageItemSnapshot item)
    {
        return new InventoryItemSnapshot(item.Id, item.ItemDefinitionId, item.Slot,
            item.Amount, item.CurrentDurability, item.Colour, item.AddedStats,
            item.EnhancementStats, item.IsLocked, item.Progress);
    }
}
