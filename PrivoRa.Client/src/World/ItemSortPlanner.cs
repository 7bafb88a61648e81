/*
 * Computes one step of an in-place sort. Items are ordered by type, then name (case-insensitive),
 * then definition id, then current slot. The method returns a move for the first target position
 * whose item is not already there, or null when every considered position is already in order.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal static class ItemSortPlanner
{
    public static ItemMoveRequestMessage? NextMove(
        IEnumerable<CarriedItemSnapshot> items,
        ItemOwnerType owner,
        int capacity,
        Func<long, ItemDefinition> getDefinition)
    {
        CarriedItemSnapshot[] ordered = items
            .Select(item => (Item: item, Definition: getDefinition(item.ItemDefinitionId)))
            .OrderBy(entry => entry.Definition.Type)
            .ThenBy(entry => entry.Definition.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Item.ItemDefinitionId)
            .ThenBy(entry => entry.Item.Slot)
            .Select(entry => entry.Item)
            .ToArray();

        // Only positions below both the item count and the capacity are checked. Example: if the
        // item ordered first sits in slot 3, the result moves it to slot 0.
        for (int target = 0; target < Math.Min(ordered.Length, capacity); target++)
        {
            if (ordered[target].Slot == target)
            {
                continue;
            }

            return new ItemMoveRequestMessage(ordered[target].Id, owner, target);
        }

        return null;
    }
}
