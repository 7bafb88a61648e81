/*
 * Runs a repeated gem-use loop against one item. A GemmingRun holds a GemmingPlan, and each call
 * to TakeNext checks the inventory and either returns one gem-use request or records why the run
 * stops. After a request, the caller must report the outcome through Complete before TakeNext
 * yields another. Once StopReason leaves None, no method sets it back.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

/// <summary>
/// TargetUpgrades is compared with the item's current gem upgrade count, and MaximumGems caps the
/// attempts counted in Used.
/// </summary>
internal readonly record struct GemmingPlan(
    long ItemId,
    long GemDefinitionId,
    int StartingUpgrades,
    int TargetUpgrades,
    int MaximumGems);

internal sealed class GemmingRun(GemmingPlan plan)
{
    public GemmingPlan Plan { get; } = plan;
    public int Used { get; private set; }
    public bool IsAwaitingResult { get; private set; }
    public GemmingStopReason StopReason { get; private set; }
    public bool IsActive => StopReason == GemmingStopReason.None;

    public GemUseRequestMessage? TakeNext(CharacterInventory inventory)
    {
        // Returning null while a result is pending leaves StopReason untouched, so polling does
        // not end the run.
        if (!IsActive || IsAwaitingResult)
            return null;

        if (!inventory.TryGetItem(Plan.ItemId, out var item)
            || item.IsLocked
            || !inventory.TryGetDefinition(Plan.GemDefinitionId, out var gem)
            || gem.Rarity == ItemRarity.Rare
            || !GemRules.CanUpgrade(gem, inventory.GetDefinition(item.ItemDefinitionId)))
        {
            StopReason = GemmingStopReason.ItemUnavailable;
            return null;
        }

        if (item.Progress.GemmingBlocked)
        {
            StopReason = GemmingStopReason.CriticalFailure;
            return null;
        }

        // Target is checked before the limit, so TargetReached wins when both hold.
        if (item.Progress.GemUpgrades >= Plan.TargetUpgrades)
        {
            StopReason = GemmingStopReason.TargetReached;
            return null;
        }
        if (Used >= Plan.MaximumGems)
        {
            StopReason = GemmingStopReason.LimitReached;
            return null;
        }

        // Uses the unlocked stack of the planned gem in the lowest slot.
        var gemItem = inventory.Items
            .Where(existing => existing.ItemDefinitionId == Plan.GemDefinitionId && !existing.IsLocked)
            .OrderBy(existing => existing.Slot)
            .FirstOrDefault();
        // An empty sequence yields the default item, whose Id is 0.
        if (gemItem.Id == 0)
        {
            StopReason = GemmingStopReason.NoGems;
            return null;
        }

        // Set before returning so further TakeNext calls return null until Complete runs.
        IsAwaitingResult = true;
        return new GemUseRequestMessage(gemItem.Id, Plan.ItemId);
    }

    public void Complete(GemResult result)
    {
        if (!IsAwaitingResult)
            throw new InvalidOperationException("No gem attempt is awaiting a result.");
        IsAwaitingResult = false;
        // Success, Failed and CriticalFailure each count toward MaximumGems; any other result is
        // not counted and stops the run as Rejected.
        if (result is GemResult.Success or GemResult.Failed or GemResult.CriticalFailure)
            Used++;
        if (result == GemResult.CriticalFailure)
            StopReason = GemmingStopReason.CriticalFailure;
        else if (result is not GemResult.Success and not GemResult.Failed)
            StopReason = GemmingStopReason.Rejected;
    }

    /// <summary>
    /// Overwrites any earlier stop reason and leaves IsAwaitingResult as it is, so a pending
    /// Complete still succeeds.
    /// </summary>
    public void Cancel() => StopReason = GemmingStopReason.Cancelled;
}
