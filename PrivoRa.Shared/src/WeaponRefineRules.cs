/*
 * Pure functions for weapon refinement and item dismantling: level-based ore, fragment, gold and
 * point costs, success chance, and how each refine type changes a Stats value. Elemental refines
 * store their element in RefineAffinity as a 1-based offset from Fire. Affinity and CombatStats
 * later read that value back, and CombatStats folds all elemental attack into the one stored
 * element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrivoRa.Shared.World;

namespace PrivoRa.Shared;

/// <summary>
/// Shared weapon-refine and item-deconstruction mathematics.
/// </summary>
public static class WeaponRefineRules
{
    public const int MaximumLevel = 25;
    public const int FragmentRatio = 25;
    public const int FragmentBatchSize = 15;
    public const long FragmentGold = 200;

    /// <summary>Ore required for a successful refinement to the resulting level.</summary>
    public static int OreRequired(int level) => 10 + 2 * level;

    /// <summary>Grade IV fragments required for a successful refinement to the resulting level.</summary>
    public static int FragmentsRequired(int level) => 5 * (level % 5 + 1);

    /// <summary>
    /// Grade rises every five levels, so levels 0 to 4 use grade 1 and level 25 gives grade 6,
    /// which FragmentType rejects.
    /// </summary>
    public static int FragmentGrade(int level) => level / 5 + 1;

    /// <summary>Gold payable for a successful refinement to the resulting level.</summary>
    public static long GoldRequired(int level) => 100_000 * (level + 1);

    /// <summary>Added-value points required with a new Saurion ore.</summary>
    public static long PointsRequired(int level) => (level / 5) switch
    {
        0 => 500_000,
        1 => 1_000_000,
        2 => 2_000_000,
        3 => 5_000_000,
        4 => 10_000_000,
        _ => throw new ArgumentOutOfRangeException(nameof(level))
    };

    /// <summary>
    /// For example, grade 2 with 3 outputs costs 3000 × 2 × 3 = 18000. Overflow throws.
    /// </summary>
    public static long ConversionGold(int sourceGrade, int outputCount) => checked(3_000L * sourceGrade * outputCount);

    /// <summary>
    /// Upper bound of Chance. Without refiner ore under cooldown the cap is 90 × 0.85 = 76.5.
    /// </summary>
    public static decimal MaximumChance(bool refinerOre, bool cooldown)
        => (refinerOre ? 100m : 90m) * (cooldown ? .85m : 1m);

    /// <summary>
    /// Ore supplies up to 30 points and fragments up to 70, each proportional to the share
    /// supplied; surplus adds nothing. At level 7, 12 of 24 ore and 15 of 15 fragments give 15 + 70
    /// = 85, which becomes 72.25 under cooldown.
    /// </summary>
    public static decimal Chance(int level, int ore, int fragments, bool refinerOre, bool cooldown)
        => Math.Min(
            refinerOre ? 100m : 90m,
            30m * Math.Min(ore, OreRequired(level)) / OreRequired(level)
                + 70m * Math.Min(fragments, FragmentsRequired(level)) / FragmentsRequired(level))
           * (cooldown ? .85m : 1m);

    public static ItemSubType FragmentType(int grade) => grade switch
    {
        1 => ItemSubType.RefineFragment1,
        2 => ItemSubType.RefineFragment2,
        3 => ItemSubType.RefineFragment3,
        4 => ItemSubType.RefineFragment4,
        5 => ItemSubType.RefineFragment5,
        _ => throw new ArgumentOutOfRangeException(nameof(grade))
    };

    public static bool CanDismantle(ItemDefinition item)
        => item.FragmentValue > 0 && item.StackSize == 1 && item.Type is
            ItemType.Weapon or ItemType.MaleArmour or ItemType.FemaleArmour or ItemType.Helmet or
            ItemType.Necklace or ItemType.Bracelet or ItemType.Ring or ItemType.Boots;

    public static StatType Element(WeaponRefineType type) => type switch
    {
        WeaponRefineType.Fire => StatType.FireAttack,
        WeaponRefineType.Ice => StatType.IceAttack,
        WeaponRefineType.Lightning => StatType.LightningAttack,
        WeaponRefineType.Wind => StatType.WindAttack,
        WeaponRefineType.Holy => StatType.HolyAttack,
        WeaponRefineType.Dark => StatType.DarkAttack,
        WeaponRefineType.Phantom => StatType.PhantomAttack,
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    /// <summary>
    /// Depends on the elemental attack stats being contiguous from FireAttack to PhantomAttack in
    /// StatType.
    /// </summary>
    public static bool IsElement(StatType stat) => stat is >= StatType.FireAttack and <= StatType.PhantomAttack;

    public static Stats Apply(WeaponRefineType type, Stats stats, Stats baseStats)
    {
        // Types ordered at or after Fire are elemental. Affinity becomes 1 for Fire, 2 for the
        // next type, and so on, and that element's attack rises by one.
        if (type >= WeaponRefineType.Fire)
        {
            return stats
                .With(StatType.RefineAffinity, (byte)type - (byte)WeaponRefineType.Fire + 1)
                .With(Element(type), checked(stats[Element(type)] + 1));
        }

        if (type == WeaponRefineType.Attack)
        {
            return stats.With(StatType.MaxDC, checked(stats[StatType.MaxDC] + 1));
        }

        // The remaining types raise MaxMC, MaxSC or both, according to the base stats. Items with
        // both or neither magic and spirit stats get both increases.
        bool magic = baseStats[StatType.MinMC] > 0 || baseStats[StatType.MaxMC] > 0;
        bool spirit = baseStats[StatType.MinSC] > 0 || baseStats[StatType.MaxSC] > 0;

        if (magic || !spirit)
        {
            stats = stats.With(StatType.MaxMC, checked(stats[StatType.MaxMC] + 1));
        }

        if (spirit || !magic)
        {
            stats = stats.With(StatType.MaxSC, checked(stats[StatType.MaxSC] + 1));
        }

        return stats;
    }

    public static int MaximumDurability(ItemDefinition definition, Stats modifications)
        => checked(definition.BaseDurability
            + modifications[StatType.RefineDurability]
            + modifications[StatType.GemDurability]);

    /// <summary>
    /// A nonzero stored offset is cast directly to CombatElement. Zero falls back to the
    /// definition's own affinity.
    /// </summary>
    public static CombatElement Affinity(ItemDefinition definition, Stats modifications)
        => modifications[StatType.RefineAffinity] is var affinity and not 0
            ? (CombatElement)(byte)affinity
            : definition.Affinity;

    /// <summary>
    /// Feeding the returned definition to MaximumDurability again would add refine and gem
    /// durability a second time.
    /// </summary>
    public static ItemDefinition WithDurability(ItemDefinition definition, Stats modifications)
        => definition with { BaseDurability = MaximumDurability(definition, modifications) };

    /// <summary>Reports the one active elemental identity to combat while retaining the player's earned enhancements in inventory.</summary>
    public static Stats CombatStats(Stats stats, Stats modifications)
    {
        int affinity = modifications[StatType.RefineAffinity];
        if (affinity == 0)
        {
            return stats;
        }

        // Sums every elemental attack, clears each element, then gives the total to the refined
        // element. For example, FireAttack 3 and IceAttack 2 with an Ice affinity become IceAttack
        // 5.
        int value = stats.Entries.Where(entry => IsElement(entry.Type)).Sum(entry => entry.Amount);
        foreach (StatType element in Enum.GetValues<StatType>().Where(IsElement))
        {
            stats = stats.With(element, 0);
        }

        // Reverses Apply's encoding to turn the stored affinity back into a refine type.
        return stats.With(Element((WeaponRefineType)(byte)(affinity + (byte)WeaponRefineType.Fire - 1)), value);
    }
}

public static class TownWorkRules
{
    /// <summary>
    /// True only for a buying NPC whose quick-buy list holds an id found in missingItemIds.
    /// </summary>
    public static bool CanQuickBuyAny(KnownNpcPlacement placement, ISet<long> missingItemIds)
        => placement.Service == NpcService.Buy
           && placement.QuickBuyItemIds.Any(missingItemIds.Contains);
}
