/*
 * Picks a target for automatic combat, works out how many route steps it takes to reach a place to
 * fight it from, and builds the movement or magic requests that follow. Reachable step distances
 * from the user's cell are cached per origin, map and navigation revision. The per-monster ranged
 * engagement cache is cleared whenever that distance map is rebuilt, so cached step counts always
 * refer to the current map. Route steps are found one of four ways: dormant approach, push-damage
 * placement, melee adjacency or ranged engagement. Suppressed targets are held as expiry
 * timestamps that are pruned lazily, and a Dance of Swallows escape can be planned toward a portal
 * or away from threats.
 */
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO.Compression;

namespace PrivoRa.Client.Scenes;
internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Owned monsters, monsters without a basic definition, monsters above the user's level and
    /// CannotPush monsters are refused outright. Since the level gap is then never negative, only a
    /// negative numerator can fail the final test. For example, numerator -2 with user level 30
    /// against level 29 gives -1 and fails, while user level 32 gives 1 and passes.
    /// </summary>
    private static bool CanShoulderDashPush(UserObject user, MonsterObject monster, MagicDefinition definition, int magicLevel)
    {
        if (monster.OwnerObjectId != 0 || monster.Definition.Basic is not { } basic || basic.Level > user.Level || basic.Flags.HasFlag(MonsterFlags.CannotPush))
        {
            return false;
        }

        return definition.GetParameter(MagicParameterType.SuccessChanceNumerator, magicLevel) + user.Level - basic.Level > 0;
    }

    /// <summary>
    /// Bounds are checked first so the map and portal queries only ever see in-range coordinates.
    /// _map must already be loaded.
    /// </summary>
    private bool IsSafeAutomaticDashCell(Point cell)
    {
        return cell.X >= 0 && cell.Y >= 0 && cell.X < _map!.Width && cell.Y < _map.Height
            && !_map.IsBlocked(cell.X, cell.Y)
            && !IsPortalCell(cell.X, cell.Y)
            && IsWithinAutoFollowLeash(cell);
    }

    /// <summary>
    /// A blocked or out-of-bounds cell never counts, and a plain walkable cell always does. A
    /// portal cell only counts when it is a source point of the selected portal on the current map,
    /// so with no selected portal every portal cell is rejected.
    /// </summary>
    private bool IsAutomaticTravelStaticExit(Point cell, MovementPortalKey? selectedPortal)
    {
        if (cell.X < 0 || cell.Y < 0 || cell.X >= _map!.Width || cell.Y >= _map.Height || _map.IsBlocked(cell.X, cell.Y)) return false;
        if (!IsPortalCell(cell.X, cell.Y)) return true;
        if (selectedPortal is not { } key) return false;
        return _worldKnowledge.Portals.Where(portal => portal.Key == key && portal.SourceMapId == _mapId)
            .SelectMany(portal => portal.SourcePoints)
            .Any(point => point.X == cell.X && point.Y == cell.Y);
    }

    private static bool IsAutomaticTravelRecoverySource(MapTravelGoalSource source)
    {
        return source is MapTravelGoalSource.Minimap or MapTravelGoalSource.Boss or MapTravelGoalSource.Portal
            or MapTravelGoalSource.Death or MapTravelGoalSource.AutoRevive or MapTravelGoalSource.AutoReturn;
    }

    /// <summary>
    /// Returns null with routeSteps int.MaxValue and usesEngagementRoute false when no candidate
    /// survives the filters. Lower priority numbers rank higher.
    /// </summary>
    private RemoteMapObject? SelectAutoCombatTarget(
        long timestamp,
        bool includeDeferredTargets,
        Func<RemoteMapObject, bool>? additionalEligibility,
        out int routeSteps,
        out bool usesEngagementRoute)
    {
        IReadOnlyDictionary<Point, int> distances = GetAutoCombatRouteDistances();
        RemoteMapObject? selected = null;
        int selectedSteps = int.MaxValue;
        int selectedDistance = int.MaxValue;
        bool selectedUsesEngagementRoute = false;
        int selectedPriority = int.MaxValue;
        // Computed before the loop so that, unless deferred targets are wanted, any candidate
        // whose priority is worse than the best one present is skipped without the cost of a route
        // search.
        int bestPresentPriority = GetBestPresentAutoCombatTargetPriority(additionalEligibility);
        foreach (RemoteMapObject candidate in _objects.OfType<RemoteMapObject>())
        {
            if (!IsEligibleAutoCombatAcquisitionTarget(candidate)
                || (additionalEligibility is not null && !additionalEligibility(candidate))
                || IsAutoCombatTargetSuppressed(candidate.ObjectId, timestamp))
            {
                continue;
            }

            int priority = GetAutoCombatTargetPriority(candidate);
            if (!includeDeferredTargets && priority > bestPresentPriority)
            {
                continue;
            }

            // Candidates with no reachable fighting position within the step limit are dropped
            // here.
            if (!TryGetAutoCombatSelectionRouteSteps(candidate, distances, out int candidateSteps, out bool candidateUsesEngagementRoute))
            {
                continue;
            }

            // Straight cell distance to the monster's final location, which ranks ahead of route
            // length.
            int candidateDistance = GetCellDistance(_user!.Location, candidate.FinalLocation);
            // The new candidate is skipped unless it beats the current pick on priority, then cell
            // distance, then route steps, then a lower ObjectId. For example, two priority-1
            // monsters both 3 cells away with 4 and 2 route steps resolve to the 2-step one. An
            // equal id keeps the earlier pick.
            if (selected is not null &&
                (priority > selectedPriority
                    || (priority == selectedPriority &&
                        (candidateDistance > selectedDistance
                            || (candidateDistance == selectedDistance &&
                                (candidateSteps > selectedSteps
                                    || (candidateSteps == selectedSteps &&
                                        candidate.ObjectId >= selected.ObjectId)))))))
            {
                continue;
            }

            selected = candidate;
            selectedSteps = candidateSteps;
            selectedDistance = candidateDistance;
            selectedUsesEngagementRoute = candidateUsesEngagementRoute;
            selectedPriority = priority;
        }

        routeSteps = selectedSteps;
        usesEngagementRoute = selectedUsesEngagementRoute;
        return selected;
    }

    /// <summary>
    /// Uses the shared cached distance map.
    /// </summary>
    private bool TryGetAutoCombatSelectionRouteSteps(
        RemoteMapObject monster,
        out int routeSteps,
        out bool usesEngagementRoute)
    {
        return TryGetAutoCombatSelectionRouteSteps(monster, GetAutoCombatRouteDistances(), out routeSteps, out usesEngagementRoute);
    }

    /// <summary>
    /// Dormant and push-damage monsters are checked before the kiting and melee settings, so those
    /// settings never affect them.
    /// </summary>
    private bool TryGetAutoCombatSelectionRouteSteps(
        RemoteMapObject monster,
        IReadOnlyDictionary<Point, int> distances,
        out int routeSteps,
        out bool usesEngagementRoute)
    {
        if (monster is MonsterObject { IsDormant: true } dormant)
        {
            usesEngagementRoute = true;
            bool reachable = TryGetDormantApproachCell(dormant, distances, out Point desired);
            // A failed search reports 0 steps.
            routeSteps = reachable ? distances[desired] : 0;
            return reachable;
        }

        if (monster is MonsterObject { RequiresPushDamage: true } pushMonster)
        {
            usesEngagementRoute = true;
            PushDamageDecision? decision = SelectAutoPushDamage(pushMonster, distances);
            routeSteps = decision?.RouteSteps ?? 0;
            return decision is not null;
        }

        // Null return settings count as melee enabled, because null != false holds.
        if (!IsAutoKitingEnabled() && _autoReturnSettings?.AutoMeleeAttackEnabled != false)
        {
            usesEngagementRoute = false;
            return TryGetAutoTargetRouteSteps(monster.FinalLocation, distances, out routeSteps);
        }

        usesEngagementRoute = true;
        return TryGetAutoRangedEngagementRouteSteps(monster, distances, out routeSteps);
    }

    /// <summary>
    /// Results, including failures stored as int.MaxValue, are cached per ObjectId. They are reused
    /// only while the monster's final location and the user's level are unchanged, so a failed
    /// search is not repeated every frame.
    /// </summary>
    private bool TryGetAutoRangedEngagementRouteSteps(
        RemoteMapObject monster,
        IReadOnlyDictionary<Point, int> distances,
        out int routeSteps)
    {
        if (_autoCombatEngagementRoutes.TryGetValue(monster.ObjectId, out var cached)
            && cached.Destination == monster.FinalLocation
            && cached.Level == _user!.Level)
        {
            routeSteps = cached.Steps;
            return cached.Steps != int.MaxValue;
        }

        // Wizards must also stand at least 4 cells from the monster. Every reachable cell is
        // accepted as a position.
        bool reachable = _wizardKitingPositionPolicy.TrySelectApproachCell(
            _user!.Location,
            monster.FinalLocation,
            distances,
            AutoCombatMaximumRouteSteps,
            origin => (_user.Appearance.Class != CharacterClass.Wizard || GetCellDistance(origin, monster.FinalLocation) >= 4)
                && CanAutoRangedTargetFrom(monster, origin),
            _ => true,
            out Point desired);
        int steps = reachable ? distances[desired] : int.MaxValue;
        _autoCombatEngagementRoutes[monster.ObjectId] = (monster.FinalLocation, _user.Level, steps);
        routeSteps = steps;
        return steps != int.MaxValue;
    }

    /// <summary>
    /// The approach cell must be within 3 cells of the dormant monster and pass
    /// IsAutoPositionAvailable.
    /// </summary>
    private bool TryGetDormantApproachCell(MonsterObject target, IReadOnlyDictionary<Point, int> distances, out Point desired)
    {
        return _wizardKitingPositionPolicy.TrySelectApproachCell(
            _user!.Location,
            target.FinalLocation,
            distances,
            AutoCombatMaximumRouteSteps,
            origin => GetCellDistance(origin, target.FinalLocation) <= 3,
            IsAutoPositionAvailable,
            out desired);
    }

    /// <summary>
    /// Player targets use the player damage check. Wizards on the Mir2 or Mir3 profile use their
    /// spell checks, and all other cases only need the monster within 10 cells.
    /// </summary>
    private bool CanAutoRangedTargetFrom(RemoteMapObject target, Point origin)
    {
        if (target is RemotePlayerObject player)
        {
            return CanAutoPlayerDamageTargetFrom(player, origin);
        }
        CharacterAppearance appearance = _user!.Appearance;
        MirProfile profile = appearance.Profile;
        bool preserveSpellRange = profile is MirProfile.Mir2 or MirProfile.Mir3 && appearance.Class == CharacterClass.Wizard;
        return preserveSpellRange
            ? CanAutoWizardDamageTargetFrom((MonsterObject)target, origin)
            : GetCellDistance(origin, target.FinalLocation) <= 10;
    }

    /// <summary>
    /// Beyond 8 cells this is always false. Otherwise the first learned auto-use entry that can hit
    /// from the origin decides it.
    /// </summary>
    private bool CanAutoWizardDamageTargetFrom(MonsterObject target, Point origin)
    {
        if (GetCellDistance(origin, target.FinalLocation) > 8)
        {
            return false;
        }

        foreach (MagicWindowEntry entry in _magicState?.Entries ?? [])
        {
            if (entry.Learned is not { AutoUse: true })
            {
                continue;
            }

            // A Frost Crunch entry that fails its conditions moves on to the next entry instead of
            // falling back to the general selector.
            if (entry.Definition.Type == MagicType.Mir2FrostCrunch)
            {
                if (target.Definition.Basic is not { } basic)
                {
                    continue;
                }

                int moveDelay = basic.MoveDelayMilliseconds;
                // Example: a move delay of 600 ms and level 20 against a cap of 25 qualifies,
                // while a delay of 0 or 900 ms or more is skipped.
                if (moveDelay is <= 0 or >= 900
                    || basic.Level >= entry.Definition.GetParameter(MagicParameterType.TargetLevelCap, entry.Learned!.Value.Level)
                    || GetCellDistance(origin, target.FinalLocation) > 10)
                {
                    continue;
                }

                return true;
            }

            if (WizardAutoPlaySelector.CanAcquireTargetFrom(entry, _user, target, origin))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Requires Dance of Swallows set to auto-use and affordable now. The first choice is a free
    /// source cell of the plan's current portal within 10 cells: nearest first, then lower Y, then
    /// lower X.
    /// </summary>
    private bool TryCreateAutomaticTravelDance(UserObject user, MapTravelPlan staticPlan, long timestamp, out GameActionRequest? request)
    {
        request = null;
        if (!TryGetAutoUseMagic(MagicType.Mir2DanceOfSwallows, out MagicWindowEntry danceEntry) || !CanAffordAndCast(danceEntry, timestamp))
        {
            return false;
        }

        IEnumerable<Point> portalCells = staticPlan.CurrentPortal is { } currentPortal
            ? _worldKnowledge.Portals.Where(portal => portal.Key == currentPortal && portal.SourceMapId == _mapId)
                .SelectMany(portal => portal.SourcePoints)
                .Select(point => new Point(point.X, point.Y))
            : Array.Empty<Point>();
        Point? destination = portalCells
            .Where(cell => GetCellDistance(user.Location, cell) <= 10 && !IsMovementOccupied(cell.X, cell.Y))
            .OrderBy(cell => GetCellDistance(user.Location, cell))
            .ThenBy(cell => cell.Y)
            .ThenBy(cell => cell.X)
            .Cast<Point?>()
            .FirstOrDefault();
        // With no usable portal cell, a safe free cell is chosen instead, preferring the farthest
        // distance from the nearest monster targeting the user, or from the user when none is.
        if (destination is null)
        {
            MonsterObject[] threats = _objects.OfType<MonsterObject>()
                .Where(monster => IsEligibleAutoCombatTarget(monster) && monster.TargetObjectId == user.ObjectId)
                .ToArray();
            // Range(-10, 21) yields offsets -10 through 10, a 21 by 21 square around the user.
            destination = Enumerable.Range(-10, 21)
                .SelectMany(y => Enumerable.Range(-10, 21)
                    .Select(x => new Point(user.Location.X + x, user.Location.Y + y)))
                .Where(cell => cell != user.Location
                    && GetCellDistance(user.Location, cell) <= 10
                    && IsSafeAutomaticDashCell(cell)
                    && !IsMovementOccupied(cell.X, cell.Y))
                .OrderByDescending(cell => threats.Length == 0 ? GetCellDistance(user.Location, cell) : threats.Min(threat => GetCellDistance(cell, threat.FinalLocation)))
                .ThenByDescending(cell => GetCellDistance(user.Location, cell))
                .ThenBy(cell => cell.Y)
                .ThenBy(cell => cell.X)
                .Cast<Point?>()
                .FirstOrDefault();
        }

        if (destination is not { } value)
        {
            return false;
        }

        // The direction is taken from the offset to the destination.
        MapDirection direction = MovementRules.GetDirection(value.X - user.Location.X, value.Y - user.Location.Y);
        bool created = TryCreateAutoMagicCast(danceEntry, 0, value, direction, timestamp, out request);
        // Origin and return deadline are recorded only when a magic cast request was made. The
        // deadline is 500 ms plus the skill duration, so a 1500 ms duration gives a return due
        // 2000 ms later in stopwatch ticks.
        if (request is MagicCastGameActionRequest)
        {
            _automaticDanceOriginMapId = _mapId;
            _automaticDanceOrigin = user.Location;
            _automaticDanceReturnDueAt = timestamp + ToStopwatchTicks(500 + danceEntry.Definition.GetDurationMilliseconds(danceEntry.Learned!.Value.Level));
            _autoPlayDiagnostics.Record(
                "assassin.dance-recovery",
                $"destination={value.X},{value.Y} portal={IsPortalCell(value.X, value.Y)} " +
                $"returnMs={danceEntry.Definition.GetDurationMilliseconds(danceEntry.Learned!.Value.Level)}");
        }
        return created;
    }

    /// <summary>
    /// One step is subtracted because melee only needs an adjacent cell. A distance of 6 gives 5
    /// steps, and a distance of 0 or 1 gives 0. A cell missing from the map fails with 0 steps.
    /// </summary>
    private static bool TryGetAutoTargetRouteSteps(
        Point target,
        IReadOnlyDictionary<Point, int> distances,
        out int routeSteps)
    {
        if (!distances.TryGetValue(target, out int distance))
        {
            routeSteps = 0;
            return false;
        }

        routeSteps = Math.Max(0, distance - 1);
        return routeSteps <= AutoCombatMaximumRouteSteps;
    }

    /// <summary>
    /// The cache is rebuilt when the user moves, the map changes or the navigation revision
    /// advances.
    /// </summary>
    private IReadOnlyDictionary<Point, int> GetAutoCombatRouteDistances()
    {
        Point origin = _user!.Location;
        long navigationRevision = _worldKnowledge.NavigationRevision;
        if (_autoCombatRouteDistances is not null
            && _autoCombatRouteOrigin == origin
            && _autoCombatRouteMapId == _mapId
            && _autoCombatRouteNavigationRevision == navigationRevision)
        {
            return _autoCombatRouteDistances;
        }

        HashSet<Point> portalCells = GetPortalCells();
        // Engagement step counts index this distance map, so they must be dropped with it.
        _autoCombatEngagementRoutes.Clear();
        // The search limit is one step past the maximum so that a monster standing one cell beyond
        // a full-length route still appears. Melee then subtracts that step back off.
        _autoCombatRouteDistances = MapPathPlanner.FindReachableStepDistances(
            _map!,
            (x, y) => portalCells.Contains(new Point(x, y)),
            origin,
            AutoCombatMaximumRouteSteps + 1);
        _autoCombatRouteOrigin = origin;
        _autoCombatRouteMapId = _mapId;
        _autoCombatRouteNavigationRevision = navigationRevision;
        return _autoCombatRouteDistances;
    }

    /// <summary>
    /// An expired entry is removed on lookup. A timestamp equal to the expiry counts as expired.
    /// </summary>
    private bool IsAutoCombatTargetSuppressed(long objectId, long timestamp)
    {
        if (!_autoCombatTargetSuppressions.TryGetValue(objectId, out long suppressedUntil))
        {
            return false;
        }
        if (timestamp < suppressedUntil)
        {
            return true;
        }

        _autoCombatTargetSuppressions.Remove(objectId);
        return false;
    }

    /// <summary>
    /// All expired entries are pruned first, and suppressing an already suppressed target restarts
    /// its timer.
    /// </summary>
    private void SuppressAutoCombatTarget(long objectId, long timestamp)
    {
        foreach (long key in _autoCombatTargetSuppressions.Where(entry => timestamp >= entry.Value).Select(entry => entry.Key).ToArray())
        {
            _autoCombatTargetSuppressions.Remove(key);
        }
        _autoCombatTargetSuppressions[objectId] = timestamp + ToStopwatchTicks(AutoCombatLostTargetSuppressionMilliseconds);
    }

    /// <summary>
    /// The push magic depends on profile and class. Null is returned unless it is set to auto-use
    /// and materials exist for one cast. Without a supplied map the cached distances are used.
    /// </summary>
    private PushDamageDecision? SelectAutoPushDamage(MonsterObject target, IReadOnlyDictionary<Point, int>? distances = null)
    {
        UserObject user = _user!;
        MagicType magicType = PushDamageAutoPlaySelector.GetMagic(user.Appearance.Profile, user.Appearance.Class);
        if (!TryGetAutoUseMagic(magicType, out MagicWindowEntry entry) || !HasAutoMagicMaterials(magicType, 1))
        {
            return null;
        }
        return PushDamageAutoPlaySelector.Select(
            user,
            target,
            entry,
            distances ?? GetAutoCombatRouteDistances(),
            IsAutoPositionAvailable,
            AutoCombatMaximumRouteSteps);
    }

    /// <summary>
    /// With no decision the target is suppressed and the intent cleared. If the user is away from
    /// the origin, a travel goal is set and the route is invalidated only when the goal changed, so
    /// an existing route is kept.
    /// </summary>
    private GameActionRequest? CreateAutoPushDamageAction(MonsterObject target, long timestamp)
    {
        UserObject user = _user!;
        if (SelectAutoPushDamage(target) is not { } decision)
        {
            SuppressAutoCombatTarget(target.ObjectId, timestamp);
            ClearAutoCombatTargetIntent();
            return null;
        }
        if (user.Location != decision.Origin)
        {
            MapTravelGoal goal = new(_mapId, decision.Origin, false, MapTravelGoalSource.AutoCombat);
            if (_mapTravelGoal != goal)
            {
                _mapTravelGoal = goal;
                InvalidateMapTravelRoute();
            }
            return CreateMapTravel(timestamp);
        }
        ClearAutoCombatTravel();
        // An active Dragon Repulse or a cooldown returns null without suppressing, so the same
        // target is retried later.
        if (decision.Entry.Definition.Type == MagicType.Mir3DragonRepulse && IsMagicEffectActive(MagicType.Mir3DragonRepulse, timestamp)
            || user.IsMagicOnCooldown(decision.Entry.Definition.Type, timestamp, true))
        {
            return null;
        }
        if (decision.Entry.Definition.Type == MagicType.Mir3DragonRepulse)
        {
            AssassinAutoPlaySelector selector = CreateAutoAssassinSelector(timestamp);
            // The cost is a per-mille share of max health, multiplied in long to avoid overflow.
            // For example, 2000 max health with cost 50 gives 100 HP.
            int blinkHpCost = (int)((long)user.MaxHealth * decision.Entry.Definition.GetManaCost(decision.Entry.Learned!.Value.Level) / 1000L);
            // Sums the two largest expected hits from focused threats. If health left after the
            // cost would not survive them, the target is suppressed.
            double twoHitDamage = selector.FocusedThreats.OrderByDescending(selector.GetExpectedIncomingDamagePerHit).Take(2).Sum(selector.GetExpectedIncomingDamagePerHit);
            if (user.Health - blinkHpCost <= twoHitDamage)
            {
                SuppressAutoCombatTarget(target.ObjectId, timestamp);
                ClearAutoCombatTargetIntent();
                return null;
            }
        }
        _autoPlayDiagnostics.Record("combat.push-damage", $"magic={decision.Entry.Definition.Type} target={target.ObjectId} expectedDamage={decision.ExpectedDamage:F2}");
        if (!TryCreateAutoMagicCast(decision.Entry, 0, user.Location, decision.Direction, timestamp, out GameActionRequest? request))
        {
            return null;
        }
        return request;
    }
}
