/*
 * Chooses the automated player's next action while fighting, travelling to or back to a hunting
 * map, or following the group leader; a null result means no request is sent this tick. Combat
 * works through a fixed priority chain: dormant approach, push damage, ranged retreat, queued dark
 * stone, class magic, kiting, ranged holding, then an adjacent attack or an approach step. Travel
 * goes to manual intent first, then return to the hunting map, then roaming or following. Each
 * travel branch sets `_mapTravelGoal` before calling `CreateMapTravel`, and changing the goal
 * invalidates the current route. A cached `HuntingJourneyRoute` lets target and loot checks ask
 * whether a cell lies ahead on the journey even after the live route is dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
	/// <summary>
	/// Branch order is the priority: each check returns before later ones run, so a dormant target
	/// never reaches the class-magic checks, and a queued dark stone ends the tick with no request.
	/// </summary>
	private GameActionRequest CreateAutoMonsterCombatAction(UserObject user, MonsterObject target, long timestamp)
    {
        if (target.IsDormant)
        {
            // Within 3 cells of a dormant target the user stops travelling and waits rather than
            // stepping closer.
            if (GetCellDistance(user.Location, target.FinalLocation) <= 3)
            {
                ClearAutoCombatTravel();
                return null;
            }

            if (!TryGetDormantApproachCell(target, GetAutoCombatRouteDistances(), out var dormantCell)) return null;

            return CreateAutoCombatApproach(dormantCell, timestamp);
        }
        if (target.RequiresPushDamage) return CreateAutoPushDamageAction(target, timestamp);
        if (TryCreateAutoRangedRetreat(user, target, timestamp, out var retreatRequest)) return retreatRequest;
        if (TryQueueAutoDarkStone(target, timestamp))
        {
            return null;
        }

        if (TryCreateAutoAssassinMagic(target, timestamp, out var skillRequest)) return skillRequest;
        if (TryCreateAutoWarriorMagic(target, timestamp, out skillRequest)) return skillRequest;
        if (IsAutoKitingEnabled()) return CreateAutoKitingAction(user, target, timestamp);
        if (TryCreateAutoTaoistMagic(target, timestamp, out skillRequest)) return skillRequest;
        if (TryCreateAutoWizardMagic(target, timestamp, out skillRequest)) return skillRequest;
        // A null settings object does not match this pattern, so melee stays allowed when no
        // settings are loaded.
        if (_autoReturnSettings is { AutoMeleeAttackEnabled: false }) return CreateAutoRangedHoldingAction(user, target, timestamp);

        var targetLocation = target.FinalLocation;
        // The position policy must accept a cell even when the target is adjacent; if it finds
        // none, travel is cleared and nothing is sent, so the adjacent attack below is skipped
        // too.
        if (!_combatPositionPolicy.TrySelectDesiredCell(user.Location, targetLocation, IsAutoPositionAvailable, out var desiredCell))
        {
            ClearAutoCombatTravel();
            return null;
        }

        // The direction comes from the cell delta; for example, a user at (10,10) and a target at
        // (11,9) give GetDirection(1, -1).
        if (GetCellDistance(user.Location, targetLocation) == 1)
        {
            ClearAutoCombatTravel();
            // While the attack cooldown runs, the method returns null without moving, so the user
            // stays adjacent instead of drifting.
            if (!user.CanAttack(timestamp)) return null;

            var adjacentDirection = MovementRules.GetDirection(targetLocation.X - user.Location.X, targetLocation.Y - user.Location.Y);
            var magicId = SelectAutoAttackMagic(target, adjacentDirection, timestamp);
            if (!user.TryAttack(adjacentDirection, magicId, target.ObjectId, timestamp, out var attackMessage)) return null;

            return new AttackGameActionRequest(attackMessage);
        }

        return CreateAutoCombatApproach(desiredCell, timestamp);
    }

    /// <summary>
    /// Returns true whenever a qualifying trap rock exists, even if no request results (cooldown or
    /// failed attack), so the caller treats the tick as handled; false only when no such attacker
    /// is found.
    /// </summary>
    private bool TryCreateTrapRockEscapeAction(
        UserObject user,
        long timestamp,
        out GameActionRequest request)
    {
        // Only Mir2 trap rocks that target this user from an adjacent cell and pass the
        // eligibility check qualify; ordering by ObjectId makes the pick deterministic when
        // several match.
        var attacker = _objects.OfType<MonsterObject>()
            .Where(monster => monster.Definition.Profile == MirProfile.Mir2 &&
                monster.Definition.Mir2AI == Mir2MonsterAI.TrapRock &&
                monster.TargetObjectId == user.ObjectId &&
                GetCellDistance(user.Location, monster.FinalLocation) == 1 &&
                IsEligibleAutoCombatTarget(monster))
            .OrderBy(monster => monster.ObjectId)
            .FirstOrDefault();
        if (attacker == null)
        {
            request = null;
            return false;
        }

        // Pins the attacker as the combat target and clears the preference override so later
        // selection does not swap it out.
        _autoCombatTarget = attacker;
        _autoCombatTargetPreferenceOverride = false;
        ClearAutoCombatTravel();
        // A pending dismount takes precedence; its request is returned and the attack waits for a
        // later tick.
        if (TryDismountForAction(timestamp, out request)) return true;
        if (!user.CanAttack(timestamp))
        {
            request = null;
            return true;
        }

        var direction = MovementRules.GetDirection(
            attacker.FinalLocation.X - user.Location.X,
            attacker.FinalLocation.Y - user.Location.Y);
        var magicId = SelectAutoAttackMagic(attacker, direction, timestamp);
        request = user.TryAttack(
            direction,
            magicId,
            attacker.ObjectId,
            timestamp,
            out var attackMessage)
            ? new AttackGameActionRequest(attackMessage)
            : null;
        return true;
    }

    private GameActionRequest CreateAutoHuntingTravelAction(
        UserObject user,
        AutoFollowContext? followContext,
        long timestamp)
    {
        // Priority is manual travel, then return to the hunting map, then roaming when there is no
        // follow context, and following otherwise.
        if (_manualTravelIntent is not null) return CreateManualTravelAction(timestamp);
        if (_returningToHuntingMap) return CreateAutoReturnAction(user, timestamp);
        if (followContext is not { } context) return CreateAutoRoamAction(user, timestamp);
        return CreateAutoFollowAction(user, context, timestamp);
    }

    private bool IsHuntingJourneyActive()
    {
        return _manualTravelIntent is not null || _returningToHuntingMap;
    }

    /// <summary>
    /// While a combat, harvest or loot target is set, the previously cached journey route is kept
    /// unchanged.
    /// </summary>
    private void PrepareHuntingJourneyRoute(long timestamp)
    {
        if (_autoCombatTarget != null ||
            _autoHarvestTarget != null ||
            _autoLootTarget != null) return;

        // Cleared first so a route from an earlier goal cannot survive when neither a live route
        // nor a matching recovery plan is found below.
        _huntingJourneyRoute = null;
        if (_manualTravelIntent is not null) SetManualTravelGoal();
        else SetAutoReturnTravelGoal();
        // The route is only checked when no step or map transition is pending, because the user's
        // location may lag behind the route during those.
        if (!_mapTravelStepPending &&
            !_mapTravelAwaitingTransition)
        {
            // The route is stale if its index is past the end or the cell at that index is not the
            // user's cell, for example after being pushed off the path.
            if (_mapTravelRoute != null &&
                (_mapTravelRouteIndex >= _mapTravelRoute.Count ||
                    _mapTravelRoute[_mapTravelRouteIndex] != _user.Location))
            {
                InvalidateMapTravelRoute();
            }
            if (_mapTravelRoute == null) TryCompleteBackgroundMapTravelPlan(timestamp);
        }

        if (_mapTravelRoute != null)
        {
            // Snapshots goal, map, navigation revision, points and index;
            // `IsAheadOnHuntingJourney` compares these against current state before trusting the
            // snapshot.
            _huntingJourneyRoute = new HuntingJourneyRoute(
                _mapTravelGoal!.Value,
                _mapId,
                _worldKnowledge.NavigationRevision,
                _mapTravelRoute,
                _mapTravelRouteIndex);
            return;
        }

        if (!_automaticTravelRecoveryPlan.HasValue) return;
        var recovery = _automaticTravelRecoveryPlan.Value;
        // The recovery plan is used only if it was requested for exactly the current goal, map,
        // origin cell and navigation revision; any mismatch leaves no cached route.
        if (_mapTravelGoal is not { } currentGoal ||
            recovery.Request.Goal != currentGoal ||
            recovery.Request.SourceMapId != _mapId ||
            recovery.Request.Origin != _user.Location ||
            recovery.Request.WorldRevision != _worldKnowledge.NavigationRevision)
        {
            return;
        }

        // Index 0 is used; the origin check above ties this plan to the user's current cell.
        _huntingJourneyRoute = new HuntingJourneyRoute(
            recovery.Request.Goal,
            _mapId,
            recovery.Request.WorldRevision,
            recovery.Plan.CurrentRoute,
            0);
    }

    /// <summary>
    /// Remote players and monsters targeting the user always qualify; monsters within 2 cells
    /// qualify if they target a local combatant or are the current target; anything else qualifies
    /// only if it lies ahead on the journey, so monsters behind are passed by.
    /// </summary>
    private bool IsHuntingJourneyCombatTarget(RemoteMapObject monster)
    {
        if (monster is RemotePlayerObject ||
            (monster as MonsterObject)?.TargetObjectId == _user!.ObjectId) return true;
        if (GetCellDistance(_user!.Location, monster.FinalLocation) <= 2 &&
            (IsTargetingLocalCombatant(monster) || monster == _autoCombatTarget)) return true;
        return IsAheadOnHuntingJourney(monster.FinalLocation);
    }

    private bool IsAheadOnHuntingJourney(Point location)
    {
        // A live route for a user or auto-return goal is used directly with its current index.
        if (_mapTravelGoal is
            { Source: MapTravelGoalSource.User or MapTravelGoalSource.AutoReturn } && _mapTravelRoute != null)
        {
            return HuntingTravelPolicy.IsAheadOnRoute(
                _user!.Location,
                location,
                _mapTravelRoute,
                _mapTravelRouteIndex);
        }

        // The cached route is trusted only on the same map and navigation revision, and only while
        // its goal still matches the manual intent or an auto-return goal for the current hunting
        // map.
        if (_huntingJourneyRoute is { } cached &&
            cached.MapId == _mapId &&
            cached.WorldRevision == _worldKnowledge.NavigationRevision &&
            (_manualTravelIntent?.Goal == cached.Goal ||
                (_returningToHuntingMap &&
                    cached.Goal is
                    {
                        Source: MapTravelGoalSource.AutoReturn,
                        MapId: var goalMapId
                    } &&
                    goalMapId == _autoHuntingMapId)))
        {
            // The user has moved since the snapshot, so the forward index is found again starting
            // from the cached index.
            return HuntingTravelPolicy.IsAheadOnRoute(
                _user!.Location,
                location,
                cached.Points,
                HuntingTravelPolicy.FindClosestForwardIndex(_user.Location, cached.Points, cached.Index));
        }

        return false;
    }

    /// <summary>
    /// Outside a journey everything may be collected; during one, only items within reach or ahead
    /// on the route.
    /// </summary>
    private bool CanCollectOnHuntingJourney(Point location, int reach)
    {
        return !IsHuntingJourneyActive() ||
            GetCellDistance(_user!.Location, location) <= reach ||
            IsAheadOnHuntingJourney(location);
    }

    private GameActionRequest CreateManualJourneyAction(long timestamp)
    {
        return _autoPlayEnabled
            ? CreateAutoPlayAction(timestamp)
            : CreateManualTravelAction(timestamp);
    }

    private GameActionRequest CreateManualTravelAction(long timestamp)
    {
        SetManualTravelGoal();
        return CreateMapTravel(timestamp);
    }

    private void SetManualTravelGoal()
    {
        // `Value` on an empty nullable throws, so callers must only call this while a manual
        // travel intent exists.
        var intent = _manualTravelIntent!.Value;
        // The goal is replaced and the route invalidated only on change, so calling this every
        // tick keeps the current route and index.
        if (_mapTravelGoal != intent.Goal)
        {
            _mapTravelGoal = intent.Goal;
            _mapTravelGoalDiagnosticId = intent.DiagnosticId;
            InvalidateMapTravelRoute();
        }
    }

    private GameActionRequest CreateAutoReturnAction(UserObject user, long timestamp)
    {
        // When following is expected, following replaces returning to the hunting map.
        if (IsAutoFollowExpected())
        {
            // With no usable leader or an unknown leader map (0), an auto-return goal is dropped
            // and nothing is sent.
            if (!TryGetAutoFollowContext(out var context) ||
                context.Leader.MapId == 0)
            {
                if (_mapTravelGoal is { Source: MapTravelGoalSource.AutoReturn }) ClearMapTravel();
                return null;
            }

            // The return is completed first so that following owns the travel goal from here on.
            CompleteAutoReturn();
            return CreateAutoFollowAction(user, context, timestamp);
        }

        // Auto return without a stored hunting map is treated as an invalid state and throws.
        if (_autoHuntingMapId is not { } huntingMapId) throw new InvalidOperationException("The automatic return has no hunting map.");
        if (_mapId == huntingMapId)
        {
            CompleteAutoReturn();
            return null;
        }

        SetAutoReturnTravelGoal();
        return CreateMapTravel(timestamp);
    }

    private bool IsAutoFollowExpected()
    {
        // All conditions must hold: no contest room recovery, no mining or manual travel intent,
        // the follow setting enabled, in a group, and not the leader.
        return !_contestRoomRecovery &&
            _miningIntent is null &&
            _manualTravelIntent is null &&
            _autoReturnSettings is { FollowGroupLeader: true } &&
            _groupState.InGroup &&
            !_groupState.SelfIsLeader;
    }

    private bool IsAutoFollowCombatActive()
    {
        // Adds to the follow conditions: auto play on, no travel combat, no town work, not
        // returning, and not in the local-hunting fallback.
        return _autoPlayEnabled &&
            _travelCombatContext is null &&
            _townWorkPhase == TownWorkPhase.None &&
            !_returningToHuntingMap &&
            IsAutoFollowExpected() &&
            !_autoFollowTravelFallback.IsHuntingLocally;
    }

    /// <summary>
    /// Mirrors the reachability checks of `CreateAutoFollowAction` without changing state; null
    /// means following is possible, otherwise a reason string is returned.
    /// </summary>
    private string? GetAutoFollowUnavailableReason(
        AutoFollowContext context)
    {
        if (context.Leader.MapId == 0) return "leader-location-unavailable";
        if (context.Leader.MapId == _mapId) return null;
        // With a portal breadcrumb for this leader, following works from the portal's source map
        // or whenever that map has known history.
        if (_autoFollowPortalBreadcrumb is { } breadcrumb &&
            breadcrumb.LeaderCharacterId == context.Leader.CharacterId)
        {
            if (breadcrumb.TraversalFailed) return "portal-traversal-failed";
            if (_mapId == breadcrumb.SourceMapId ||
                _worldKnowledge.TryGetHistory(
                    breadcrumb.SourceMapId,
                    out _))
            {
                return null;
            }
        }

        // Otherwise the leader's map must have known history.
        return _worldKnowledge.TryGetHistory(context.Leader.MapId, out _)
            ? null
            : "destination-unknown";
    }

    /// <summary>
    /// Bundles leader, both map ids, leader location and navigation revision for the fallback
    /// tracker.
    /// </summary>
    private AutoFollowTravelAttempt CreateAutoFollowTravelAttempt(
        AutoFollowContext context)
    {
        return new AutoFollowTravelAttempt(
            context.Leader.CharacterId,
            _mapId,
            context.Leader.MapId,
            context.Location,
            _worldKnowledge.NavigationRevision);
    }

    private bool ShouldAutoFollowHuntLocally(AutoFollowContext context)
    {
        var attempt = CreateAutoFollowTravelAttempt(context);
        // The occupancy snapshot is captured only when the tracker asks for one.
        var blockingOccupancy = _autoFollowTravelFallback.RequiresOccupancySnapshot
            ? CaptureMovementOccupiedCells()
            : null;
        return _autoFollowTravelFallback.ShouldHuntLocally(attempt, blockingOccupancy);
    }

    private void BeginAutoFollowHuntingFallback(
        AutoFollowContext context,
        string reason,
        IReadOnlySet<Point>? blockingOccupancy = null)
    {
        // The returned flag decides whether the fallback is recorded in diagnostics.
        var record = _autoFollowTravelFallback.MarkUnavailable(
            CreateAutoFollowTravelAttempt(context),
            blockingOccupancy);

        ClearAutoFollowTravel();
        _autoFollowCatchingUp = false;
        // The current map becomes the hunting map unless it is 0 or the user is dead or null
        // (`?.IsDead != false` is true for both), in which case it is cleared.
        _autoHuntingMapId = _mapId == 0 || _user?.IsDead != false ? null : _mapId;
        if (record)
        {
            _autoPlayDiagnostics.Record(
                "follow.fallback",
                $"reason={reason} leader={context.Leader.CharacterId} " +
                    $"leaderMap={context.Leader.MapId} map={_mapId}");
        }
    }

    private bool TryGetAutoFollowContext(
        [MaybeNullWhen(false)] out AutoFollowContext context)
    {
        if (!IsAutoFollowExpected() ||
            _groupState.Leader is not { IsOnline: true } leader)
        {
            context = default;
            return false;
        }

        var leaderLocation = new Point(leader.X, leader.Y);
        var leaderIsDead = leader.IsDead;
        // On the same map, the visible leader object's position and death state replace the
        // group-state values; SingleOrDefault throws if two objects share the id.
        if (leader.MapId == _mapId &&
            leader.PlayerObjectId != 0 &&
            _objects.OfType<RemotePlayerObject>().SingleOrDefault(
                player => player.ObjectId == leader.PlayerObjectId) is { } leaderObject)
        {
            leaderLocation = leaderObject.FinalLocation;
            leaderIsDead = leaderObject.IsDead;
        }

        // A different map gives int.MaxValue, which always starts catch-up below.
        var leaderDistance = leader.MapId == _mapId
            ? GroupFollowPositionPolicy.GetDistance(_user.Location, leaderLocation)
            : int.MaxValue;
        var wasCatchingUp = _autoFollowCatchingUp;
        // Hysteresis: catch-up starts beyond 6 cells and stops at 4 or fewer; 5 and 6 keep the
        // previous state, so a leader moving from 7 to 5 cells away still counts as catching up.
        if (leader.MapId != _mapId || leaderDistance > 6)
        {
            _autoFollowCatchingUp = true;
        }
        else if (leaderDistance <= 4)
        {
            _autoFollowCatchingUp = false;
        }
        // Logged only when the catch-up state flips.
        if (wasCatchingUp != _autoFollowCatchingUp)
        {
            _autoPlayDiagnostics.Record(
                "follow.catch-up",
                $"active={_autoFollowCatchingUp} leader={leader.CharacterId} " +
                    $"leaderMap={leader.MapId} map={_mapId} distance={leaderDistance}");
        }

        context = new AutoFollowContext(
            leader,
            leaderLocation,
            leaderIsDead,
            leaderDistance);
        return true;
    }

    private bool IsAutoFollowCombatTarget(
        AutoFollowContext context,
        RemoteMapObject monster,
        long timestamp)
    {
        var leaderTargetDistance = GroupFollowPositionPolicy.GetDistance(
            context.Location,
            monster.FinalLocation);
        // A null reason means the monster is accepted as a follow combat target.
        var rejectionReason = AutoFollowCombatPolicy.GetRejectionReason(
            context.Leader.MapId == _mapId,
            context.LeaderIsDead,
            context.Distance,
            leaderTargetDistance,
            IsTargetingLocalCombatant(monster));
        if (rejectionReason == null) return true;

        // Rejections are logged only when the sampler allows one for this key at this time.
        if (_autoPlayDiagnostics.ShouldRecordSample(
            "follow.target-rejected",
            timestamp))
        {
            _autoPlayDiagnostics.Record(
                "follow.target-rejected",
                $"reason={rejectionReason} leader={context.Leader.CharacterId} " +
                    $"leaderMap={context.Leader.MapId} map={_mapId} " +
                    $"leaderDistance={context.Distance} targetLeaderDistance={leaderTargetDistance} " +
                    $"targetObject={monster.ObjectId}");
        }

        return false;
    }

    private GameActionRequest CreateAutoFollowAction(
        UserObject user,
        AutoFollowContext context,
        long timestamp)
    {
        // Following drops harvest and loot intents so they cannot compete with travel.
        ClearAutoHarvestIntent();
        ClearAutoLootIntent();
        if (context.Leader.MapId == 0)
        {
            BeginAutoFollowHuntingFallback(
                context,
                "leader-location-unavailable");
            return null;
        }
        // The hunting map tracks the leader's map so a later fallback or return targets it.
        _autoHuntingMapId = context.Leader.MapId;

        if (_autoFollowPortalBreadcrumb is { } breadcrumb &&
            breadcrumb.LeaderCharacterId == context.Leader.CharacterId)
        {
            // On the leader's map the breadcrumb is dropped; a failed traversal falls back to
            // local hunting; on the source map the user walks to the portal cell.
            if (context.Leader.MapId == _mapId) _autoFollowPortalBreadcrumb = null;
            else if (breadcrumb.TraversalFailed)
            {
                BeginAutoFollowHuntingFallback(
                    context,
                    "portal-traversal-failed");
                return null;
            }
            else if (_mapId == breadcrumb.SourceMapId)
            {
                SetAutoFollowTravelGoal(new MapTravelGoal(
                    breadcrumb.SourceMapId,
                    breadcrumb.SourceLocation,
                    false,
                    MapTravelGoalSource.AutoFollowPortal));

                return CreateMapTravel(timestamp);
            }

            // A portal goal while off the source map means the portal was crossed; the breadcrumb
            // and travel are cleared, and if the leader is not here either, nothing is sent this
            // tick.
            if (_mapTravelGoal is { Source: MapTravelGoalSource.AutoFollowPortal })
            {
                _autoPlayDiagnostics.Record(
                    "follow.portal-traversal",
                    $"status=arrived leader={breadcrumb.LeaderCharacterId} " +
                        $"sourceMap={breadcrumb.SourceMapId} destinationMap={_mapId}");
                _autoFollowPortalBreadcrumb = null;
                ClearAutoFollowTravel();
                if (context.Leader.MapId != _mapId) return null;
            }
            else if (!_worldKnowledge.TryGetHistory(
                breadcrumb.SourceMapId,
                out _))
            {
                // An unknown source map drops the breadcrumb and routes directly toward the
                // leader's map below.
                _autoFollowPortalBreadcrumb = null;
            }
            else
            {
                // A known source map is travelled to first, under the plain AutoFollow source.
                SetAutoFollowTravelGoal(new MapTravelGoal(
                    breadcrumb.SourceMapId,
                    breadcrumb.SourceLocation,
                    false,
                    MapTravelGoalSource.AutoFollow));
                return CreateMapTravel(timestamp);
            }
        }

        // Cross-map following needs history for the leader's map; without it the follower hunts
        // locally.
        if (context.Leader.MapId != _mapId)
        {
            _autoFollowCatchingUp = true;
            if (!_worldKnowledge.TryGetHistory(
                context.Leader.MapId,
                out _))
            {
                BeginAutoFollowHuntingFallback(
                    context,
                    "destination-unknown");
                return null;
            }

            SetAutoFollowTravelGoal(new MapTravelGoal(
                context.Leader.MapId,
                context.Location,
                true,
                MapTravelGoalSource.AutoFollow));
            return CreateMapTravel(timestamp);
        }

        // Outside catch-up, formation moves run only while the leader is within 1 cell; otherwise
        // follow travel is cleared and nothing is sent.
        if (!_autoFollowCatchingUp && context.Distance >= 2)
        {
            ClearAutoFollowTravel();
            return null;
        }

        // A formation cell that cannot be chosen starts the fallback, passing the current
        // occupancy so it can tell later whether the blockage changed.
        if (!GroupFollowPositionPolicy.TrySelectDestination(
            user.Location,
            context.Location,
            user.CharacterId,
            _groupState.Members,
            IsAutoPositionAvailable,
            out var destination))
        {
            BeginAutoFollowHuntingFallback(
                context,
                "formation-unavailable",
                CaptureMovementOccupiedCells());
            return null;
        }

        var goal = new MapTravelGoal(
            _mapId,
            destination,
            false,
            MapTravelGoalSource.AutoFollow);
        // Logs formation changes only; `SetAutoFollowTravelGoal` also logs the destination.
        if (_mapTravelGoal != goal)
        {
            _autoPlayDiagnostics.Record(
                "follow.formation",
                $"leader={context.Leader.CharacterId} distance={context.Distance} " +
                    $"destination={destination.X},{destination.Y}");
        }

        SetAutoFollowTravelGoal(goal);
        return CreateMapTravel(timestamp);
    }

    /// <summary>
    /// Equal goals return early, keeping the route and its index across ticks.
    /// </summary>
    private void SetAutoFollowTravelGoal(MapTravelGoal goal)
    {
        if (_mapTravelGoal == goal)
        {
            return;
        }

        _mapTravelGoal = goal;
        InvalidateMapTravelRoute();
        _autoPlayDiagnostics.Record(
            "follow.destination",
            $"source={goal.Source} map={goal.MapId} " +
                $"destination={goal.RequestedLocation.X},{goal.RequestedLocation.Y}");
    }

    private void ClearAutoFollowTravel()
    {
        // Only travel owned by following is cleared; user and auto-return goals stay in place.
        if (_mapTravelGoal is not
            {
                Source:
                    MapTravelGoalSource.AutoFollow or
                    MapTravelGoalSource.AutoFollowPortal
            })
        {
            return;
        }

        ClearMapTravel();
    }

    /// <summary>
    /// Resets all follow state: fallback tracker, catch-up flag, breadcrumb and follow-owned
    /// travel.
    /// </summary>
    private void ClearAutoFollowIntent()
    {
        _autoFollowTravelFallback.Clear();
        _autoFollowCatchingUp = false;
        _autoFollowPortalBreadcrumb = null;
        ClearAutoFollowTravel();
    }
}
