/*
 * Decides whether an item can be repaired and what the repair costs. CanRepair compares current
 * durability with a maximum: BaseDurability when no modifications are passed, otherwise
 * WeaponRefineRules.MaximumDurability. GetRepairCost passes the added stats through that check and
 * then charges GetCost for the missing share of the maximum.
 */
using System;

namespace PrivoRa.Shared;

public static class ItemRepairRules
{
    public const decimal RepairCostRate = 0.5M;

    /// <summary>
    /// An item is repairable only with positive base durability, a type other than a light (torch,
    /// lantern) or dark stone, and no CannotRepair restriction.
    /// </summary>
    public static bool IsRepairable(ItemDefinition definition) =>
        definition.BaseDurability > 0
        && definition.Type is not (ItemType.Light or ItemType.DarkStone)
        && (definition.Restrictions & ItemRestrictions.CannotRepair) == 0;

    public static bool CanRepair(
        ItemDefinition definition,
        int currentDurability,
        Stats? modifications = null)
    {
        return IsRepairable(definition)
            && currentDurability < (modifications is null
                ? definition.BaseDurability
                : WeaponRefineRules.MaximumDurability(definition, modifications));
    }

    public static long GetRepairCost(
        ItemDefinition definition,
        int currentDurability,
        Stats addedStats)
    {
        // Items that cannot be repaired, and items already at full durability, cost nothing.
        if (!CanRepair(definition, currentDurability, addedStats))
        {
            return 0;
        }

        // Example: price 1000, maximum 20, current 10 and two added stat entries give
        // 1000·10/20·0.5 = 250, then 250·1.2 = 300.
        return GetCost(
            definition.Price,
            WeaponRefineRules.MaximumDurability(definition, addedStats) - currentDurability,
            WeaponRefineRules.MaximumDurability(definition, addedStats),
            addedStats);
    }

    private static long GetCost(
        long price,
        int missingDurability,
        int baseDurability,
        Stats addedStats)
    {
        if (price == 0)
        {
            return 0;
        }

        decimal value;
        // Decimal arithmetic throws OverflowException when a result leaves its range, so such a
        // cost is capped at long.MaxValue.
        try
        {
            value = price * (decimal)missingDurability / baseDurability * RepairCostRate;
            value *= 1M + addedStats.Entries.Count * 0.1M;
        }
        catch (OverflowException)
        {
            return long.MaxValue;
        }

        if (value >= long.MaxValue)
        {
            return long.MaxValue;
        }

        // Rounds up and charges at least 1 whenever the price is nonzero, so a computed 0.2
        // becomes 1.
        return Math.Max(1, (long)Math.Ceiling(value));
    }
}
