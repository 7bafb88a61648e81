/*
 * Sums the bonus stats of every item set whose members are all equipped. Candidate sets come from
 * the nonzero ItemSetId values of the equipped definitions, and set membership comes from the full
 * definition list.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrivoRa.Shared;

public readonly record struct ItemSetDefinition(
    long Id,
    MirProfile Profile,
    string Name,
    Stats BonusStats);

public static class ItemSetRules
{
    public static Stats GetCompletedBonus(
        IEnumerable<ItemDefinition> equippedDefinitions,
        IReadOnlyList<ItemDefinition> itemDefinitions,
        IReadOnlyList<ItemSetDefinition> itemSets)
    {
        // The equipped sequence is enumerated twice, here and for the set ids.
        HashSet<long> equippedItemIds = equippedDefinitions.Select(value => value.Id).ToHashSet();
        HashSet<long> setIds = equippedDefinitions
            .Select(value => value.ItemSetId)
            .Where(value => value != 0)
            .ToHashSet();
        // ToDictionary throws if two sets share an id.
        IReadOnlyDictionary<long, ItemSetDefinition> sets =
            itemSets.ToDictionary(value => value.Id);
        List<Stats> bonuses = [];
        foreach (long setId in setIds)
        {
            ItemDefinition[] members = itemDefinitions.Where(value => value.ItemSetId == setId)
                .ToArray();
            // A set id with no listed member definitions gives no bonus, because All would be true
            // for an empty array.
            if (members.Length > 0
                && members.All(value => equippedItemIds.Contains(value.Id)))
            {
                // Throws KeyNotFoundException if an equipped item's set id is missing from
                // itemSets.
                bonuses.Add(sets[setId].BonusStats);
            }
        }

        return Stats.Combine(bonuses.ToArray());
    }
}
