/*
 * Gem upgrade rules: which items count as gems, which item types each gem Shape can upgrade, which
 * stat it adds, the chance for the next upgrade and how a roll resolves. Shape links IsGem,
 * Targets and Stat, and CanUpgrade combines them. Chance gives a value on a 0..10,000 scale, and
 * Roll compares a roll supplied by the caller against it.
 */
using System;

namespace PrivoRa.Shared;

public static class GemRules
{
    public const int MaximumUpgrades = 10;

    /// <summary>
    /// Shapes 2..14 are exactly the ones Targets and Stat handle.
    /// </summary>
    public static bool IsGem(ItemDefinition item) =>
        item.Profile == ItemProfile.Standard && item.Type == ItemType.Gem
        && item.Shape is >= 2 and <= 14;

    public static bool CanUpgrade(ItemDefinition gem, ItemDefinition target) =>
        IsGem(gem) && target.Profile == ItemProfile.Standard && target.StackSize == 1
        && Targets(gem.Shape).Contains(target.Type)
        && (gem.Shape != 7 || target.BaseDurability > 0);

    public static ItemType[] Targets(int shape) => shape switch
    {
        2 or 3 => [
            ItemType.MaleArmour, ItemType.FemaleArmour, ItemType.Helmet,
            ItemType.Boots, ItemType.Belt, ItemType.Bracelet, ItemType.Ring, ItemType.Stone],
        4 or 5 or 6 => [
            ItemType.Weapon, ItemType.Necklace, ItemType.Bracelet, ItemType.Ring, ItemType.Stone],
        7 => [
            ItemType.Weapon, ItemType.MaleArmour, ItemType.FemaleArmour, ItemType.Helmet,
            ItemType.Necklace, ItemType.Bracelet, ItemType.Ring, ItemType.Belt, ItemType.Boots],
        8 => [
            ItemType.Weapon, ItemType.Helmet, ItemType.Necklace, ItemType.Bracelet, ItemType.Belt, ItemType.Stone],
        9 => [
            ItemType.MaleArmour, ItemType.FemaleArmour, ItemType.Helmet, ItemType.Necklace,
            ItemType.Bracelet, ItemType.Boots, ItemType.Stone],
        10 => [
            ItemType.MaleArmour, ItemType.FemaleArmour, ItemType.Helmet, ItemType.Belt,
            ItemType.Boots, ItemType.Stone],
        11 => [
            ItemType.Necklace, ItemType.MaleArmour, ItemType.FemaleArmour, ItemType.Belt,
            ItemType.Boots, ItemType.Stone],
        12 or 13 or 14 => [
            ItemType.Weapon, ItemType.Necklace, ItemType.Ring, ItemType.Stone],
        _ => []
    };

    /// <summary>
    /// Throws outside 2..14, so callers should check IsGem first.
    /// </summary>
    public static StatType Stat(int shape) => shape switch
    {
        2 => StatType.MaxAC,
        3 => StatType.MaxAMC,
        4 => StatType.MaxDC,
        5 => StatType.MaxMC,
        6 => StatType.MaxSC,
        7 => StatType.GemDurability,
        8 => StatType.Accuracy,
        9 => StatType.Agility,
        10 => StatType.PoisonResistance,
        11 => StatType.MagicResistance,
        12 => StatType.AttackSpeed,
        13 => StatType.SlowAttack,
        14 => StatType.PoisonAttack,
        _ => throw new ArgumentOutOfRangeException(nameof(shape))
    };

    public static int Chance(ItemDefinition gem, ItemType targetType, int upgrades, int addedLuck)
    {
        ReadOnlySpan<int> armour = [5000, 4500, 4000, 3500, 3000, 1500, 400, 100, 25, 5];
        ReadOnlySpan<int> accessory = [5000, 3000, 1000, 500, 100, 25, 5, 5, 5, 5];
        ReadOnlySpan<int> standard = [5000, 4000, 3000, 1000, 500, 100, 25, 5, 5, 5];
        // Armour and helmets use the slowest-falling table, and bracelets and boots use the
        // steepest one.
        ReadOnlySpan<int> chances = targetType is ItemType.MaleArmour or ItemType.FemaleArmour or ItemType.Helmet
            ? armour
            : targetType is ItemType.Bracelet or ItemType.Boots ? accessory : standard;
        // Example with the standard table at 0 upgrades, gem Luck 0 and addedLuck 0: 5000 × 1 ×
        // 34/35 gives 4857. At 10 or more upgrades the chance is 0.
        return upgrades < MaximumUpgrades
            ? (int)Math.Clamp(chances[upgrades] * (gem.Stats[StatType.Luck] + 1)
                * ((34F + addedLuck / 2F) / 35F), 0F, 10_000F)
            : 0;
    }

    public static GemResult Roll(int chance, bool protectedItem, int roll)
    {
        if (roll < chance) return GemResult.Success;
        // The top 30% of the failing range is critical unless the item is protected. For chance
        // 4000 the failing range is 6000 and 0.7 of it is 4200, so rolls of 8200 and above are
        // critical.
        bool criticalFailure = roll >= chance + (int)Math.Round((10_000 - chance) * 0.7F)
            && !protectedItem;
        return criticalFailure ? GemResult.CriticalFailure : GemResult.Failed;
    }

    /// <summary>
    /// Armour and helmets gain 2000 and every other type gains 1000.
    /// </summary>
    public static int DurabilityIncrease(ItemType type) =>
        type is ItemType.MaleArmour or ItemType.FemaleArmour or ItemType.Helmet ? 2_000 : 1_000;
}
