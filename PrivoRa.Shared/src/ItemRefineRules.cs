/*
 * Decides which Mir3 accessories and ores can take part in a refine, and which stats a chosen
 * bonus raises. IsEligible builds on IsAccessory, and Matches builds on IsEligible to accept a
 * second copy of the primary item: a different instance with the same definition, binding and
 * combined added and enhancement stats. CanUseOre checks the ore on its own terms. BonusStats maps
 * the selected bonus to stat types, and for spell power it reads the item's base stats through
 * SpellStats.
 */
using System;

namespace PrivoRa.Shared;

public static class ItemRefineRules
{
    public static int Chance(bool ore) => ore ? 70 : 60;

    /// <summary>
    /// A stack size of exactly 1 keeps stackable rings, bracelets or necklaces out, and items of
    /// other profiles never qualify.
    /// </summary>
    public static bool IsAccessory(ItemDefinition definition) =>
        definition.Profile == MirProfile.Mir3 &&
        definition.Type is ItemType.Ring or ItemType.Bracelet or ItemType.Necklace &&
        definition.StackSize == 1;

    public static bool IsEligible(
        ItemDefinition definition,
        InventoryItemSnapshot item) =>
        IsAccessory(definition) && definition.Rarity >= ItemRarity.Rare &&
        !definition.Restrictions.HasFlag(ItemRestrictions.CannotRefine) &&
        item.Amount == 1 && !item.IsLocked;

    /// <summary>
    /// The single definition is checked against the copy only, and that is enough for both items
    /// because their definition ids must be equal. Combining added and enhancement stats before
    /// comparing means the two items must match in their totals, not in how those totals are split.
    /// </summary>
    public static bool Matches(
        ItemDefinition definition,
        InventoryItemSnapshot primary,
        InventoryItemSnapshot copy) =>
        primary.Id != copy.Id && primary.ItemDefinitionId == copy.ItemDefinitionId &&
        IsEligible(definition, copy) &&
        primary.Progress.IsBound == copy.Progress.IsBound &&
        Stats.Combine(primary.AddedStats, primary.EnhancementStats)
            .Equals(Stats.Combine(copy.AddedStats, copy.EnhancementStats));

    public static bool IsOre(ItemDefinition definition) =>
        definition.Profile == MirProfile.Mir3 && definition.Type == ItemType.Material &&
        definition.SubType == ItemSubType.ItemRefineOre;

    /// <summary>
    /// Bound ore can only be used on a bound primary item, while unbound ore fits either kind.
    /// </summary>
    public static bool CanUseOre(
        ItemDefinition definition,
        InventoryItemSnapshot ore,
        InventoryItemSnapshot primary) =>
        IsOre(definition) && ore.Amount > 0 && !ore.IsLocked &&
        (!ore.Progress.IsBound || primary.Progress.IsBound);

    /// <summary>
    /// Covers every non-element stat that BonusStats can return, and delegates element attack stats
    /// to WeaponRefineRules.IsElement.
    /// </summary>
    public static bool IsBonusStat(StatType type) =>
        type is StatType.MinAC or StatType.MaxAC or StatType.MinAMC or StatType.MaxAMC
            or StatType.MaxDC or StatType.MaxMC or StatType.MaxSC or StatType.Accuracy
            or StatType.Agility || WeaponRefineRules.IsElement(type);

    /// <summary>
    /// Any bonus not listed throws ArgumentOutOfRangeException instead of returning an empty set.
    /// </summary>
    public static StatType[] BonusStats(ItemRefineType bonus, Stats baseStats) => bonus switch
    {
        ItemRefineType.DC => [StatType.MaxDC],
        ItemRefineType.SpellPower => SpellStats(baseStats),
        ItemRefineType.AC => [StatType.MinAC, StatType.MaxAC],
        ItemRefineType.MR => [StatType.MinAMC, StatType.MaxAMC],
        ItemRefineType.Accuracy => [StatType.Accuracy],
        ItemRefineType.Agility => [StatType.Agility],
        ItemRefineType.Fire => [StatType.FireAttack],
        ItemRefineType.Ice => [StatType.IceAttack],
        ItemRefineType.Lightning => [StatType.LightningAttack],
        ItemRefineType.Wind => [StatType.WindAttack],
        ItemRefineType.Holy => [StatType.HolyAttack],
        ItemRefineType.Dark => [StatType.DarkAttack],
        ItemRefineType.Phantom => [StatType.PhantomAttack],
        _ => throw new ArgumentOutOfRangeException(nameof(bonus))
    };

    private static StatType[] SpellStats(Stats stats)
    {
        // An item counts as magic if it has any MC and as Taoist if it has any SC. For example,
        // MaxMC 5 with no SC yields only MaxMC, while having both or neither yields MaxMC and
        // MaxSC.
        bool fire = stats[StatType.MinMC] > 0 || stats[StatType.MaxMC] > 0;
        bool taoism = stats[StatType.MinSC] > 0 || stats[StatType.MaxSC] > 0;
        return fire == taoism
            ? [StatType.MaxMC, StatType.MaxSC]
            : fire ? [StatType.MaxMC] : [StatType.MaxSC];
    }
}
