/*
 * Runs a repeated oil application on the equipped weapon, one item-use request at a time. The
 * caller asks TakeNext for the next request, sends it, then reports the outcome through Complete
 * before another request is built. Each TakeNext call re-checks the weapon, the oil definition,
 * the stat target and the usage limit against the current inventory, and any failed check sets a
 * lasting StopReason that ends the run.
 */
using System;
using System.Linq;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal readonly record struct WeaponOilPlan(
    long WeaponId,
    long OilDefinitionId,
    int StartingValue,
    int TargetValue,
    int MaximumOils);

internal sealed class WeaponOilRun
{
    /// <summary>
    /// Set one past the inventory revision seen when a request is issued; for example, a request
    /// built at revision 7 blocks further requests until a revision 8 snapshot arrives.
    /// </summary>
    private long _requiredInventoryRevision;

    public WeaponOilRun(WeaponOilPlan plan)
    {
        Plan = plan;
    }

    public WeaponOilPlan Plan { get; }
    public int Used { get; private set; }
    public bool IsAwaitingResult { get; private set; }
    public WeaponOilStopReason StopReason { get; private set; }
    public bool IsActive => StopReason is WeaponOilStopReason.None;

    public static bool IsOil(ItemDefinition definition) =>
        definition.SubType is ItemSubType.WarGodOil or ItemSubType.BenedictionOil;

    public static StatType Stat(ItemDefinition definition) =>
        definition.SubType switch
        {
            ItemSubType.WarGodOil => StatType.MaxDC,
            ItemSubType.BenedictionOil => StatType.Luck,
            _ => throw new ArgumentOutOfRangeException(nameof(definition))
        };

    public ItemUseRequestMessage? TakeNext(CharacterInventory inventory)
    {
        // While waiting for a result or a newer snapshot, this returns null but leaves StopReason
        // unchanged, so the run stays active.
        if (!IsActive || IsAwaitingResult || inventory.SnapshotRevision < _requiredInventoryRevision)
        {
            return null;
        }

        var weaponIsAvailable = inventory.TryGetEquipment(EquipmentSlot.Weapon, out var weapon);
        if (!weaponIsAvailable || weapon.Id != Plan.WeaponId)
        {
            StopReason = WeaponOilStopReason.WeaponChanged;
            return null;
        }
        if (!inventory.TryGetDefinition(Plan.OilDefinitionId, out var definition)
            || !IsOil(definition)
            || !ItemProfileRules.IsUsableBy(definition, inventory.BeltProfile))
        {
            StopReason = WeaponOilStopReason.NoOils;
            return null;
        }
        // The oil's subtype picks the stat to read: MaxDC for war god oil and Luck for benediction
        // oil.
        var current = weapon.EnhancementStats[Stat(definition)];
        if (current >= Plan.TargetValue)
        {
            StopReason = WeaponOilStopReason.TargetReached;
            return null;
        }
        // Because the target is checked first, a weapon that reaches its target on the last
        // allowed oil reports TargetReached rather than LimitReached.
        if (Used >= Plan.MaximumOils)
        {
            StopReason = WeaponOilStopReason.LimitReached;
            return null;
        }
        // From the unlocked stacks of the planned oil, the one in the lowest slot is used.
        var oil = inventory.Items
            .Where(item => item.ItemDefinitionId == Plan.OilDefinitionId && !item.IsLocked)
            .OrderBy(item => item.Slot)
            .FirstOrDefault();
        // An Id of 0 is treated as meaning no usable oil was found.
        if (oil.Id == 0)
        {
            StopReason = WeaponOilStopReason.NoOils;
            return null;
        }
        IsAwaitingResult = true;
        _requiredInventoryRevision = inventory.SnapshotRevision + 1;
        return new ItemUseRequestMessage(oil.Id, "", 0, 0, 0);
    }

    /// <summary>
    /// Only a success counts toward Used; any other result ends the run as Rejected.
    /// </summary>
    public void Complete(ItemUseResult result)
    {
        if (!IsAwaitingResult)
        {
            throw new InvalidOperationException("No oil use is awaiting a result.");
        }
        IsAwaitingResult = false;
        if (result is ItemUseResult.Success)
        {
            Used++;
        }
        else
        {
            StopReason = WeaponOilStopReason.Rejected;
        }
    }

    /// <summary>
    /// A request that is already pending can still be passed to Complete; a non-success result then
    /// replaces Cancelled with Rejected.
    /// </summary>
    public void Cancel() => StopReason = WeaponOilStopReason.Cancelled;
}
