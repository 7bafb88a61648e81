/*
 * Drives the positioning side of automatic combat for ranged characters: it keeps a buffer from
 * threats and chooses to cast, retreat, approach or hold, with class-specific escape spells as a
 * fallback when no reachable destination exists. CreateAutoKitingAction is the hub. It scans the
 * visible objects and flips the shared _autoKitingRetreating flag with hysteresis: it enters
 * retreat below 4 cells and leaves at 6 or more. It passes chosen cells to
 * CreateAutoCombatTravelAction, which rewrites the shared _mapTravelGoal only when it changes. The
 * Mir3 Taoist and Wizard recovery helpers search a 21 by 21 cell square around the player for
 * landing cells. The remaining predicates classify monsters by AI kind, paralysis and whether they
 * can see or reach the player, the player's pets or temporary allies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using PrivoRa.Shared.Networking;
using ProtocolDirection = PrivoRa.Shared.MapDirection;
using ProtocolMagicType = PrivoRa.Shared.MagicType;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Returns one action per tick, or null to idle; earlier branches win, so any cast that is
    /// produced takes priority over moving. Trace: a wizard whose nearest threat is 3 cells away
    /// enters retreat, may still cast close-area magic, and otherwise travels to a retreat cell.
    /// Once the nearest threat is 6 or more cells away the flag clears, and the wizard approaches
    /// or holds while the target is at most 8 cells away and CanAutoRangedTargetFrom holds.
    /// </summary>
    private GameActionRequest CreateAutoKitingAction(
        UserObject user,
        MonsterObject target,
        long timestamp)
    {
        // Threats come from every visible monster, not just the target, so the target itself
        // counts whenever IsAutoKitingSafetyThreat accepts it.
        List<MonsterObject> threats = new();
        foreach (MapObject mapObject in _objects)
        {
            if (mapObject is MonsterObject monster && IsAutoKitingSafetyThreat(monster, timestamp))
            {
                threats.Add(monster);
            }
        }

        // The snapshot is the working threat list; the wizard filter below may replace it, and it
        // also feeds the retreat threat cells and both recovery helpers.
        MonsterObject[] snapshot = [.. threats];

        CharacterAppearance appearance = user.Appearance;
        bool isWizard =
            appearance.Profile is MirProfile.Mir2 or MirProfile.Mir3 &&
            appearance.Class == CharacterClass.Wizard;
        if (isWizard && snapshot.Length > 0)
        {
            // A null magic state yields an empty candidate list, which skips the filter entirely.
            MagicWindowEntry[] lethalCandidates = _magicState?.Entries.Where(
                entry => entry.Learned is { AutoUse: true } && CanAffordAndCast(entry, timestamp)).ToArray()
                ?? [];
            if (lethalCandidates.Length > 0)
            {
                WizardAutoPlaySelector oneCastSelector = GetAutoWizardSelector(timestamp, 0);
                // A threat closer than 6 cells is dropped when some learned auto-use spell that is
                // affordable and castable now is guaranteed to kill it in one cast, so it cannot
                // trigger a retreat; threats 6 or more cells away are always kept.
                snapshot = [.. snapshot.Where(
                    threat => GetCellDistance(user.Location, threat.FinalLocation) >= 6 ||
                              !oneCastSelector.CanGuaranteeOneCastKill(lethalCandidates, threat))];
            }
        }

        // With no threats, closest stays null and closestDistance stays int.MaxValue, which clears
        // any active retreat below and never selects close-area-only casting.
        MonsterObject closest = null;
        int closestDistance = int.MaxValue;
        foreach (MonsterObject candidate in snapshot)
        {
            int distance = GetCellDistance(user.Location, candidate.FinalLocation);
            // Equal distances go to the lowest ObjectId, so the choice does not depend on the
            // enumeration order of _objects.
            if (distance < closestDistance ||
                (distance == closestDistance && (closest is null || candidate.ObjectId < closest.ObjectId)))
            {
                closest = candidate;
                closestDistance = distance;
            }
        }

        // The gap between entering below 4 and leaving at 6 or more keeps the flag from toggling
        // every tick while a threat hovers at 4 or 5 cells; either switch drops the current travel
        // goal so the next move is chosen under the new mode.
        if (!_autoKitingRetreating && closestDistance < 4)
        {
            _autoKitingRetreating = true;
            ClearAutoCombatTravel();
            _autoPlayDiagnostics.Record(
                "kiting.enter-retreat",
                DescribeKitingThreat(closest, closestDistance) + " " + DescribeAutoPlayTarget(user, target));
        }
        else if (_autoKitingRetreating && closestDistance >= 6)
        {
            _autoKitingRetreating = false;
            ClearAutoCombatTravel();
            _autoPlayDiagnostics.Record(
                "kiting.exit-retreat",
                DescribeKitingThreat(closest, closestDistance) + " " + DescribeAutoPlayTarget(user, target));
        }

        // Taoist casting is attempted before anything else and receives the already updated
        // retreat flag.
        if (TryCreateAutoTaoistMagic(target, timestamp, out GameActionRequest taoistRequest, _autoKitingRetreating))
        {
            return taoistRequest;
        }

        // With a threat within three cells only close-area magic is cast; damage magic is aimed
        // only at targets within 8 cells.
        bool adjacentThreat = closestDistance < 3;
        // closeThreat covers exactly distance 3, so the two flags together mean a closest distance
        // below 4, the same bound that starts a retreat.
        bool closeThreat = !adjacentThreat && closestDistance < 4;
        if (isWizard &&
            TryCreateAutoWizardMagic(
                target,
                timestamp,
                out GameActionRequest wizardRequest,
                closeAreaOnly: adjacentThreat || closeThreat,
                maximumDamageTargetDistance: 8))
        {
            return wizardRequest;
        }

        // Retreat movement reads the flag after the update above, so a tick that has just entered
        // retreat already moves away.
        if (_autoKitingRetreating)
        {
            IReadOnlyDictionary<Point, int> distances = GetAutoCombatRouteDistances();
            Point[] threatCells = snapshot.Select(monster => monster.FinalLocation).ToArray();
            // The policy receives every snapshot threat cell, the route distances reachable from
            // the player and the availability check; 6 and false are fixed arguments to the
            // policy.
            if (!_wizardKitingPositionPolicy.TrySelectRetreatCell(
                    user.Location,
                    target.FinalLocation,
                    threatCells,
                    distances,
                    IsAutoPositionAvailable,
                    out Point retreat,
                    6,
                    false))
            {
                // With no retreat cell, the Mir3 Taoist escape and then the Mir3 Wizard escape are
                // tried; each returns false for any other profile or class, so other characters
                // fall through to idling.
                if (TryCreateAutoTaoistBlockedRouteRecovery(user, target, snapshot, timestamp, out GameActionRequest taoistRecovery))
                {
                    return taoistRecovery;
                }
                if (TryCreateAutoWizardKitingRecovery(
                        user,
                        target,
                        snapshot,
                        retreating: true,
                        timestamp,
                        out GameActionRequest recovery))
                {
                    return recovery;
                }
                // Clearing the goal stops any earlier destination from being followed while the
                // character idles.
                ClearAutoCombatTravel();
                RecordAutoPlayIdle(timestamp, "retreat-no-destination", user, target, closest, closestDistance);
                return null;
            }

            RecordKitingPosition("retreat", retreat, user, target, closest, closestDistance);
            return CreateAutoCombatTravelAction(retreat, timestamp);
        }

        // Outside retreat, the player moves only if the target is more than 8 cells away or cannot
        // be hit from the current cell; the approach cell must be at least 4 cells from the target
        // and must allow ranged targeting.
        if (GetCellDistance(user.Location, target.FinalLocation) > 8 ||
            !CanAutoRangedTargetFrom(target, user.Location))
        {
            IReadOnlyDictionary<Point, int> distances = GetAutoCombatRouteDistances();
            if (_wizardKitingPositionPolicy.TrySelectApproachCell(
                    user.Location,
                    target.FinalLocation,
                    distances,
                    AutoCombatMaximumRouteSteps,
                    origin => GetCellDistance(origin, target.FinalLocation) >= 4 &&
                              CanAutoRangedTargetFrom(target, origin),
                    IsAutoPositionAvailable,
                    out Point approach))
            {
                RecordKitingPosition("approach", approach, user, target, closest, closestDistance);
                return CreateAutoCombatTravelAction(approach, timestamp);
            }

            // When no approach cell lies within AutoCombatMaximumRouteSteps, the same recovery
            // chain runs in approach mode.
            if (TryCreateAutoTaoistBlockedRouteRecovery(user, target, snapshot, timestamp, out GameActionRequest taoistApproachRecovery))
            {
                return taoistApproachRecovery;
            }

            if (TryCreateAutoWizardKitingRecovery(
                    user,
                    target,
                    snapshot,
                    retreating: false,
                    timestamp,
                    out GameActionRequest approachRecovery))
            {
                return approachRecovery;
            }

            ClearAutoCombatTravel();
            RecordAutoPlayIdle(timestamp, "approach-no-destination", user, target, closest, closestDistance);
            return null;
        }

        // The target is within 8 cells, it can be hit from here and no cast was produced, so the
        // player stands still.
        ClearAutoCombatTravel();
        RecordAutoPlayIdle(timestamp, "hold-engagement-band", user, target, closest, closestDistance);
        return null;
    }

    /// <summary>
    /// Keeps a ranged character within 10 cells of its target without kiting. It returns null to
    /// stand when already inside that band; otherwise it travels to a reachable cell within 10
    /// cells, or stops travel when none exists.
    /// </summary>
    private GameActionRequest CreateAutoRangedHoldingAction(
        UserObject user,
        MonsterObject target,
        long timestamp)
    {
        if (GetCellDistance(user.Location, target.FinalLocation) <= 10)
        {
            ClearAutoCombatTravel();
            return null;
        }

        // Waiting for the dance return gives null without clearing travel, so any goal already set
        // is left in place.
        if (IsWaitingForAutomaticDanceReturn(user, timestamp))
        {
            return null;
        }

        IReadOnlyDictionary<Point, int> distances = GetAutoCombatRouteDistances();
        if (!_wizardKitingPositionPolicy.TrySelectApproachCell(
                user.Location,
                target.FinalLocation,
                distances,
                AutoCombatMaximumRouteSteps,
                origin => GetCellDistance(origin, target.FinalLocation) <= 10,
                IsAutoPositionAvailable,
                out Point destination))
        {
            ClearAutoCombatTravel();
            return null;
        }

        return CreateAutoCombatTravelAction(destination, timestamp);
    }

    /// <summary>
    /// Mir3 Taoist escape used when no reachable retreat or approach cell exists. It first tries
    /// Combat Kick on an adjacent threat whose far side is open. Otherwise it casts Transparency to
    /// a free cell within 10 cells, preferring the cell nearest the retained target and then the
    /// one farthest from the nearest threat.
    /// </summary>
    private bool TryCreateAutoTaoistBlockedRouteRecovery(
        UserObject user,
        MonsterObject retainedTarget,
        IReadOnlyList<MonsterObject> threats,
        long timestamp,
        out GameActionRequest request)
    {
        request = null;
        CharacterAppearance appearance = user.Appearance;
        if (appearance.Profile != MirProfile.Mir3 || appearance.Class != CharacterClass.Taoist)
        {
            return false;
        }

        if (TryGetAutoUseMagic(ProtocolMagicType.Mir3TaoistCombatKick, out MagicWindowEntry kickEntry) &&
            CanAffordAndCast(kickEntry, timestamp))
        {
            // Adjacent threats are tried in ObjectId order, so the first one whose far cell is
            // free decides the kick.
            foreach (MonsterObject adjacent in threats
                         .Where(threat => GetCellDistance(user.Location, threat.FinalLocation) == 1)
                         .OrderBy(threat => threat.ObjectId))
            {
                ProtocolDirection adjacentDirection = GetTaoistDirection(user, adjacent.FinalLocation);
                Point offset = MovementRules.GetOffset(adjacentDirection);
                // kickCell is the monster's cell shifted one step by the offset of
                // adjacentDirection: with an offset of (1,0) and the monster at (6,5), kickCell is
                // (7,5). It must lie on the map, be unblocked, not be a portal and not be
                // occupied.
                Point kickCell = new(
                    adjacent.FinalLocation.X + offset.X,
                    adjacent.FinalLocation.Y + offset.Y);
                if (kickCell.X >= 0 && kickCell.Y >= 0 && kickCell.X < _map.Width && kickCell.Y < _map.Height &&
                    !_map.IsBlocked(kickCell.X, kickCell.Y) && !IsPortalCell(kickCell.X, kickCell.Y) &&
                    !IsMovementOccupied(kickCell.X, kickCell.Y))
                {
                    _autoPlayDiagnostics.Record(
                        "taoist.recovery",
                        $"selected=CombatKick target={adjacent.ObjectId} " +
                        DescribeAutoPlayTarget(user, retainedTarget));
                    // The kick is cast on the player's own cell with no object id, so only the
                    // direction selects which side it acts on.
                    return TryCreateAutoMagicCast(
                        kickEntry,
                        targetObjectId: 0,
                        target: user.Location,
                        direction: adjacentDirection,
                        timestamp,
                        out request);
                }
            }
        }

        if (!TryGetAutoUseMagic(ProtocolMagicType.Mir3Transparency, out MagicWindowEntry transparency) ||
            !CanAffordAndCast(transparency, timestamp))
        {
            return false;
        }

        // The 21 by 21 square bounds the scan, and the distance check trims it to cells within 10,
        // excluding the player's own cell. With no threats every cell scores 10 on the threat key,
        // so ordering falls through to X and then Y.
        Point? selected = Enumerable.Range(-10, 21)
            .SelectMany(y => Enumerable.Range(-10, 21)
                .Select(x => new Point(user.Location.X + x, user.Location.Y + y)))
            .Where(cell => cell != user.Location &&
                           GetCellDistance(user.Location, cell) <= 10 &&
                           cell.X >= 0 && cell.Y >= 0 && cell.X < _map.Width && cell.Y < _map.Height &&
                           !_map.IsBlocked(cell.X, cell.Y) && !IsPortalCell(cell.X, cell.Y) &&
                           !IsMovementOccupied(cell.X, cell.Y))
            .OrderBy(cell => GetCellDistance(cell, retainedTarget.FinalLocation))
            .ThenByDescending(cell => threats.Count == 0
                ? 10
                : threats.Min(threat => GetCellDistance(cell, threat.FinalLocation)))
            .ThenBy(cell => cell.X)
            .ThenBy(cell => cell.Y)
            .Select<Point, Point?>(cell => cell)
            .FirstOrDefault();
        // Projecting to Point? makes FirstOrDefault return null when no cell qualifies, instead of
        // a default (0,0) that could be a real map cell.
        if (selected is not Point destination)
        {
            return false;
        }

        _autoPlayDiagnostics.Record(
            "taoist.recovery",
            $"selected=Transparency destination={destination.X},{destination.Y} " +
            DescribeAutoPlayTarget(user, retainedTarget));
        return TryCreateAutoMagicCast(
            transparency,
            targetObjectId: 0,
            target: destination,
            direction: GetTaoistDirection(user, destination),
            timestamp,
            out request);
    }

    /// <summary>
    /// Mir3 Wizard escape: it prefers Geo Manipulation to a scored cell near the player and falls
    /// back to Repulsion through TryCreateAutomaticTravelRepulsion. It returns false for other
    /// profiles or classes, or when neither spell produces a request.
    /// </summary>
    private bool TryCreateAutoWizardKitingRecovery(
        UserObject user,
        MonsterObject retainedTarget,
        IReadOnlyList<MonsterObject> threats,
        bool retreating,
        long timestamp,
        out GameActionRequest request)
    {
        request = null;
        CharacterAppearance appearance = user.Appearance;
        if (appearance.Profile != MirProfile.Mir3 || appearance.Class != CharacterClass.Wizard)
        {
            return false;
        }

        if (TryGetAutoUseMagic(ProtocolMagicType.Mir3GeoManipulation, out MagicWindowEntry geoEntry) &&
            CanAffordAndCast(geoEntry, timestamp) &&
            TrySelectGeoManipulationCell(user, retainedTarget, threats, retreating, out Point geoDestination))
        {
            _autoPlayDiagnostics.Record(
                "wizard.recovery",
                $"selected=GeoManipulation mode={(retreating ? "retreat" : "approach")} " +
                $"destination={geoDestination.X},{geoDestination.Y} " +
                DescribeAutoPlayTarget(user, retainedTarget));
            // The direction is derived from the raw offset to the destination, which can be up to
            // 10 cells on each axis.
            ProtocolDirection geoDirection = MovementRules.GetDirection(
                geoDestination.X - user.Location.X,
                geoDestination.Y - user.Location.Y);
            return TryCreateAutoMagicCast(
                geoEntry,
                targetObjectId: 0,
                target: geoDestination,
                direction: geoDirection,
                timestamp,
                out request);
        }

        // The repulsion helper fills request itself; a diagnostic is recorded only when it
        // succeeds.
        if (!TryCreateAutomaticTravelRepulsion(user, timestamp, out request))
        {
            return false;
        }

        _autoPlayDiagnostics.Record(
            "wizard.recovery",
            "selected=Repulsion mode=" + (retreating ? "retreat" : "approach") + " " +
            DescribeAutoPlayTarget(user, retainedTarget));
        return true;
    }

    /// <summary>
    /// Scans each cell within 10 cells of the player for a Geo Manipulation landing spot and keeps
    /// the best one by a fixed key order. Retreat mode accepts any available cell within 10 cells
    /// of the target. Approach mode needs 4 to 8 cells and a damaging line to the target. Returns
    /// false when no cell passes.
    /// </summary>
    private bool TrySelectGeoManipulationCell(
        UserObject user,
        MonsterObject retainedTarget,
        IReadOnlyList<MonsterObject> threats,
        bool retreating,
        out Point selected)
    {
        selected = default;
        bool found = false;
        bool selectedPreferred = false;
        int selectedThreatDistance = int.MinValue;
        int selectedPreferredError = int.MaxValue;
        int selectedMovementDistance = int.MaxValue;

        // The scan is row-major, with y outer and x inner, so a later candidate never has a
        // smaller (Y, X) pair than an earlier one, and exact ties keep the first cell found.
        for (int yDelta = -10;
             yDelta <= 10;
             yDelta++)
        {
            for (int xDelta = -10;
                 xDelta <= 10;
                 xDelta++)
            {
                Point candidate = new(user.Location.X + xDelta, user.Location.Y + yDelta);
                int movementDistance = GetCellDistance(user.Location, candidate);
                if (movementDistance <= 0 ||
                    movementDistance > 10 ||
                    !IsAutoPositionAvailable(candidate))
                {
                    continue;
                }

                int targetDistance = GetCellDistance(candidate, retainedTarget.FinalLocation);
                // Retreat only bounds the target distance at 10, while approach enforces the 4 to
                // 8 band plus CanAutoWizardDamageTargetFrom at the candidate cell.
                if (retreating
                        ? targetDistance > 10
                        : targetDistance < 4 ||
                          targetDistance > 8 ||
                          !CanAutoWizardDamageTargetFrom(retainedTarget, candidate))
                {
                    continue;
                }

                // With no threats every candidate gets int.MaxValue and counts as preferred, so
                // target-distance error and movement length decide.
                int threatDistance = threats.Count == 0
                    ? int.MaxValue
                    : threats.Min(threat => GetCellDistance(candidate, threat.FinalLocation));
                bool preferred = threatDistance >= 6;
                // The error is the distance from a 6-cell ideal: target distances 5 and 7 both
                // score 1, and 6 scores 0.
                int preferredError = Math.Abs(targetDistance - 6);

                // Retreat first restores a six-cell buffer when that is possible.
                bool better = !found ||
                              (retreating && preferred != selectedPreferred ? preferred :
                                  threatDistance != selectedThreatDistance ? threatDistance > selectedThreatDistance :
                                  preferredError != selectedPreferredError ? preferredError < selectedPreferredError :
                                  movementDistance != selectedMovementDistance ? movementDistance < selectedMovementDistance :
                                  candidate.Y < selected.Y || (candidate.Y == selected.Y && candidate.X < selected.X));
                // Keys in order: the preferred flag (retreat only), a larger nearest-threat
                // distance, a smaller error, a shorter move, then row order. Example: a cell with
                // threat distance 7 and error 2 beats one with threat distance 5 and error 0.
                if (!better)
                {
                    continue;
                }

                // Storing every key of the current winner lets later candidates be compared
                // without rescoring it.
                found = true;
                selected = candidate;
                selectedPreferred = preferred;
                selectedThreatDistance = threatDistance;
                selectedPreferredError = preferredError;
                selectedMovementDistance = movementDistance;
            }
        }

        return found;
    }

    /// <summary>
    /// Builds a same-map auto-combat travel goal and hands off to CreateMapTravel. The goal is
    /// replaced, and the route invalidated, only when it differs from the current one, so asking
    /// for the same cell each tick reuses the computed route.
    /// </summary>
    private GameActionRequest CreateAutoCombatTravelAction(Point desired, long timestamp)
    {
        MapTravelGoal goal = new(_mapId, desired, UseApproach: false, MapTravelGoalSource.AutoCombat);
        if (_mapTravelGoal != goal)
        {
            _mapTravelGoal = goal;
            InvalidateMapTravelRoute();
        }

        return CreateMapTravel(timestamp);
    }

    private void RecordKitingPosition(
        string mode,
        Point desired,
        UserObject user,
        MonsterObject target,
        MonsterObject closest,
        int closestDistance)
    {
        // Callers log before calling CreateAutoCombatTravelAction, so _mapTravelGoal still holds
        // the previous goal here, and only a changed kiting destination is recorded.
        if (_mapTravelGoal is { Source: MapTravelGoalSource.AutoCombat, MapId: long goalMapId, RequestedLocation: var goalLocation } &&
            goalMapId == _mapId &&
            goalLocation == desired)
        {
            return;
        }

        _autoPlayDiagnostics.Record(
            "kiting.position",
            $"mode={mode} desired={desired.X},{desired.Y} " +
            DescribeKitingThreat(closest, closestDistance) + " " +
            DescribeAutoPlayTarget(user, target));
    }

    /// <summary>
    /// Writes a sampled combat.idle diagnostic explaining why no action was produced.
    /// </summary>
    private void RecordAutoPlayIdle(
        long timestamp,
        string reason,
        UserObject user,
        MonsterObject target,
        MonsterObject closest,
        int closestDistance)
    {
        // When the sampler declines this timestamp, nothing is computed or logged.
        if (!_autoPlayDiagnostics.ShouldRecordSample("combat.idle", timestamp))
        {
            return;
        }

        // Steps are formatted with the invariant culture, an unreachable target prints
        // "unreachable", and castPositionMode from the same call chooses the mode label.
        string routeSteps = TryGetAutoCombatSelectionRouteSteps(
                target,
                out int steps,
                out bool castPositionMode)
            ? steps.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "unreachable";
        string mode = castPositionMode ? "cast-position" : "target";
        string goal = _mapTravelGoal is { } active
            ? $"{active.Source}:{active.MapId}:{active.RequestedLocation.X},{active.RequestedLocation.Y}"
            : "none";
        _autoPlayDiagnostics.Record(
            "combat.idle",
            $"reason={reason} canAct={user.CanAct(timestamp)} outstanding={user.HasOutstandingAction} " +
            $"retreating={_autoKitingRetreating} targetRouteSteps={routeSteps} " +
            $"targetRouteMode={mode} " +
            DescribeKitingThreat(closest, closestDistance) + $" goal={goal} " +
            DescribeAutoPlayTarget(user, target));
    }

    /// <summary>
    /// A null closest, meaning no threats, prints "none" for all three fields so the log layout
    /// stays the same.
    /// </summary>
    private static string DescribeKitingThreat(MonsterObject closest, int closestDistance)
    {
        return closest is null
            ? "closestObject=none closest=none closestDistance=none"
            : $"closestObject={closest.ObjectId} " +
              $"closest={closest.FinalLocation.X},{closest.FinalLocation.Y} " +
              $"closestDistance={closestDistance}";
    }

    /// <summary>
    /// True for the Mir2 spawner AI or the Mir3 stoning and stone AI kinds.
    /// </summary>
    private static bool IsSpawnerAutoCombatMonster(SubscribedMonsterDefinition definition)
    {
        return definition.Mir2AI == Mir2MonsterAI.Spawner ||
               definition.Mir3AI is Mir3MonsterAI.Stoning or Mir3MonsterAI.Stone;
    }

    /// <summary>
    /// Passive means one of the listed Mir2 or Mir3 AI kinds; the area-control checks below count
    /// such a monster only when it targets a local combatant or, if paralysed, not at all.
    /// </summary>
    private static bool IsPassiveAutoCombatMonster(SubscribedMonsterDefinition definition)
    {
        bool passive = definition.Mir2AI is Mir2MonsterAI.Destructible or Mir2MonsterAI.Cannon or
                   Mir2MonsterAI.Stone or Mir2MonsterAI.Guard or Mir2MonsterAI.Cat or
                   Mir2MonsterAI.Final or Mir2MonsterAI.ClawCannon ||
               definition.Mir3AI is Mir3MonsterAI.ArcherGuard or Mir3MonsterAI.CityGate or
                   Mir3MonsterAI.Destructible or Mir3MonsterAI.Couch;
        return passive;
    }

    // A Cannon/Cat-style shell has no walking or damage timer.
    private static bool IsIncapableAutoCombatMonster(MonsterObject monster)
    {
        return monster.MoveDelayMilliseconds == 0 && monster.AttackRange == 0;
    }

    /// <summary>
    /// A repulsor main target must be eligible, able to move or attack, able to see the player or a
    /// local ally, and, if paralysed, already within its attack range of one.
    /// </summary>
    private bool IsEffectiveRepulsorMainTarget(MonsterObject monster, long timestamp)
    {
        return IsEligibleAutoCombatTarget(monster) &&
               !IsIncapableAutoCombatMonster(monster) &&
               CanSeeAnyLocalCombatant(monster) &&
               (!monster.TryGetStatus(MonsterStatusKind.Paralysis, timestamp, out _) ||
                IsWithinAttackRangeOfLocalCombatant(monster));
    }

    private static bool IsProjectedEnergyRepulsorTarget(MonsterObject monster, UserObject user)
    {
        // Qualifies only monsters at or below the user's level that can be pushed.
        return monster.Definition.Basic is { } basic &&
               basic.Level <= user.Level &&
               (basic.Flags & MonsterFlags.CannotPush) == 0;
    }

    /// <summary>
    /// Paralysed monsters count only if non-passive and already within attack range of a local
    /// combatant; active ones count if non-passive, or if passive but targeting a local combatant.
    /// </summary>
    private bool IsEffectiveAreaControlSecondaryThreat(MonsterObject monster, long timestamp)
    {
        if (!IsEligibleAutoCombatTarget(monster) || IsIncapableAutoCombatMonster(monster) ||
            !CanSeeAnyLocalCombatant(monster))
        {
            return false;
        }

        if (monster.TryGetStatus(MonsterStatusKind.Paralysis, timestamp, out _))
        {
            return !IsPassiveAutoCombatMonster(monster.Definition) && IsWithinAttackRangeOfLocalCombatant(monster);
        }

        return !IsPassiveAutoCombatMonster(monster.Definition) || IsTargetingLocalCombatant(monster);
    }

    /// <summary>
    /// An active monster is immediate when it targets a local combatant that is not concealed from
    /// it; a paralysed one is immediate only when a local combatant is within its attack range.
    /// </summary>
    private bool IsImmediateAreaControlThreat(MonsterObject monster, long timestamp)
    {
        if (!monster.TryGetStatus(MonsterStatusKind.Paralysis, timestamp, out _))
        {
            return IsTargetingLocalCombatant(monster) &&
                   !IsLocalCombatantConcealedFrom(monster, monster.TargetObjectId, timestamp);
        }

        return IsWithinAttackRangeOfLocalCombatant(monster);
    }

    /// <summary>
    /// Checks the player first, then each owned pet on this map. A hidden player, or a pet with
    /// Hiding or MassHiding, is skipped unless the monster can see hidden. An attack range of zero
    /// or less always yields false.
    /// </summary>
    private bool IsWithinAttackRangeOfLocalCombatant(MonsterObject monster)
    {
        UserObject user = _user;
        if (monster.AttackRange <= 0)
        {
            return false;
        }

        if (!user.IsHiddenFromMonster(monster.CanSeeHidden) &&
            GetCellDistance(monster.FinalLocation, user.Location) <= monster.AttackRange)
        {
            return true;
        }

        return _ownedPets.Values.Any(pet =>
            pet.MapId == _mapId &&
            (monster.CanSeeHidden ||
             (!HasStatus(pet.Statuses, MonsterStatusKind.Hiding) &&
              !HasStatus(pet.Statuses, MonsterStatusKind.MassHiding))) &&
            GetCellDistance(monster.FinalLocation, new Point(pet.X, pet.Y)) <= monster.AttackRange);
    }

    /// <summary>
    /// Pets on the current map count at any distance when visible to the monster; a live temporary
    /// player owned by the user counts without any hiding check.
    /// </summary>
    private bool CanSeeAnyLocalCombatant(MonsterObject monster)
    {
        if (!_user.IsHiddenFromMonster(monster.CanSeeHidden))
        {
            return true;
        }

        if (_ownedPets.Values.Any(pet => pet.MapId == _mapId &&
                                         (monster.CanSeeHidden ||
                                          (!HasStatus(pet.Statuses, MonsterStatusKind.Hiding) &&
                                           !HasStatus(pet.Statuses, MonsterStatusKind.MassHiding)))))
        {
            return true;
        }

        return _objects.OfType<TemporaryPlayerObject>().Any(temporary =>
            temporary.OwnerObjectId == _user.ObjectId && !temporary.IsDead);
    }
}
