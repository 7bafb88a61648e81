/*
 * Groups the items for one refine: primary, two copies, bonus type and an optional ore.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed record ItemRefinePlan(
    InventoryItemSnapshot Primary,
    InventoryItemSnapshot FirstCopy,
    InventoryItemSnapshot SecondCopy,
    ItemRefineType Bonus,
    InventoryItemSnapshot? Ore);
