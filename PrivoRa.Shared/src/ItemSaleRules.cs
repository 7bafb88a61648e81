/*
 * Computes the per-unit sell price: durable items other than lights lose up to a quarter of their
 * price as durability falls, then each added stat entry raises the price by 10% and the total is
 * halved.
 */
using System;

namespace PrivoRa.Shared;

public static class ItemSaleRules
{
    public static long GetUnitPrice(
        ItemDefinition definition,
        int currentDurability,
        Stats addedStats)
    {
        decimal value = definition.Price;
        if (definition.BaseDurability > 0
            && definition.Type is not ItemType.Light)
        {
            value = Math.Floor(value *
                (0.75M + 0.25M * currentDurability /
                 WeaponRefineRules.MaximumDurability(definition, addedStats)));
        }

        // Example: price 1000 at durability 0 of 20 floors to 750, and one added stat gives
        // 750·1.1·0.5 = 412.5, which floors to 412.
        value *= (1M + addedStats.Entries.Count * 0.1M) * 0.5M;
        if (value >= long.MaxValue)
        {
            return long.MaxValue;
        }

        return (long)Math.Floor(value);
    }
}
