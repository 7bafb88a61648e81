/*
 * Lists which subtypes a definition of each item type may carry. IsAllowed answers membership
 * against that list. Every list includes None, so a plain subtype is valid for any type.
 */
namespace PrivoRa.Shared;

public static class ItemSubTypeRules
{
    /// <summary>
    /// Gold is a valid subtype only for items of type None.
    /// </summary>
    private static readonly ItemSubType[] NoneItemSubTypes =
    [
        ItemSubType.None,
        ItemSubType.Gold
    ];

    /// <summary>
    /// Holds the subtypes allowed on consumables. Which of these can actually be activated is
    /// decided separately by ItemUseRules.
    /// </summary>
    private static readonly ItemSubType[] ConsumableItemSubTypes =
    [
        ItemSubType.None,
        ItemSubType.HealthPotion,
        ItemSubType.ManaPotion,
        ItemSubType.TownTeleport,
        ItemSubType.RandomTeleport,
        ItemSubType.TemporaryStatBoost,
        ItemSubType.BenedictionOil,
        ItemSubType.ConservationOil,
        ItemSubType.WarGodOil,
        ItemSubType.RepentancePotion,
        ItemSubType.ForgetfulnessPotion,
        ItemSubType.OblivionPotion,
        ItemSubType.CompanionFood,
        ItemSubType.CompanionRerollElixir,
        ItemSubType.CalendarStatBoost,
        ItemSubType.InventoryExpansion,
        ItemSubType.StorageExpansion,
        ItemSubType.SuperiorRepairOil,
        ItemSubType.NameChange,
        ItemSubType.AppearanceChange,
        ItemSubType.ArmourGenderChange
    ];

    /// <summary>
    /// Shared by every type without its own list, so those types accept only None.
    /// </summary>
    private static readonly ItemSubType[] OrdinaryItemSubTypes =
        [ ItemSubType.None ];

    /// <summary>
    /// The Ore and Material arms build a new list on each call, while the other arms return the
    /// shared static arrays.
    /// </summary>
    public static IReadOnlyList<ItemSubType> AllowedFor(ItemType type) =>
        type switch
        {
            ItemType.None => NoneItemSubTypes,
            ItemType.Consumable => ConsumableItemSubTypes,
            ItemType.Ore =>
            [
                ItemSubType.None,
                ItemSubType.BlackIronOre,
                ItemSubType.IronOre,
                ItemSubType.SilverOre,
                ItemSubType.GoldOre,
                ItemSubType.Diamond
            ],
            ItemType.Material =>
            [
                ItemSubType.None,
                ItemSubType.RefineFragment1,
                ItemSubType.RefineFragment2,
                ItemSubType.RefineFragment3,
                ItemSubType.RefineFragment4,
                ItemSubType.RefineFragment5,
                ItemSubType.RefinementStone,
                ItemSubType.NormalRefineCharm,
                ItemSubType.MasterRefineCharm,
                ItemSubType.RefinementCrystal,
                ItemSubType.ItemRefineOre
            ],
            _ => OrdinaryItemSubTypes
        };

    /// <summary>
    /// Uses a linear search of the short list for the type.
    /// </summary>
    public static bool IsAllowed(ItemType type, ItemSubType subType) =>
        AllowedFor(type).Contains(subType);
}
