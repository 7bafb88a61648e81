/*
 * Runs the scene's town trip as a phase machine: travel to the last recognized town, trying a
 * town-teleport item once, then visit NPCs for Sell, Repair and Buy in that order, and finally
 * Validate whether return triggers are still active. CreateTownWorkAction is polled and yields at
 * most one request per call, returning null while waiting and re-entering itself when a phase ends
 * at once. BeginTownServicePhase picks the next enabled phase that has work and fills
 * _townNpcPlacements, which _townNpcIndex walks through. EndTownWork clears the phase, teleport
 * flags and service progress that all of these share.
 */
#pragma warning disable CA1812

using PrivoRa.AssetLibrary;
using PrivoRa.Client.Audio;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrivoRa.Client.Scenes;

internal sealed unsafe partial class GameScene : IDisposable
{
    /// <summary>
    /// Returns null while something is still pending. Recursion only follows a phase change, and
    /// phases only move forward toward Validate, which returns without recursing.
    /// </summary>
    private GameActionRequest? CreateTownWorkAction(UserObject user, long timestamp)
    {
        if (_townWorkPhase == TownWorkPhase.TravelToTown)
        {
            var town = _lastRecognizedTown ?? throw new InvalidOperationException("Town work has no recognized-town destination.");
            // Being inside the town hands over to Sell. BeginTownServicePhase may then jump
            // straight to a later phase or to Validate.
            if (_isInRecognizedTown && _mapId == town.MapId)
            {
                BeginTownServicePhase(TownWorkPhase.Sell);
                return CreateTownWorkAction(user, timestamp);
            }

            // The teleport is tried once per trip, and only when the player is on another map or
            // more than 50 cells from the town point.
            if ((_mapId != town.MapId || GetCellDistance(user.Location, new Point(town.X, town.Y)) > 50)
                && !_townTeleportAttempted)
            {
                // A teleport is not queued while another item or belt use is still pending.
                if (_pendingItemUse is null && _pendingBeltUse is null)
                {
                    var teleportItem = _inventory.Items
                        .OrderBy(item => item.Slot)
                        .FirstOrDefault(item => _inventory.GetDefinition(item.ItemDefinitionId).SubType == ItemSubType.TownTeleport);
                    // An Id of 0 is treated as "no teleport item". Dismounting comes first, and
                    // because _townTeleportAttempted is still unset, the teleport is retried on a
                    // later call.
                    if (teleportItem.Id != 0 && TryDismountForAction(timestamp, out var dismount))
                    {
                        return dismount;
                    }

                    // This is set even when no item was found, so the inventory search is not
                    // repeated and the code falls through to walking.
                    _townTeleportAttempted = true;
                    if (teleportItem.Id != 0)
                    {
                        _pendingItemUse = new PendingItemUse(new ItemUseRequestMessage(teleportItem.Id), false, false, 0, 0, false);
                        _townTeleportPending = true;
                        // Walking travel is dropped so the player does not move while the teleport
                        // item use resolves.
                        ClearAutoTownTravel();
                        return null;
                    }
                }
            }

            // Nothing in this method clears this flag, so every call waits here until it is reset
            // elsewhere.
            if (_townTeleportPending)
            {
                return null;
            }

            // Walking fallback toward the town point, used when no teleport was queued.
            SetAutoTownTravelGoal();
            return CreateMapTravel(timestamp);
        }

        if (_townWorkPhase == TownWorkPhase.Validate)
        {
            // The trigger and the automatic flag are read before EndTownWork resets the state they
            // depend on.
            var trigger = GetUnresolvedTownTrigger();
            var automatic = _townWorkAutomatic;
            EndTownWork();
            if (trigger is not null)
            {
                if (automatic)
                {
                    // Some return condition still holds after the services, so an automatic run
                    // stops with that reason. A manual run simply ends.
                    StopAutoPlay(_language.AutoTownUnresolved(trigger));
                }

                return null;
            }

            if (automatic)
            {
                // The trip back to the hunting map is set only if the leader-based refresh
                // succeeds.
                _returningToHuntingMap = TryRefreshAutoHuntingMapFromLeader();
                if (_returningToHuntingMap)
                {
                    SetAutoReturnTravelGoal();
                }
            }

            return null;
        }

        // The missing items are recomputed on each call because purchases from earlier NPCs may
        // already cover the targets. This is skipped while an NPC action is pending, so the
        // current NPC is not passed over mid-transaction.
        if (_townWorkPhase == TownWorkPhase.Buy && !_townActionPending)
        {
            var missingQuickBuyItemIds = GetMissingQuickBuyItemIds();
            if (missingQuickBuyItemIds.Count == 0)
            {
                _autoPlayDiagnostics.Record("town.service-skipped", $"phase={_townWorkPhase} reason=targets-met " +
                    $"remainingNpcs={_townNpcPlacements.Length - _townNpcIndex}");
                BeginTownServicePhase(TownWorkPhase.Validate);
                return CreateTownWorkAction(user, timestamp);
            }

            // Skips NPCs whose stock cannot supply any item that is still missing. For example, if
            // only mana potions are short, a vendor selling only health potions is passed over.
            while (_townNpcIndex < _townNpcPlacements.Length &&
                   !TownWorkRules.CanQuickBuyAny(_townNpcPlacements[_townNpcIndex], missingQuickBuyItemIds))
            {
                _autoPlayDiagnostics.Record("town.npc-skipped", $"phase={_townWorkPhase} placement={_townNpcPlacements[_townNpcIndex].PlacementId} " +
                    "reason=no-missing-stock");
                _townNpcIndex++;
            }
        }

        // TravelToTown and Validate have returned before this point, so only the three service
        // phases reach the switch.
        if (_townNpcIndex >= _townNpcPlacements.Length)
        {
            var nextPhase = _townWorkPhase switch
            {
                TownWorkPhase.Sell => TownWorkPhase.Repair,
                TownWorkPhase.Repair => TownWorkPhase.Buy,
                TownWorkPhase.Buy => TownWorkPhase.Validate,
                _ => throw new InvalidOperationException("The town-work service phase is invalid.")
            };
            BeginTownServicePhase(nextPhase);
            return CreateTownWorkAction(user, timestamp);
        }

        var placement = _townNpcPlacements[_townNpcIndex];
        var target = new Point(placement.X, placement.Y);
        // The NPC counts as reachable within MaximumRemotePlayerSoundDistance cells on its own
        // map. Beyond that, map travel targets the NPC instead.
        if (_mapId != placement.MapId || GetCellDistance(user.Location, target) > MaximumRemotePlayerSoundDistance)
        {
            SetAutoTownNpcTravelGoal(placement);
            return CreateMapTravel(timestamp);
        }

        // The pending-step flag is saved and restored around clearing the travel goal, so a step
        // already sent still blocks the NPC action until it completes.
        var travelStepPending = _mapTravelStepPending;
        ClearAutoTownTravel();
        if (travelStepPending)
        {
            _mapTravelStepPending = true;
        }

        if (_mapTravelStepPending || user.HasOutstandingAction)
        {
            return null;
        }

        // Waits until the placement's NPC is among the loaded objects and offers the service the
        // placement lists.
        var npc = _objects.OfType<NpcObject>().SingleOrDefault(value => value.PlacementId == placement.PlacementId);
        if (npc is null || npc.Service != placement.Service)
        {
            return null;
        }

        // Only one NPC action is in flight at a time. ResetTownServiceProgress clears the flag.
        if (_townActionPending)
        {
            return null;
        }

        if (TryDismountForAction(timestamp, out var action))
        {
            return action;
        }

        // The flag is set before the request is returned, so following polls return null instead
        // of sending a duplicate.
        _townActionPending = true;
        var townWorkAction = GetTownWorkAction(_townWorkPhase);
        return new NpcTownWorkActionGameActionRequest(new NpcTownWorkActionMessage(npc.ObjectId, townWorkAction));
    }

    /// <summary>
    /// Automatic work needs both a recognized town to go to and a hunting map to come back to.
    /// Without either, auto play stops.
    /// </summary>
    private void BeginAutomaticTownWork()
    {
        CancelMining();
        if (_lastRecognizedTown is null || _autoHuntingMapId is null)
        {
            StopAutoPlay(_language.AutoTownUnreachable);
            return;
        }

        ClearAutoCombatIntent();
        ResetAutoRoamState();
        _townWorkAutomatic = true;
        _townWorkPhase = TownWorkPhase.TravelToTown;
        _townTeleportAttempted = false;
        _townTeleportPending = false;
        ResetTownServiceProgress();
    }

    private bool IsTownWorkVisible() => _isInRecognizedTown;

    private bool CanDoTownWork()
    {
        // Manual town work can start only inside a recognized town, with no trip under way and a
        // living user.
        return IsTownWorkVisible() && _townWorkPhase == TownWorkPhase.None && _user is { IsDead: false };
    }

    private void BeginManualTownWork()
    {
        if (!CanDoTownWork())
        {
            return;
        }

        // Manual work turns auto play off, so a Validate failure ends the trip quietly instead of
        // stopping a run.
        _autoPlayEnabled = false;
        EndAutoPlayRun();
        _townWorkAutomatic = false;
        BeginTownServicePhase(TownWorkPhase.Sell);
    }

    /// <summary>
    /// Walks Sell, Repair, Buy from the given phase and settles on the first one that is enabled
    /// and has work. For example, with Sell disabled and Repair enabled but nothing damaged, Repair
    /// is logged as skipped and Buy is chosen if any quick-buy target is short. If none qualifies,
    /// the state becomes Validate.
    /// </summary>
    private void BeginTownServicePhase(TownWorkPhase phase)
    {
        var settings = _autoTownSettings ?? AutoTownSettings.Default;
        while (phase != TownWorkPhase.Validate)
        {
            var isEnabled = phase switch
            {
                TownWorkPhase.Sell => settings.CanAutoSell,
                TownWorkPhase.Repair => settings.CanAutoRepair,
                TownWorkPhase.Buy => settings.CanAutoBuy,
                _ => throw new InvalidOperationException("The town-work service phase is invalid.")
            };
            if (isEnabled && HasTownServiceWork(phase, settings))
            {
                var service = phase switch
                {
                    TownWorkPhase.Sell => NpcService.Sell,
                    TownWorkPhase.Repair => NpcService.Repair,
                    TownWorkPhase.Buy => NpcService.Buy,
                    _ => throw new InvalidOperationException("The town-work service phase is invalid.")
                };
                var missingQuickBuyItemIds = service == NpcService.Buy ? GetMissingQuickBuyItemIds() : null;
                var town = _lastRecognizedTown ?? throw new InvalidOperationException("Town work has no recognized town.");
                var townSafeZoneId = town.SafeZoneId;
                var placements = _worldKnowledge.NpcPlacements
                    .Where(value => value.TownSafeZoneId == townSafeZoneId &&
                        value.Service == service &&
                        (missingQuickBuyItemIds is null || TownWorkRules.CanQuickBuyAny(value, missingQuickBuyItemIds)))
                    .OrderBy(value => value.PlacementId);
                // Sell and Repair use only the lowest-PlacementId NPC of the town. Buy keeps every
                // NPC, ordered by PlacementId, that stocks a missing item. The list can be empty,
                // and the caller then advances the phase.
                _townNpcPlacements = (service == NpcService.Buy ? placements : placements.Take(1)).ToArray();
                _townWorkPhase = phase;
                // Passing false keeps the placements just assigned while resetting the index and
                // the pending flag.
                ResetTownServiceProgress(false);
                return;
            }

            if (isEnabled)
            {
                _autoPlayDiagnostics.Record("town.service-skipped", $"phase={phase} reason=no-work");
            }

            phase = phase switch
            {
                TownWorkPhase.Sell => TownWorkPhase.Repair,
                TownWorkPhase.Repair => TownWorkPhase.Buy,
                TownWorkPhase.Buy => TownWorkPhase.Validate,
                _ => throw new InvalidOperationException("The town-work service phase is invalid.")
            };
        }

        _townWorkPhase = TownWorkPhase.Validate;
        ResetTownServiceProgress();
    }

    private bool HasTownServiceWork(TownWorkPhase phase, AutoTownSettings settings) => phase switch
    {
        TownWorkPhase.Sell => HasQuickSellWork(),
        TownWorkPhase.Repair => HasRepairWork(settings),
        TownWorkPhase.Buy => HasQuickBuyWork(),
        _ => throw new InvalidOperationException("The town-work service phase is invalid.")
    };

    private bool HasQuickSellWork()
    {
        var modes = _quickSellModes;
        if (modes is null)
        {
            // With no quick-sell modes loaded, sell work is assumed so the Sell NPC is still
            // visited.
            return true;
        }

        // Sell work exists when the rules return any amount for the inventory stacks, ordered by
        // item id, with the quick-buy targets also passed in.
        return LootPreferenceRules.GetQuickSellAmounts(
            _inventory.Items.OrderBy(item => item.Id).Select(item =>
            {
                var definition = _inventory.GetDefinition(item.ItemDefinitionId);
                // A stack counts as sellable only if its mode allows it, the CannotSell restriction
                // bit is clear, and it would fetch a price above zero.
                var unrestricted = LootPreferenceRules.QuickSells(modes.GetValueOrDefault(definition.Id), item.AddedStats) &&
                    (definition.Restrictions & ItemRestrictions.CannotSell) == 0 &&
                    ItemSaleRules.GetUnitPrice(definition, item.CurrentDurability, Stats.Combine(item.AddedStats, item.EnhancementStats)) > 0;
                return new QuickSellStack(item.Id, item.ItemDefinitionId, item.Amount, unrestricted);
            }).ToArray(),
            _quickBuyTargets ?? new Dictionary<long, int>()).Count != 0;
    }

    /// <summary>
    /// Repair work exists when any equipped item passes ItemRepairRules.CanRepair. Carried items
    /// are not checked.
    /// </summary>
    private bool HasRepairWork(AutoTownSettings settings) =>
        _inventory.Equipment.Any(item =>
        {
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            return settings.CanAutoRepair && ItemRepairRules.CanRepair(definition, item.CurrentDurability, item.EnhancementStats);
        });

    private bool HasQuickBuyWork() => GetMissingQuickBuyItemIds().Count != 0;

    /// <summary>
    /// Item definition ids whose carried amount is below target. For example, a target of 10 with 4
    /// held lists that id. This throws when no targets are loaded, and every Buy-phase check
    /// depends on it.
    /// </summary>
    private HashSet<long> GetMissingQuickBuyItemIds()
    {
        return (_quickBuyTargets ?? throw new InvalidOperationException("Quick Buy targets are unavailable during town work."))
            .Where(target => _inventory.GetInventoryAmount(target.Key) < target.Value)
            .Select(target => target.Key)
            .ToHashSet();
    }

    private void ResetTownServiceProgress(bool resetPlacements = true)
    {
        if (resetPlacements)
        {
            // Placements are cleared only on a full reset. The index and the pending flag are
            // always reset.
            _townNpcPlacements = [];
        }
        _townNpcIndex = 0;
        _townActionPending = false;
    }

    private static NpcTownWorkAction GetTownWorkAction(TownWorkPhase phase) => phase switch
    {
        TownWorkPhase.Sell => NpcTownWorkAction.Sell,
        TownWorkPhase.Repair => NpcTownWorkAction.Repair,
        TownWorkPhase.Buy => NpcTownWorkAction.Buy,
        _ => throw new InvalidOperationException("The town-work phase has no NPC action.")
    };

    /// <summary>
    /// Returns the message for the first active trigger in this fixed priority order, or null when
    /// none is active.
    /// </summary>
    private string? GetUnresolvedTownTrigger()
    {
        var triggers = GetActiveTownTriggers();
        if ((triggers & TownTrigger.NoHealthPotions) != 0)
        {
            return _language.AutoTownNoHealthPotions;
        }

        if ((triggers & TownTrigger.NoManaPotions) != 0)
        {
            return _language.AutoTownNoManaPotions;
        }

        if ((triggers & TownTrigger.ZeroDurability) != 0)
        {
            return _language.AutoTownBrokenEquipment;
        }

        if ((triggers & TownTrigger.NoPoison) != 0)
        {
            return _language.AutoTownNoPoison;
        }

        if ((triggers & TownTrigger.NoAmulets) != 0)
        {
            return _language.AutoTownNoAmulets;
        }

        if ((triggers & TownTrigger.NoFreeSlots) != 0)
        {
            return _language.AutoTownNoFreeSlots;
        }

        return null;
    }

    /// <summary>
    /// Builds a flag set from the settings. For example, with health-potion and free-slot returns
    /// enabled, no usable health potion and a full bag, both NoHealthPotions and NoFreeSlots are
    /// set.
    /// </summary>
    private TownTrigger GetActiveTownTriggers()
    {
        bool HasCarriedType(ItemType type) =>
            _inventory.Items.Any(item => _inventory.GetDefinition(item.ItemDefinitionId).Type == type) ||
            _inventory.Equipment.Any(item => _inventory.GetDefinition(item.ItemDefinitionId).Type == type);

        // A potion counts only if the user can use it right now, judged by profile, class and
        // level, so carried but unusable potions still raise the trigger.
        bool HasPotion(ItemSubType type) => _inventory.Items.Any(item =>
        {
            var definition = _inventory.GetDefinition(item.ItemDefinitionId);
            return definition.SubType == type &&
                ItemUseRules.CanUse(definition, _user!.Appearance.Profile, _user.Appearance.Class, _user.Level);
        });

        var settings = _autoTownSettings ?? AutoTownSettings.Default;
        var triggers = TownTrigger.None;
        if (settings.ReturnWhenNoHealthPotions && !HasPotion(ItemSubType.HealthPotion))
        {
            triggers |= TownTrigger.NoHealthPotions;
        }

        if (settings.ReturnWhenNoManaPotions && !HasPotion(ItemSubType.ManaPotion))
        {
            triggers |= TownTrigger.NoManaPotions;
        }

        // Only repairable equipment at zero durability raises this trigger.
        if (settings.ReturnWhenZeroDurability &&
            _inventory.Equipment.Any(item => item.CurrentDurability == 0 && ItemRepairRules.IsRepairable(_inventory.GetDefinition(item.ItemDefinitionId))))
        {
            triggers |= TownTrigger.ZeroDurability;
        }

        // Poison and amulets count whether carried in the inventory or equipped.
        if (settings.ReturnWhenNoPoison && !HasCarriedType(ItemType.Poison))
        {
            triggers |= TownTrigger.NoPoison;
        }

        if (settings.ReturnWhenNoAmulets && !HasCarriedType(ItemType.Amulet))
        {
            triggers |= TownTrigger.NoAmulets;
        }

        if (settings.ReturnWhenNoFreeSlots && _inventory.FreeSlots == 0)
        {
            triggers |= TownTrigger.NoFreeSlots;
        }

        return triggers;
    }

    private void SetAutoTownTravelGoal()
    {
        var town = _lastRecognizedTown ?? throw new InvalidOperationException("Town work has no recognized-town destination.");
        SetAutoTownTravelGoal(new MapTravelGoal(town.MapId, new Point(town.X, town.Y), false, MapTravelGoalSource.AutoTown));
    }

    private void SetAutoTownNpcTravelGoal(KnownNpcPlacement placement) =>
        SetAutoTownTravelGoal(new MapTravelGoal(placement.MapId, new Point(placement.X, placement.Y), true, MapTravelGoalSource.AutoTown));

    private void SetAutoTownTravelGoal(MapTravelGoal goal)
    {
        // When the goal equals the current one, the route is left alone, so repeated polls during
        // travel do not force route rebuilding.
        if (_mapTravelGoal == goal)
        {
            return;
        }

        _mapTravelGoal = goal;
        InvalidateMapTravelRoute();
    }

    private void ClearAutoTownTravel()
    {
        // Only travel goals set by town work are cleared. Goals from other sources are left in
        // place.
        if (_mapTravelGoal?.Source == MapTravelGoalSource.AutoTown)
        {
            ClearMapTravel();
        }
    }

    private void EndTownWork()
    {
        ClearAutoTownTravel();
        // A teleport item use that has not been sent yet is dropped. One already sent is left to
        // finish.
        if (_townTeleportPending && _pendingItemUse is { RequestSent: false })
        {
            _pendingItemUse = null;
        }

        _townWorkPhase = TownWorkPhase.None;
        _townWorkAutomatic = false;
        _townTeleportAttempted = false;
        _townTeleportPending = false;
        ResetTownServiceProgress();
    }
}
