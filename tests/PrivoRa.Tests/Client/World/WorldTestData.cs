/*
 * Builds the maps, players, monsters, magics, items and inventories that the World tests need,
 * each from a few arguments with fixed defaults for everything else. Every object is made complete
 * and ready to use, so a test states only the values it checks. Times are in Stopwatch ticks
 * counted from T0, and Ms turns milliseconds into the same unit. A user is built first and then
 * has its stats applied, and an inventory learns its item definitions before it takes its
 * snapshot.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Tests.Client.World;

/// <summary>Builds the world objects and definitions the World tests play with.</summary>
internal static class World
{
    /// <summary>A fixed start time, far from the Stopwatch origin.</summary>
    public static readonly long T0 = Stopwatch.Frequency * 1000;

    /// <summary>Milliseconds as Stopwatch ticks, rounded up like the client's deadlines.</summary>
    public static long Ms(double milliseconds) => (long)Math.Ceiling(milliseconds / 1000d * Stopwatch.Frequency);

    /// <summary>'#' is a blocked cell, anything else open.</summary>
    public static MapData Grid(params string[] rows) =>
        new(rows[0].Length, rows.Length, rows.SelectMany(row => row.Select(cell => new MapCell(cell == '#', 0, null, null, null))).ToArray());

    /// <summary>
    /// Returns false for every pair of arguments.
    /// </summary>
    public static readonly Func<int, int, bool> Nobody = (_, _) => false;

    /// <summary>
    /// The stats string goes through Stats.Parse, so an empty string leaves the user with no extra
    /// stats.
    /// </summary>
    public static UserObject User(CharacterClass characterClass = CharacterClass.Wizard, Point? location = null,
        int level = 30, string stats = "", MirProfile profile = MirProfile.Mir2, int health = 100, int mana = 100)
    {
        // Health and mana fill both the current and the maximum values, and T0 is passed in as the
        // time.
        var user = new UserObject(1, 1, "User", new CharacterAppearance(profile, characterClass, CharacterGender.Male, 0, 0, 0, 0, 0, 0, 0, 0),
            Silent(), (_, _) => { }, location ?? new Point(5, 5), MapDirection.Down, health, health, mana, mana, level, 0, 100, T0);
        // Stats are applied only after construction, through the same message the client receives.
        user.ApplyStats(new PlayerStatsMessage(Stats.Parse(stats), new Stats()));
        return user;
    }

    /// <summary>
    /// Has no named sounds, and every lookup returns default or null, so nothing plays.
    /// </summary>
    public static PlayerAudioSet Silent() =>
        new(new Dictionary<PlayerAudioName, RuntimeAudio>(), (_, _) => default, _ => null, [], default, true, 0);

    public static MonsterObject Monster(long objectId, int x, int y, int health = 100, int level = 1,
        MonsterFlags flags = MonsterFlags.None, string stats = "", long ownerObjectId = 0)
    {
        // The object id is used as the definition id as well, so each monster gets its own
        // definition.
        var basic = new MonsterBasicDefinition("Monster", flags, CombatElement.None, level, 10, 1000, 1000, Stats.Parse(stats));
        var definition = new SubscribedMonsterDefinition(objectId, MirProfile.Mir2, 1, 0, false, basic, [], []);
        // Only the standing action has an animation layout.
        var presentation = new MonsterPresentation(new MonsterPresentationKey(MirProfile.Mir2, 1), default, 0, default, default,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout> { [MonsterSpriteAction.Standing] = new(0, 4, 10, 100) });
        // Frames are never drawn here, so the sprite set carries no loaded library.
        var sprites = new MonsterTextureCatalog.MonsterSpriteSet(presentation, null!, null, null, null, null);
        // The owner name is filled in only when an owner id is given, and current health matches
        // max health.
        var spawn = new MonsterSpawnMessage(objectId, objectId, x, y, MapDirection.Down, false, ownerObjectId,
            ownerObjectId == 0 ? "" : "Owner", 0, CurrentHealth: health, MaxHealth: health);
        return new MonsterObject(spawn, definition, sprites, new MonsterAudioSet(new Dictionary<MonsterAudioAction, RuntimeAudio>()), _ => { });
    }

    /// <summary>A learned, auto-used magic at level 3 with no training left.</summary>
    public static MagicWindowEntry Magic(MagicType type, long id, int minimumPower = 10, int maximumPower = 10,
        int mana = 5, int cooldown = 0, string parameters = "", bool autoUse = true, int level = 3) =>
        new(new MagicDefinition(id, type, type.ToString(), CombatElement.None, 1, 0, 1, 0, 1, 0, mana, 0,
                minimumPower, maximumPower, 0, 0, cooldown, 0, 0, MagicParameters.Parse(parameters)),
            new LearnedMagic(id, 1, id, level, 0, AutoUse: autoUse));

    /// <summary>
    /// An empty name falls back to the name of the item type.
    /// </summary>
    public static ItemDefinition Item(long id, ItemType type, string name = "", int stackSize = 1, int shape = 0,
        ItemSubType subType = ItemSubType.None, ItemRarity rarity = ItemRarity.Common, int durability = 0) =>
        new(id, MirProfile.Mir2, name == "" ? type.ToString() : name, type, subType, rarity, ItemRestrictions.None,
            CharacterClassFlags.All, 1, 0, shape, stackSize, durability, false, 100, CombatElement.None, new Stats());

    public static InventoryItemSnapshot Carried(long id, long definitionId, int slot, int amount = 1, bool locked = false,
        ItemProgress progress = default) =>
        new(id, definitionId, slot, amount, 0, 0, new Stats(), new Stats(), locked, progress);

    public static CharacterInventory Inventory(IReadOnlyList<ItemDefinition> definitions, IReadOnlyList<InventoryItemSnapshot> items,
        int capacity = 10, IReadOnlyList<EquipmentItemSnapshot>? equipment = null, IReadOnlyList<StorageItemSnapshot>? storage = null,
        IReadOnlyList<CompanionBagItemSnapshot>? bag = null, int storageCapacity = 10, int bagCapacity = 4)
    {
        var inventory = new CharacterInventory();
        // Definitions are loaded before the snapshot, whose items point to them by definition id.
        inventory.Apply(new ItemDefinitionBatchMessage([], [], definitions, []));
        // Missing equipment, storage and bag lists become empty lists.
        inventory.Replace(new InventorySnapshotMessage(1, 0, capacity, storageCapacity, bagCapacity, items,
            equipment ?? [], storage ?? [], bag ?? []));
        return inventory;
    }
}
