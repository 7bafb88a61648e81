// Stand-in for the PrivoRa game server: its content, a small table in code with Shared's own
// definition records (items, monsters and their drops, the NPC and its placement, the two maps,
// the portal between them, the safe zone and where the monsters stand). One entry a line: a job
// that needs more appends its own entries with the next free id.
// The maps are file maps (ids 1 and 2): the protocol names no map 0 in world knowledge, portals,
// NPC placements or safe zones, and the client plans travel only on maps with a history and a file.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

internal static class Content
{
    /// <summary>Map 1: the field, with a blocked border, monsters, and a short wall (x 20, y 8-12) to mine.</summary>
    public const long FieldMapId = 1;
    /// <summary>Map 2: the town, open, with the NPC and its safe zone; characters start here and may ride.</summary>
    public const long TownMapId = 2;
    public const int StartX = 20, StartY = 20;

    public const long WoodenSwordId = 1, CottonTunicId = 2, CottonDressId = 3, HealthPotionId = 4, ManaPotionId = 5,
        PickaxeId = 6, IronOreId = 7, RubyId = 8, BenedictionOilId = 9, MeatId = 10;
    public const long GoldId = 11, IronSwordId = 12, ElixirId = 13;
    public const long BlackIronOreId = 14, FragmentIId = 15, FragmentIIId = 16, CopperBraceletId = 17;
    public const long CompanionFoodId = 18, RerollElixirId = 19, HairVoucherId = 20;

    /// <summary>Every item is usable by both profiles (BothProfiles) and, but for the armours' gender, every class.</summary>
    public static readonly ItemDefinition[] Items =
    [
        new(WoodenSwordId, MirProfile.Mir2, "Wooden Sword", ItemType.Weapon, ItemSubType.None, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 0, 1, 1, 5000, false, 50, CombatElement.None, new([new(StatType.MinDC, 1), new(StatType.MaxDC, 3)]), BothProfiles: true),
        new(CottonTunicId, MirProfile.Mir2, "Cotton Tunic", ItemType.MaleArmour, ItemSubType.None, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 1, 1, 1, 5000, false, 50, CombatElement.None, new([new(StatType.MinAC, 1), new(StatType.MaxAC, 2)]), BothProfiles: true),
        new(CottonDressId, MirProfile.Mir2, "Cotton Dress", ItemType.FemaleArmour, ItemSubType.None, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 2, 1, 1, 5000, false, 50, CombatElement.None, new([new(StatType.MinAC, 1), new(StatType.MaxAC, 2)]), BothProfiles: true),
        new(HealthPotionId, MirProfile.Mir2, "Health Potion", ItemType.Consumable, ItemSubType.HealthPotion, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 3, 0, 10, 0, false, 10, CombatElement.None, new([new(StatType.Health, 20)]), BothProfiles: true),
        new(ManaPotionId, MirProfile.Mir2, "Mana Potion", ItemType.Consumable, ItemSubType.ManaPotion, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 4, 0, 10, 0, false, 10, CombatElement.None, new([new(StatType.Mana, 20)]), BothProfiles: true),
        new(PickaxeId, MirProfile.Mir2, "Pickaxe", ItemType.Pickaxe, ItemSubType.None, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 5, 0, 1, 5000, false, 100, CombatElement.None, new([new(StatType.MiningSpeed, 1)]), BothProfiles: true),
        new(IronOreId, MirProfile.Mir2, "Iron Ore", ItemType.Ore, ItemSubType.IronOre, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 6, 0, 1, 0, false, 20, CombatElement.None, new(), BothProfiles: true),
        new(RubyId, MirProfile.Mir2, "Ruby", ItemType.Gem, ItemSubType.None, ItemRarity.Uncommon, ItemRestrictions.None, CharacterClassFlags.All, 0, 7, 4, 1, 0, false, 200, CombatElement.None, new([new(StatType.MaxDC, 1)]), BothProfiles: true),
        new(BenedictionOilId, MirProfile.Mir2, "Benediction Oil", ItemType.Consumable, ItemSubType.BenedictionOil, ItemRarity.Uncommon, ItemRestrictions.None, CharacterClassFlags.All, 0, 8, 0, 10, 0, false, 100, CombatElement.None, new(), BothProfiles: true),
        new(MeatId, MirProfile.Mir2, "Meat", ItemType.Meat, ItemSubType.None, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 9, 0, 1, 0, false, 5, CombatElement.None, new(), BothProfiles: true),
        new(GoldId, MirProfile.Mir2, "Gold", ItemType.None, ItemSubType.Gold, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 10, 0, 1, 0, false, 0, CombatElement.None, new(), BothProfiles: true),
        new(IronSwordId, MirProfile.Mir2, "Iron Sword", ItemType.Weapon, ItemSubType.None, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.Warrior, 0, 11, 2, 1, 8000, false, 150, CombatElement.None, new([new(StatType.MinDC, 2), new(StatType.MaxDC, 5)]), BothProfiles: true),
        new(ElixirId, MirProfile.Mir2, "Elixir", ItemType.Consumable, ItemSubType.TemporaryStatBoost, ItemRarity.Uncommon, ItemRestrictions.None, CharacterClassFlags.All, 0, 12, 0, 10, 0, false, 50, CombatElement.None, new([new(StatType.MaxDC, 2), new(StatType.DurationMilliseconds, 60000)]), BothProfiles: true),
        new(BlackIronOreId, MirProfile.Mir2, "Black Iron Ore", ItemType.Ore, ItemSubType.BlackIronOre, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 13, 0, 50, 0, false, 30, CombatElement.None, new(), BothProfiles: true),
        new(FragmentIId, MirProfile.Mir2, "Fragment I", ItemType.Material, ItemSubType.RefineFragment1, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 14, 0, 100, 0, false, 10, CombatElement.None, new(), BothProfiles: true, FragmentValue: 1),
        new(FragmentIIId, MirProfile.Mir2, "Fragment II", ItemType.Material, ItemSubType.RefineFragment2, ItemRarity.Uncommon, ItemRestrictions.None, CharacterClassFlags.All, 0, 15, 0, 100, 0, false, 50, CombatElement.None, new(), BothProfiles: true, FragmentValue: 1),
        new(CopperBraceletId, MirProfile.Mir2, "Copper Bracelet", ItemType.Bracelet, ItemSubType.None, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 16, 0, 1, 3000, false, 40, CombatElement.None, new([new(StatType.MaxAC, 1)]), BothProfiles: true, FragmentValue: 1),
        new(CompanionFoodId, MirProfile.Mir2, "Companion Food", ItemType.Consumable, ItemSubType.CompanionFood, ItemRarity.Common, ItemRestrictions.None, CharacterClassFlags.All, 0, 17, 0, 10, 0, false, 10, CombatElement.None, new([new(StatType.CompanionHunger, 50)]), BothProfiles: true, GameStoreAvailable: true, GameGoldPrice: 10, HuntGoldPrice: 1, GameStoreCategory: "Companion"),
        new(RerollElixirId, MirProfile.Mir2, "Companion Elixir", ItemType.Consumable, ItemSubType.CompanionRerollElixir, ItemRarity.Rare, ItemRestrictions.None, CharacterClassFlags.All, 0, 18, 0, 10, 0, false, 50, CombatElement.None, new(), BothProfiles: true, GameStoreAvailable: true, GameGoldPrice: 50, HuntGoldPrice: 1, GameStoreCategory: "Companion"),
        new(HairVoucherId, MirProfile.Mir2, "Hair Change", ItemType.Consumable, ItemSubType.AppearanceChange, ItemRarity.Uncommon, ItemRestrictions.None, CharacterClassFlags.All, 0, 19, 0, 1, 0, false, 0, CombatElement.None, new(), BothProfiles: true, GameStoreAvailable: true, GameGoldPrice: 100, HuntGoldPrice: 1, GameStoreCategory: "Services"),
    ];

    public const long HenId = 1, DeerId = 2;
    /// <summary>What a Taoist's summoning magic calls up (Magic.cs); it has no respawn.</summary>
    public const long SkeletonId = 3;

    public static readonly MonsterDefinition[] Monsters =
    [
        new(HenId, MirProfile.Mir2, "Hen", (ushort)Mir2MonsterImage.Hen, (ushort)Mir2MonsterAI.None, 1, 5, 0, 10, 0, 0, 0, 0, 0, 1, 5, 5, 7, MonsterAttackDefences.None, CombatElement.None, 0, 1800, 2000, 1, MonsterFlags.None, new()),
        new(DeerId, MirProfile.Mir2, "Deer", (ushort)Mir2MonsterImage.Deer, (ushort)Mir2MonsterAI.None, 3, 15, 0, 25, 0, 1, 0, 0, 1, 3, 8, 8, 7, MonsterAttackDefences.None, CombatElement.None, 0, 1600, 2000, 1, MonsterFlags.None, new()),
        new(SkeletonId, MirProfile.Mir2, "Skeleton", (ushort)Mir2MonsterImage.Skeleton, (ushort)Mir2MonsterAI.None, 2, 5, 0, 30, 0, 2, 0, 0, 2, 5, 8, 5, 7, MonsterAttackDefences.None, CombatElement.None, 0, 600, 1500, 1, MonsterFlags.None, new()),
    ];

    /// <summary>Chance is one in Chance (1 always drops).</summary>
    public static readonly DropDefinition[] Drops =
    [
        new(1, HenId, MeatId, 2, 1),
        new(2, DeerId, MeatId, 1, 1),
        new(3, DeerId, HealthPotionId, 3, 1),
    ];

    public static readonly MapDefinition[] Maps =
    [
        new(FieldMapId, MirProfile.Mir2, "Field", "Field", string.Empty, MapLightSetting.AlwaysLight, false) { Fight = true, Mining = new([new(IronOreId, 2)]) },
        new(TownMapId, MirProfile.Mir2, "Town", "Town", string.Empty, MapLightSetting.AlwaysLight, true),
    ];

    /// <summary>
    /// Each movement is a portal on both maps: stepping on a Map1 point leads beside the Map2
    /// points, and back (DestinationMode Perimeter).
    /// </summary>
    public static readonly MovementDefinition[] Movements =
    [
        new(1, TownMapId, [new(36, 20)], FieldMapId, [new(3, 20)], false, MapIcon.Exit, MapIcon.Exit, 0),
    ];

    /// <summary>The cells within Size of (X, Y) on both axes, as the client draws and reads them.</summary>
    public static readonly SafeZoneDefinition[] SafeZones =
    [
        new(1, TownMapId, 20, 16, 6, CharacterClassFlags.All, SafeZoneType.Town),
    ];

    public static readonly NpcDefinition[] Npcs =
    [
        new(1, "Merchant", NpcService.Buy, "Welcome, traveller."),
        new(3, "Trader", NpcService.Sell, "I buy what you bring."),
        new(4, "Tinker", NpcService.Repair, "Bring me what is worn."),
    ];

    /// <summary>Image is the NPC library image (npc.maim).</summary>
    public static readonly NpcPlacementDefinition[] NpcPlacements =
    [
        new(1, true, 1, TownMapId, 20, 16, 0, "Merchant"),
        // Town work visits the placements in the Town's safe zone: Trader (sell), Tinker (repair), Merchant (buy).
        new(3, true, 3, TownMapId, 24, 16, 0, "Trader"),
        new(4, true, 4, TownMapId, 16, 16, 0, "Tinker"),
    ];

    /// <summary>Count monsters stand within Range of (X, Y) from the start; IntervalMinutes is the wait before one killed returns.</summary>
    public static readonly RespawnDefinition[] Respawns =
    [
        new(1, true, HenId, TownMapId, 30, 30, 0, 1, 1, 30, 30),
        new(2, true, HenId, FieldMapId, 10, 26, 1, 1, 1, 10, 26),
        new(3, true, DeerId, FieldMapId, 28, 26, 1, 1, 1, 28, 26),
    ];

    /// <summary>The experience that takes a character from the level before to each level.</summary>
    public static readonly LevelExperienceDefinition[] LevelExperience =
    [
        new(1, 2, 100),
        new(2, 3, 200),
        new(3, 4, 400),
        new(4, 5, 800),
        new(5, 6, 1600),
    ];

    /// <summary>The mount grade chain (MountDefinition): a brown horse and its upgrade.</summary>
    public static readonly MountDefinition[] Mounts =
    [
        new(1, 0, 600, new([new(StatType.Health, 10)]), new("Brown Horse", "A steady horse.", 0, 0), new("Brown Horse", "A steady horse.", 0, 0)),
        new(2, 1, 900, new([new(StatType.Health, 25)]), new("Black Horse", "A swift horse.", 1, 1), new("Black Horse", "A swift horse.", 1, 1)),
    ];

    /// <summary>Companion appearances: the starter (Mir3, no prerequisite; adopting costs its price) and one to unlock after it.</summary>
    public static readonly CompanionDefinition[] Companions =
    [
        new(1, CompanionRules.StarterSkinProfile, "Lotus", "A quiet flower that follows its owner.", 0, 500, 0, CompanionRules.DefaultMoveDelayMilliseconds, CompanionRules.DefaultViewRange, new(), new(), new()),
        new(2, MirProfile.Mir2, "Sunflower", "A bright flower that turns to its owner.", 1, 300, 1, CompanionRules.DefaultMoveDelayMilliseconds, CompanionRules.DefaultViewRange, new(), new(), new()),
    ];
}
