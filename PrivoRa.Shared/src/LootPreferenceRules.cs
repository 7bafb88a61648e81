/*
 * Decides which dropped items a player keeps and which get quick-sold, from per-item settings
 * where an item counts as special when it rolled any added stats. Accepts and QuickSells test one
 * item against a setting. IsQuickSellModeValid and the two Next methods treat the
 * special-dependent choices (SpecialOnly, NormalOnly) as meaningless for item types that cannot
 * roll added stats. GetQuickSellAmounts splits a sale across stacks so that a quick-buy target per
 * item definition stays unsold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRa.Shared;

public static class LootPreferenceRules
{
    /// <summary>
    /// An item is special as soon as it has at least one added stat entry.
    /// </summary>
    public static bool IsSpecial(Stats addedStats) => addedStats.Entries.Count != 0;

    public static bool Accepts(DropFilterRule rule, Stats addedStats)
    {
        return rule switch
        {
            DropFilterRule.AcceptAll => true,
            DropFilterRule.SpecialOnly => IsSpecial(addedStats),
            DropFilterRule.Reject => false,
            _ => throw new ArgumentOutOfRangeException(nameof(rule)),
        };
    }

    public static bool QuickSells(QuickSellMode mode, Stats addedStats)
    {
        return mode switch
        {
            QuickSellMode.Never => false,
            QuickSellMode.NormalOnly => !IsSpecial(addedStats),
            QuickSellMode.Always => true,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
    }

    /// <summary>
    /// Unknown mode values return false here instead of throwing, unlike the other switches in this
    /// class.
    /// </summary>
    public static bool IsQuickSellModeValid(ItemType itemType, QuickSellMode mode)
    {
        return mode switch
        {
            QuickSellMode.Never or QuickSellMode.Always => true,
            QuickSellMode.NormalOnly => ItemAddedStatRules.CanRollAddedStats(itemType),
            _ => false,
        };
    }

    public static IReadOnlyDictionary<long, int> GetQuickSellAmounts(
        IReadOnlyList<QuickSellStack> stacks,
        IReadOnlyDictionary<long, int> quickBuyTargets)
    {
        // Reserve is how much of each definition may be sold: the total held minus its quick-buy
        // target, clamped at zero. Ineligible stacks still count toward the total. The sum is
        // taken in long so many large stacks cannot overflow.
        Dictionary<long, long> reserves = stacks
            .GroupBy(static stack => stack.ItemDefinitionId)
            .ToDictionary(
                static group => group.Key,
                group => Math.Max(
                    0L,
                    group.Sum(static stack => (long)stack.Amount) - quickBuyTargets.GetValueOrDefault(group.Key)));
        Dictionary<long, int> result = new();

        // Stacks are drained in list order. Example: one definition with eligible stacks A=5 and
        // B=4 and target 6 gives a reserve of 9-6=3. A sells 3, the reserve drops to 0, and B is
        // skipped.
        foreach (QuickSellStack stack in stacks)
        {
            if (!stack.Eligible || reserves[stack.ItemDefinitionId] == 0)
                continue;

            int amount = (int)Math.Min(stack.Amount, reserves[stack.ItemDefinitionId]);
            // Dictionary.Add throws if the same ItemId appears in two stacks that both sell.
            result.Add(stack.ItemId, amount);
            reserves[stack.ItemDefinitionId] -= amount;
        }

        return result;
    }

    public static DropFilterRule NextDropFilterRule(ItemType itemType, DropFilterRule rule)
    {
        // Types without added stats cycle only between AcceptAll and Reject, so a stored
        // SpecialOnly advances to Reject.
        if (!ItemAddedStatRules.CanRollAddedStats(itemType))
        {
            return rule switch
            {
                DropFilterRule.AcceptAll or DropFilterRule.SpecialOnly => DropFilterRule.Reject,
                DropFilterRule.Reject => DropFilterRule.AcceptAll,
                _ => throw new ArgumentOutOfRangeException(nameof(rule)),
            };
        }

        return rule switch
        {
            DropFilterRule.AcceptAll => DropFilterRule.SpecialOnly,
            DropFilterRule.SpecialOnly => DropFilterRule.Reject,
            DropFilterRule.Reject => DropFilterRule.AcceptAll,
            _ => throw new ArgumentOutOfRangeException(nameof(rule)),
        };
    }

    public static QuickSellMode NextQuickSellMode(ItemType itemType, QuickSellMode mode)
    {
        // Types without added stats cycle only between Never and Always, so a stored NormalOnly
        // advances to Always.
        if (!ItemAddedStatRules.CanRollAddedStats(itemType))
        {
            return mode switch
            {
                QuickSellMode.Never or QuickSellMode.NormalOnly => QuickSellMode.Always,
                QuickSellMode.Always => QuickSellMode.Never,
                _ => throw new ArgumentOutOfRangeException(nameof(mode)),
            };
        }

        return mode switch
        {
            QuickSellMode.Never => QuickSellMode.NormalOnly,
            QuickSellMode.NormalOnly => QuickSellMode.Always,
            QuickSellMode.Always => QuickSellMode.Never,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
    }
}
