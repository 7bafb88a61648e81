// Stand-in for the PrivoRa game server: the items each character carries and wears, the account's
// storage and belt, gold, the items lying on the floor, and the inventory snapshot, stats and
// appearance built from them with Shared's item rules.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

/// <summary>
/// One item, as Shared's ItemInstanceDefinition describes it: where it lies (Owner and Slot; a worn
/// item's slot is its EquipmentSlot value) and its own state.
/// </summary>
internal sealed class ItemInstance(long id, ItemDefinition definition, int amount)
{
    public long Id { get; } = id;
    public ItemDefinition Definition { get; } = definition;
    public long DefinitionId => Definition.Id;
    public ItemOwnerType Owner { get; set; }
    public int Slot { get; set; }
    public int Amount { get; set; } = amount;
    public int Durability { get; set; } = definition.BaseDurability;
    public int Colour { get; set; }
    public bool IsLocked { get; set; }
    public Stats AddedStats { get; set; } = new();
    public Stats EnhancementStats { get; set; } = new();
    public ItemProgress Progress { get; set; }
}

/// <summary>An item, or gold when Item is null, lying at a cell of a map until someone picks it up.</summary>
internal sealed record FloorItem(long ObjectId, long MapId, int X, int Y, ItemInstance? Item, long Gold, bool IsPlayerDrop);

internal sealed partial class GameServer
{
    private const int BagCapacity = 40;
    private const long StartingGold = 1000;
    private readonly List<FloorItem> _floorItems = [];
    private long _nextItemId;

    /// <summary>The item definitions the stand-in knows.</summary>
    private static IReadOnlyList<ItemDefinition> ItemCatalog => Content.Items;

    /// <summary>A new item of the definition, lying nowhere until it is placed.</summary>
    private ItemInstance NewItem(ItemDefinition definition, int amount = 1) => new(++_nextItemId, definition, amount);

    /// <summary>
    /// A new character's bag: of the catalog's items for its profile, each weapon (the class is
    /// checked on equipping), the armour for its gender, five of each potion and timed item, a
    /// pickaxe, a gem and an oil; and some gold.
    /// </summary>
    private void GiveStartingItems(Character character)
    {
        var armour = character.Gender == CharacterGender.Male ? ItemType.MaleArmour : ItemType.FemaleArmour;
        foreach (var definition in ItemCatalog.Where(value => ItemProfileRules.IsUsableBy(value, character.Profile)))
        {
            var amount = definition.SubType is ItemSubType.HealthPotion or ItemSubType.ManaPotion or ItemSubType.TemporaryStatBoost ? 5
                : definition.Type is ItemType.Weapon or ItemType.Pickaxe or ItemType.Gem || definition.Type == armour
                    || definition.SubType is ItemSubType.BenedictionOil or ItemSubType.ConservationOil or ItemSubType.WarGodOil ? 1
                : 0;
            if (amount > 0) TryAddToBag(character, definition, amount);
        }
        character.Gold = StartingGold;
        GiveUpgradingMaterials(character);
    }

    private static IEnumerable<ItemInstance> Bag(Character character) =>
        character.Items.Where(item => item.Owner == ItemOwnerType.CharacterInventory);

    private static ItemInstance? Worn(Character character, EquipmentSlot slot) =>
        character.Items.FirstOrDefault(item => item.Owner == ItemOwnerType.CharacterEquipment && item.Slot == (int)slot);

    /// <summary>The character's item with this id: in the bag, worn, or in the account's storage.</summary>
    private static ItemInstance? FindItem(Character character, long itemId) =>
        character.Items.FirstOrDefault(item => item.Id == itemId) ?? character.Account.Storage.FirstOrDefault(item => item.Id == itemId);

    private static IEnumerable<int> FreeBagSlots(Character character) =>
        Enumerable.Range(0, BagCapacity).Except(Bag(character).Select(item => item.Slot));

    /// <summary>A stack that takes more of the definition.</summary>
    private static bool CanStack(ItemInstance stack, ItemDefinition definition) =>
        stack.DefinitionId == definition.Id && stack.Amount < definition.StackSize;

    /// <summary>Whether the bag takes the amount: the room left in its stacks plus a full stack per free slot, as the client counts.</summary>
    private static bool CanAddToBag(Character character, ItemDefinition definition, int amount) =>
        Bag(character).Where(stack => CanStack(stack, definition)).Sum(stack => (long)definition.StackSize - stack.Amount)
            + (long)FreeBagSlots(character).Count() * definition.StackSize >= amount;

    /// <summary>Adds new units of the definition to the bag; false, and nothing added, when they do not all fit.</summary>
    private bool TryAddToBag(Character character, ItemDefinition definition, int amount) =>
        TryAddToBag(character, NewItem(definition, amount));

    /// <summary>
    /// Puts an item that lies nowhere (new, taken from the bag, the floor or another character) into
    /// the bag: its stacks of the definition are filled first, the rest goes to the lowest free
    /// slots. False, and nothing changed, when it does not all fit.
    /// </summary>
    private bool TryAddToBag(Character character, ItemInstance item)
    {
        var definition = item.Definition;
        if (!CanAddToBag(character, definition, item.Amount)) return false;
        var left = item.Amount;
        foreach (var stack in Bag(character).Where(stack => CanStack(stack, definition)).OrderBy(stack => stack.Slot))
        {
            var moved = Math.Min(left, definition.StackSize - stack.Amount);
            stack.Amount += moved;
            if ((left -= moved) == 0) return true;
        }
        foreach (var slot in FreeBagSlots(character).ToArray())
        {
            var part = left == item.Amount ? item : NewItem(definition);
            part.Amount = Math.Min(left, definition.StackSize);
            (part.Owner, part.Slot) = (ItemOwnerType.CharacterInventory, slot);
            character.Items.Add(part);
            if ((left -= part.Amount) == 0) break;
        }
        return true;
    }

    /// <summary>
    /// Takes the amount from a bag item: the item itself when it is the whole stack, else a new item
    /// split from it. The taken item lies nowhere. Null when the bag has no such item or too few.
    /// </summary>
    private ItemInstance? TakeFromBag(Character character, long itemId, int amount)
    {
        if (Bag(character).FirstOrDefault(item => item.Id == itemId) is not { } item || amount <= 0 || amount > item.Amount)
            return null;
        if (amount == item.Amount)
        {
            character.Items.Remove(item);
            item.Owner = ItemOwnerType.None;
            return item;
        }
        return SplitOff(item, amount);
    }

    /// <summary>A new item of the amount, taken from a larger stack, with the stack's condition.</summary>
    private ItemInstance SplitOff(ItemInstance item, int amount)
    {
        item.Amount -= amount;
        var part = NewItem(item.Definition, amount);
        (part.Durability, part.Colour, part.AddedStats, part.EnhancementStats, part.Progress) =
            (item.Durability, item.Colour, item.AddedStats, item.EnhancementStats, item.Progress);
        return part;
    }

    /// <summary>Adds (or, when negative, takes) gold; false, and nothing changed, when the gold would fall below zero.</summary>
    private static bool ChangeGold(Character character, long amount)
    {
        if (character.Gold + amount < 0) return false;
        character.Gold += amount;
        return true;
    }

    private static InventorySnapshotMessage Inventory(Character character) =>
        new(character.Id, character.Gold, BagCapacity, StorageRules.Capacity, CompanionBagCapacity(character),
            [.. Bag(character).Select(item => new InventoryItemSnapshot(item.Id, item.DefinitionId, item.Slot, item.Amount,
                item.Durability, item.Colour, item.AddedStats, item.EnhancementStats, item.IsLocked, item.Progress))],
            [.. character.Items.Where(item => item.Owner == ItemOwnerType.CharacterEquipment).Select(item => new EquipmentItemSnapshot(
                item.Id, item.DefinitionId, (EquipmentSlot)item.Slot, item.Amount, item.Durability, item.Colour, item.AddedStats,
                item.EnhancementStats, item.IsLocked, item.Progress))],
            [.. character.Account.Storage.Select(item => new StorageItemSnapshot(item.Id, item.DefinitionId, item.Slot, item.Amount,
                item.Durability, item.Colour, item.AddedStats, item.EnhancementStats, item.IsLocked, item.Progress))],
            CompanionItems(character, ItemOwnerType.CompanionBag)) { CompanionEquipment = CompanionItems(character, ItemOwnerType.CompanionEquipment) };

    /// <summary>
    /// The character's whole stats, which it fights with and the client shows: its own at its level
    /// (LevelStats, Combat.cs), each unbroken worn item's own, added and enhancement stats, completed
    /// set bonuses, the Hermit's bonus and the running timed item effects.
    /// </summary>
    private static PlayerStatsMessage Stats(Character character)
    {
        var worn = character.Items.Where(item => item.Owner == ItemOwnerType.CharacterEquipment
            && !EquipmentRules.IsBroken(item.Definition, item.Durability)).ToArray();
        var setBonus = ItemSetRules.GetCompletedBonus(worn.Select(item => item.Definition), ItemCatalog, []);
        var now = DateTime.UtcNow;
        var effects = new PrivoRa.Shared.Stats(character.ItemEffects.Where(running => running.Ends > now)
            .Select(running => new ItemStat(running.Effect.Stat, running.Effect.Amount)));
        return new(PrivoRa.Shared.Stats.Combine([LevelStats(character), .. worn.SelectMany(item => new[] { item.Definition.Stats, item.AddedStats, item.EnhancementStats }),
            setBonus, character.HermitStats, effects]), character.HermitStats);
    }

    /// <summary>What others see of the equipment: weapon and armour shapes and colours (-1 and 0 when none), and the light's radius.</summary>
    private static (int WeaponShape, int WeaponColour, int ArmourShape, int ArmourColour, int Light) Appearance(Character character)
    {
        var weapon = Worn(character, EquipmentSlot.Weapon);
        var armour = Worn(character, EquipmentSlot.Armour);
        return (weapon?.Definition.Shape ?? -1, weapon?.Colour ?? 0, armour?.Definition.Shape ?? 0, armour?.Colour ?? 0,
            Math.Min(30, Math.Max(0, Stats(character).Stats[StatType.Light])));
    }

    private static BeltShortcutSnapshotMessage Belt(Character character) =>
        new(character.Profile, character.Account.Belts.TryGetValue(character.Profile, out var belt) ? belt : new long[BeltShortcutRules.SlotCount]);

    /// <summary>Puts an item, or gold when item is null, on the floor at a cell of a map; everyone on that map sees it.</summary>
    private FloorItem PutOnFloor(long mapId, int x, int y, ItemInstance? item, long gold = 0, bool isPlayerDrop = false)
    {
        if (item is not null) item.Owner = ItemOwnerType.None;
        var floorItem = new FloorItem(++_nextObjectId, mapId, x, y, item, gold, isPlayerDrop);
        _floorItems.Add(floorItem);
        foreach (var player in OnMap(mapId))
            player.Send(NetworkMessageId.FloorItemSpawn, FloorSpawn(floorItem).Write);
        return floorItem;
    }

    /// <summary>Gold lies on the floor as the gold definition, its amount the gold.</summary>
    private static FloorItemSpawnMessage FloorSpawn(FloorItem floorItem) => floorItem.Item is { } item
        ? new(floorItem.ObjectId, item.DefinitionId, item.Amount, floorItem.X, floorItem.Y, floorItem.IsPlayerDrop)
        : new(floorItem.ObjectId, ItemCatalog.First(value => value.SubType == ItemSubType.Gold).Id,
            (int)Math.Min(int.MaxValue, floorItem.Gold), floorItem.X, floorItem.Y, floorItem.IsPlayerDrop);

    private static void SendInventory(Session session) =>
        session.Send(NetworkMessageId.InventorySnapshot, Inventory(session.Character!).Write);

    private static void SendStats(Session session) =>
        session.Send(NetworkMessageId.PlayerStats, Stats(session.Character!).Write);
}
