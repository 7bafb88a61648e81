/*
 * Defines byte-backed item type, sub-type and refine bonus enums; values are stored and sent as
 * their numeric codes, so inserting or reordering members shifts the meaning of every later code.
 */
namespace PrivoRa.Shared;

public enum ItemType : byte
{
    None,
    Weapon,
    MaleArmour,
    FemaleArmour,
    Helmet,
    Light,
    Necklace,
    Bracelet,
    Ring,
    Belt,
    Boots,
    Stone,
    /// <summary>
    /// Trinket jumps to 14, leaving 12 and 13 unnamed; later members count on from there, so Poison
    /// is 15 and CompanionBack is 36.
    /// </summary>
    Trinket = 14,
    Poison,
    Amulet,
    Artifact,
    Soul,
    Consumable,
    Book,
    Scroll,
    Gem,
    Material,
    Ore,
    Meat,
    Collectable,
    DarkStone,
    HorseArmour,
    Flower,
    Emblem,
    Shield,
    System,
    Pickaxe,
    CompanionBag,
    CompanionHead,
    CompanionBack
}

public enum ItemSubType : byte
{
    None,
    Gold,
    HealthPotion,
    ManaPotion,
    TownTeleport,
    RandomTeleport,
    TemporaryStatBoost,
    BenedictionOil,
    ConservationOil,
    WarGodOil,
    RepentancePotion,
    ForgetfulnessPotion,
    OblivionPotion,
    BlackIronOre,
    RefineFragment1,
    RefineFragment2,
    RefineFragment3,
    RefinementStone,
    NormalRefineCharm,
    MasterRefineCharm,
    IronOre,
    SilverOre,
    GoldOre,
    Diamond,
    RefinementCrystal,
    RefineFragment4,
    RefineFragment5,
    CompanionFood,
    CompanionRerollElixir,
    CalendarStatBoost,
    InventoryExpansion,
    StorageExpansion,
    SuperiorRepairOil,
    NameChange,
    AppearanceChange,
    ArmourGenderChange,
    ItemRefineOre
}

/// <summary>
/// The upgrade request reads this as a single byte with a plain cast, so each member's position is
/// its wire code.
/// </summary>
public enum ItemRefineType : byte
{
    DC,
    SpellPower,
    AC,
    MR,
    Accuracy,
    Agility,
    Fire,
    Ice,
    Lightning,
    Wind,
    Holy,
    Dark,
    Phantom
}
