/*
 * Decides whether a consumable can be used by a character, whether it may go on the belt and
 * whether it is subject to a cooldown. CanUse chains three checks in order: the subtype must be
 * activatable, the definition must suit the profile, and the class and level requirements must be
 * met. Because && short-circuits, an unknown character class only throws when the first two checks
 * pass.
 */
namespace PrivoRa.Shared;

public static class ItemUseRules
{
    /// <summary>
    /// This is the same test as CanActivate under a second name.
    /// </summary>
    public static bool IsSupported(ItemSubType subType) => CanActivate(subType);

    public static bool CanActivate(ItemSubType subType) =>
        subType is ItemSubType.HealthPotion
            or ItemSubType.ManaPotion
            or ItemSubType.TownTeleport
            or ItemSubType.RandomTeleport
            or ItemSubType.TemporaryStatBoost
            or ItemSubType.BenedictionOil
            or ItemSubType.ConservationOil
            or ItemSubType.WarGodOil
            or ItemSubType.RepentancePotion
            or ItemSubType.ForgetfulnessPotion
            or ItemSubType.OblivionPotion
            or ItemSubType.CompanionFood
            or ItemSubType.CalendarStatBoost
            or ItemSubType.InventoryExpansion
            or ItemSubType.StorageExpansion
            or ItemSubType.SuperiorRepairOil
            or ItemSubType.NameChange
            or ItemSubType.AppearanceChange
            or ItemSubType.ArmourGenderChange;

    public static bool CanUse(
        ItemDefinition definition,
        MirProfile profile,
        CharacterClass characterClass,
        int level) =>
        CanActivate(definition.SubType)
            && ItemProfileRules.IsUsableBy(definition, profile)
            && MeetsRequirements(definition, characterClass, level);

    /// <summary>
    /// The class test is a bitwise AND with AllowedClasses. With Warrior|Taoist allowed, a Wizard
    /// gets 0 and fails, and an AllowedClasses of 0 admits no class. The level check is inclusive,
    /// so a character at exactly RequiredLevel passes.
    /// </summary>
    public static bool MeetsRequirements(
        ItemDefinition definition,
        CharacterClass characterClass,
        int level) =>
        (definition.AllowedClasses & GetClassFlag(characterClass)) != 0
            && level >= definition.RequiredLevel;

    /// <summary>
    /// Any Poison-type item qualifies regardless of subtype. Other items qualify only through these
    /// five subtypes.
    /// </summary>
    public static bool CanAssignToBelt(ItemDefinition definition) =>
        definition.Type == ItemType.Poison
            || definition.SubType is ItemSubType.HealthPotion or ItemSubType.ManaPotion
                or ItemSubType.TownTeleport or ItemSubType.RandomTeleport
                or ItemSubType.RepentancePotion;

    /// <summary>
    /// Only potions and teleports are cooldown-limited. The other activatable subtypes are not.
    /// </summary>
    public static bool UsesCooldown(ItemSubType subType) =>
        subType is ItemSubType.HealthPotion
            or ItemSubType.ManaPotion
            or ItemSubType.TownTeleport
            or ItemSubType.RandomTeleport;

    /// <summary>
    /// This is the only mapping from a single class to its flag. An unmapped class throws instead
    /// of yielding an empty flag.
    /// </summary>
    private static CharacterClassFlags GetClassFlag(CharacterClass characterClass) =>
        characterClass switch
        {
            CharacterClass.Warrior => CharacterClassFlags.Warrior,
            CharacterClass.Wizard => CharacterClassFlags.Wizard,
            CharacterClass.Taoist => CharacterClassFlags.Taoist,
            CharacterClass.Assassin => CharacterClassFlags.Assassin,
            _ => throw new ArgumentOutOfRangeException(nameof(characterClass))
        };
}
