/*
 * Immutable snapshot of one item as the grid draws it; ToTooltipItem carries its fields into a
 * tooltip item, leaving IsLocked out.
 */
namespace PrivoRa.Client.World;

internal readonly record struct ItemGridItem(
    long Id,
    PrivoRa.Shared.ItemDefinition Definition,
    int Amount,
    int CurrentDurability,
    PrivoRa.Shared.Stats AddedStats,
    PrivoRa.Shared.Stats EnhancementStats,
    bool IsLocked = false,
    PrivoRa.Shared.ItemProgress? Progress = null)
{
    public ItemTooltipItem ToTooltipItem()
    {
        return new ItemTooltipItem(Id, Definition, Amount, CurrentDurability, AddedStats, EnhancementStats, Progress: Progress);
    }
}
