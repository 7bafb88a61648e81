/*
 * Holds two small item checks: which item types may roll added stats, and whether a definition may
 * be equipped in a slot under a profile.
 */
namespace PrivoRa.Shared;

public static class ItemAddedStatRules
{
    /// <summary>
    /// Only these nine types qualify. Shield appears here even though EquipmentRules maps it to no
    /// slot.
    /// </summary>
    public static bool CanRollAddedStats(ItemType type) =>
        type is ItemType.Weapon
            || type is ItemType.MaleArmour
                or ItemType.FemaleArmour
                or ItemType.Helmet
                or ItemType.Shield
                or ItemType.Necklace
                or ItemType.Bracelet
                or ItemType.Ring
                or ItemType.Amulet;
}

public static class ItemProfileRules
{
    /// <summary>
    /// BothProfiles overrides the profile match, so such a definition passes for every profile.
    /// </summary>
    public static bool IsUsableBy(ItemDefinition definition, MirProfile profile) =>
        definition.Profile == profile || definition.BothProfiles;

    /// <summary>
    /// All three checks must hold. The slot must be enabled for the profile and also fit the
    /// definition's type.
    /// </summary>
    public static bool CanEquip(ItemDefinition definition, MirProfile profile, EquipmentSlot slot) =>
        IsUsableBy(definition, profile)
            && EquipmentRules.IsEnabled(profile, slot)
            && EquipmentRules.IsCompatible(definition.Type, slot);
}
