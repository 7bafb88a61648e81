/*
 * Picks what automated play does next with floor items, harvestable monsters and combat magic.
 * Each choice runs world objects through chains of eligibility checks and turns the chosen target
 * into an action request. Loot and harvest targets are taken nearest first. They are then either
 * acted on in place or reached by setting the shared map travel goal and dropping the cached
 * route. Magic casts pass an auto-use lookup, a mana, cooldown and materials check, and a dismount
 * step before the user object builds the cast message. Sampled diagnostics record blocked casts
 * and skipped spells.
 */
namespace PrivoRa.Client.Scenes;

using System.Drawing;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

internal sealed partial class GameScene
{
    /// <summary>
    /// Each floor item goes through the reachability check once. Reachable ones are ordered by
    /// straight cell distance from the user, then by route steps, then by object id, so ties always
    /// resolve the same way. Example: two items both 2 cells away with 4 and 3 route steps; the
    /// 3-step one wins. Returns null when no item is reachable.
    /// </summary>
    private FloorItemObject? SelectAutoLootTarget(
        long timestamp,
        AutoFollowContext? followContext,
        IReadOnlyDictionary<Point, int> distances) =>
        _objects
            .OfType<FloorItemObject>()
            .Select(item =>
            {
                var reachable = TryGetAutoLootRouteSteps(item, timestamp, followContext, distances, out var routeSteps);
                return new { Item = item, Reachable = reachable, RouteSteps = routeSteps };
            })
            .Where(candidate => candidate.Reachable)
            .OrderBy(candidate => GetCellDistance(_user.Location, candidate.Item.Location))
            .ThenBy(candidate => candidate.RouteSteps)
            .ThenBy(candidate => candidate.Item.ObjectId)
            .Select(candidate => candidate.Item)
            .FirstOrDefault();

    private bool TryGetAutoLootRouteSteps(
        FloorItemObject item,
        long timestamp,
        AutoFollowContext? followContext,
        IReadOnlyDictionary<Point, int> distances,
        out int routeSteps)
    {
        // Set before any early return so the out value is defined on every false result.
        routeSteps = 0;
        // Because && binds tighter than ||, this rejects in three cases. First, the item fails
        // general eligibility. Second, it is not the current auto-loot target and lies outside the
        // hunting-journey area for the pickup radius. Third, a follow context exists and the
        // follow policy refuses, given the leader's death, whether the leader is on this map, the
        // follow distance and the item's distance from the follow location.
        if (!IsEligibleAutoLootTarget(item, timestamp) ||
            (!ReferenceEquals(item, _autoLootTarget) &&
             !CanCollectOnHuntingJourney(item.Location, Math.Max(0, _user.Stats[StatType.PickupRadius])) ||
             followContext is { } context &&
             !AutoFollowCollectionPolicy.CanLoot(
                context.LeaderIsDead,
                context.Leader.MapId == _mapId,
                context.Distance,
                GroupFollowPositionPolicy.GetDistance(context.Location, item.Location))))
            return false;
        // Route steps are read from the distance map the caller precomputed, not recalculated per
        // item.
        return TryGetAutoTargetRouteSteps(item.Location, distances, out routeSteps);
    }

    /// <summary>
    /// Player drops and ignored or suppressed object ids never qualify. Deferral is checked against
    /// the current inventory revision. Gold qualifies regardless of inventory space, while any
    /// other item needs the inventory to accept its full amount.
    /// </summary>
    private bool IsEligibleAutoLootTarget(FloorItemObject item, long timestamp) =>
        !item.IsPlayerDrop &&
        !_ignoredAutoLootObjectIds.Contains(item.ObjectId) &&
        !IsAutoPickupSuppressed(_autoLootSuppressions, item.ObjectId, timestamp) &&
        !item.IsPickupDeferred(_inventory.Revision) &&
        (item.Definition.SubType == ItemSubType.Gold ||
         _inventory.CanGainFloorItem(item.Definition.Id, item.Amount));

    /// <summary>
    /// Picks up anything eligible within pickup radius, whether or not it is the current loot
    /// target. This only runs during autoplay with a living, unmounted user, a nonzero map id and
    /// no confirmation or death window open.
    /// </summary>
    private void TryQueueOpportunisticAutoPickup(long timestamp)
    {
        if (!_autoPlayEnabled || _user is not { IsDead: false, IsMounted: false } user ||
            _mapId == 0 ||
            _confirmationDialog?.IsOpen == true ||
            _deathWindow?.IsOpen == true)
            return;

        // A negative pickup radius is clamped to zero, so only items on the user's own cell match.
        var radius = Math.Max(0, user.Stats[StatType.PickupRadius]);
        // On success the queued pickup's object id is recorded as submitted; the null-forgiving
        // access relies on a true result leaving the pending pickup set.
        if (TryQueueFloorItemPickup(item =>
                GetCellDistance(user.Location, item.Location) <= radius &&
                IsEligibleAutoLootTarget(item, timestamp)))
            _submittedAutoLootObjectId = _pendingFloorItemPickup!.Value.Message.ObjectId;
    }

    /// <summary>
    /// Within pickup radius, a needed dismount takes priority and is returned as the request.
    /// Otherwise travel is cleared and the pickup is queued, returning null because the pickup goes
    /// through its own queue rather than an action request. Out of radius, travel heads to the
    /// item's cell.
    /// </summary>
    private GameActionRequest? CreateAutoLootAction(UserObject user, FloorItemObject target, long timestamp)
    {
        var radius = Math.Max(0, user.Stats[StatType.PickupRadius]);
        if (GetCellDistance(user.Location, target.Location) <= radius)
        {
            if (TryDismountForAction(timestamp, out var dismount))
                return dismount;

            ClearAutoLootTravel();
            if (TryQueueFloorItemPickup(candidate => ReferenceEquals(candidate, target)))
                _submittedAutoLootObjectId = target.ObjectId;
            return null;
        }

        var destination = new MapTravelGoal(_mapId, target.Location, false, MapTravelGoalSource.AutoLoot);
        // The goal is replaced and the route invalidated only when it differs, so an unchanged
        // goal keeps its cached route from call to call.
        if (_mapTravelGoal != destination)
        {
            _mapTravelGoal = destination;
            InvalidateMapTravelRoute();
        }

        return CreateMapTravel(timestamp);
    }

    private static bool IsScarecrow(SubscribedMonsterDefinition definition) =>
        definition.Image == (definition.Profile == MirProfile.Mir2 ? 7 : 7);

    /// <summary>
    /// Hands the shared rule the monster's ownership relations: whether it is owned at all, and
    /// whether the owner is the local user, a group member, a guild member or a brown or red
    /// player. A null attack mode is passed as 0.
    /// </summary>
    private bool IsEligiblePhysicalAttackTarget(MonsterObject monster) =>
        MonsterAttackRules.IsEligiblePhysicalTarget(
            monster.IsDead, monster.OwnerObjectId != 0, IsScarecrow(monster.Definition),
            _attackMode ?? 0,
            monster.OwnerObjectId == _user.ObjectId,
            _groupMemberObjectIds.Contains(monster.OwnerObjectId),
            _guildMemberObjectIds.Contains(monster.OwnerObjectId),
            IsOwnerRedBrown(monster.OwnerObjectId));

    /// <summary>
    /// An owner id of 0 short-circuits the scan. Otherwise the owner must be a visible remote
    /// player with Brown or Red criminality; an owner not among the objects counts as neither.
    /// </summary>
    private bool IsOwnerRedBrown(long ownerObjectId) =>
        ownerObjectId != 0 && _objects.OfType<RemotePlayerObject>().Any(player =>
            player.ObjectId == ownerObjectId &&
            player.Criminality is PlayerCriminality.Brown or PlayerCriminality.Red);

    private static bool IsGuardMonster(MonsterObject monster) =>
        MonsterAIRules.IsGuard(monster.Definition.Profile, monster.Definition.AI);

    /// <summary>
    /// Only unowned monsters qualify, plus scarecrows even when owned. Guards, monsters failing the
    /// physical-attack rule and monsters claimed by another combatant are excluded.
    /// </summary>
    private bool IsEligibleAutoCombatTarget(MonsterObject monster) =>
        (monster.OwnerObjectId == 0 || IsScarecrow(monster.Definition)) &&
        !IsGuardMonster(monster) &&
        IsEligiblePhysicalAttackTarget(monster) &&
        !IsClaimedByAnotherCombatant(monster);

    /// <summary>
    /// A monster with no stored preference is treated as Normal.
    /// </summary>
    private MonsterAutoTargetMode GetMonsterAutoTargetMode(long monsterId) =>
        _monsterTargetPreferences.GetValueOrDefault(monsterId, MonsterAutoTargetMode.Normal);

    /// <summary>
    /// Acquiring a new target adds two filters: ignored low-level town monsters are skipped, and
    /// the per-monster preference is checked against whether the monster is targeting a local
    /// combatant.
    /// </summary>
    private bool IsEligibleAutoCombatAcquisitionTarget(MonsterObject monster) =>
        IsEligibleAutoCombatTarget(monster) &&
        !IsIgnoredLowLevelTownMonster(monster) &&
        MonsterAutoTargetRules.AllowsAutomaticTarget(
            GetMonsterAutoTargetMode(monster.MonsterId),
            IsTargetingLocalCombatant(monster));

    /// <summary>
    /// Unlike acquisition, owned monsters are allowed and skip the claimed check, and dormant ones
    /// are excluded. An ignored low-level town monster stays allowed only when it is the current
    /// combat target and the preference override is set.
    /// </summary>
    private bool IsEligibleAutomaticReasoningTarget(MonsterObject monster) =>
        !monster.IsDormant &&
        !IsGuardMonster(monster) &&
        IsEligiblePhysicalAttackTarget(monster) &&
        (monster.OwnerObjectId != 0 || !IsClaimedByAnotherCombatant(monster)) &&
        (!IsIgnoredLowLevelTownMonster(monster) ||
         (_autoCombatTargetPreferenceOverride && ReferenceEquals(monster, _autoCombatTarget))) &&
        MonsterAutoTargetRules.AllowsAutomaticTarget(
            GetMonsterAutoTargetMode(monster.MonsterId),
            IsTargetingLocalCombatant(monster));

    /// <summary>
    /// Threats are eligible monsters targeting the user, within their own attack range measured
    /// from their final location, with positive expected maximum damage.
    /// </summary>
    private MonsterObject[] GetFocusedPositiveDamageThreats(UserObject user) =>
        _objects.OfType<MonsterObject>()
            .Where(monster =>
                IsEligibleAutoCombatTarget(monster) && monster.TargetObjectId == user.ObjectId &&
                GetCellDistance(monster.FinalLocation, user.Location) <= monster.AttackRange &&
                GetExpectedIncomingMaximumDamage(monster) > 0)
            .ToArray();

    /// <summary>
    /// Each charge takes the current request id, and the counter advances afterwards, so ids
    /// increase in queue order.
    /// </summary>
    private void QueueAutoWarriorCharge(MagicType magic) =>
        _pendingMagicCharges.Enqueue(new(_nextMagicChargeRequestId++, magic));

    /// <summary>
    /// Yields no request and false when the spell is not learned with auto-use, mana is short, it
    /// is on cooldown or materials are missing.
    /// </summary>
    private bool TryCreateAutoMagicCast(MagicType magic, long targetObjectId, Point target, MapDirection direction, long timestamp, out GameActionRequest? request)
    {
        if (!TryGetAutoUseMagic(magic, out var entry) || !CanAffordAndCast(entry, timestamp))
        {
            request = null;
            return false;
        }

        return TryCreateAutoMagicCast(entry, targetObjectId, target, direction, timestamp, out request);
    }

    /// <summary>
    /// A needed dismount is returned first. A true result with a null request means the cast was
    /// attempted but the user object refused it. False is never returned here; only the overload
    /// above returns false.
    /// </summary>
    private bool TryCreateAutoMagicCast(
        MagicWindowEntry entry,
        long targetObjectId,
        Point target,
        MapDirection direction,
        long timestamp,
        out GameActionRequest? request,
        bool ignoreCurrentCooldown = false)
    {
        if (TryDismountForAction(timestamp, out request))
            return true;

        // Learned is taken as set; the auto-use lookup only returns entries whose Learned value is
        // present.
        var learned = entry.Learned!.Value;
        if (!_user.TryCastMagic(
                entry.Definition.Type,
                learned.Level,
                entry.Definition.CooldownMilliseconds,
                targetObjectId,
                target,
                direction,
                timestamp,
                out var message,
                ignoreCurrentCooldown))
        {
            request = null;
            // Sampling limits how often the same blocked-cast record is written.
            if (_autoPlayDiagnostics.ShouldRecordSample("action.magic-blocked", timestamp))
            {
                _autoPlayDiagnostics.Record(
                    "action.magic-blocked",
                    $"magic={entry.Definition.Type} level={learned.Level} " +
                    $"targetObject={targetObjectId} target={target.X},{target.Y} " +
                    $"direction={direction} canAct={_user.CanAct(timestamp)} " +
                    $"outstanding={_user.HasOutstandingAction}");
            }
            return true;
        }

        // Marking the submitted cast as automatic and timestamped keeps it apart from casts the
        // player makes.
        _submittedMagicCast = new(message, timestamp, Automatic: true);
        request = new MagicCastGameActionRequest(message);
        _autoPlayDiagnostics.Record(
            "action.magic",
            $"magic={entry.Definition.Type} level={learned.Level} mana={_user.Mana} " +
            $"cost={entry.Definition.GetManaCost(learned.Level)} targetObject={targetObjectId} " +
            $"target={target.X},{target.Y} direction={direction}");
        return true;
    }

    /// <summary>
    /// Returns the first entry of that type whose learned data has AutoUse; an entry learned
    /// without AutoUse is skipped.
    /// </summary>
    private bool TryGetAutoUseMagic(MagicType magic, out MagicWindowEntry entry)
    {
        if (_magicState is { } state)
            for (var i = 0; i < state.Entries.Count; i++)
            {
                if (state.Entries[i].Definition.Type == magic &&
                    state.Entries[i].Learned is { AutoUse: true })
                {
                    entry = state.Entries[i];
                    return true;
                }
            }
        entry = default;
        return false;
    }

    /// <summary>
    /// Like the auto-use lookup, but accepts any learned entry regardless of AutoUse.
    /// </summary>
    private bool TryGetLearnedMagic(MagicType magic, out MagicWindowEntry entry)
    {
        if (_magicState is { } state)
            for (var i = 0; i < state.Entries.Count; i++)
                if (state.Entries[i].Definition.Type == magic && state.Entries[i].Learned is not null)
                {
                    entry = state.Entries[i];
                    return true;
                }

        entry = default;
        return false;
    }

    private bool CanAffordAndCast(MagicWindowEntry entry, long timestamp)
    {
        var learned = entry.Learned!.Value;
        return _user.Mana >= entry.Definition.GetManaCost(learned.Level) &&
            !_user.IsMagicOnCooldown(entry.Definition.Type, timestamp) &&
            HasAutoMagicMaterials(entry.Definition.Type);
    }

    /// <summary>
    /// True while a current status names this magic as its source, or while a stored expiry is
    /// later than the timestamp. Otherwise the stored expiry is removed and the whole expression
    /// evaluates to false.
    /// </summary>
    private bool IsMagicEffectActive(MagicType magic, long timestamp)
    {
        if (_user.GetStatuses(timestamp).Any(status => status.SourceMagic == magic))
            return true;

        return _activeMagicEffectExpiries.TryGetValue(magic, out var expiresAt) && timestamp < expiresAt
            ? true
            : _activeMagicEffectExpiries.Remove(magic) is not false && false;
    }

    /// <summary>
    /// Lion roar needs at least two engaged threats it can affect that one primary attack would not
    /// kill. If the chosen target can itself be killed in one hit, the count is forced to 0 and the
    /// spell is skipped. Example: target not one-hit, three affected threats with one one-hit,
    /// gives eligible=2 and the spell is used.
    /// </summary>
    private bool CanAutoUseLionRoar(MonsterObject target, MagicWindowEntry entry, long timestamp)
    {
        if (!IsEngagedAggressiveAutoCombatThreat(target) || !CanLionRoarAffect(target, entry))
            return false;

        var selector = CreateAutoWarriorAttackSelector(timestamp);
        var targetOneHit = selector.CanGuaranteePrimaryKill(target);
        var eligibleTargets = targetOneHit ? 0 : _objects.OfType<MonsterObject>().Count(monster =>
            IsEngagedAggressiveAutoCombatThreat(monster) && CanLionRoarAffect(monster, entry) &&
            !selector.CanGuaranteePrimaryKill(monster));
        if (_autoPlayDiagnostics.ShouldRecordSample("warrior.lion-roar", timestamp))
        {
            _autoPlayDiagnostics.Record(
                "warrior.lion-roar",
                $"eligible={eligibleTargets} targetOneHit={targetOneHit} " +
                DescribeAutoPlayTarget(_user, target));
        }
        return eligibleTargets >= 2;
    }

    /// <summary>
    /// Affects hostile monsters below the user's level plus tolerance that can be stunned and lie
    /// within the effect radius. Example: user level 30, tolerance 5 admits monster levels up to
    /// 34.
    /// </summary>
    private bool CanLionRoarAffect(MonsterObject monster, MagicWindowEntry entry)
    {
        var user = _user;
        var level = entry.Learned!.Value.Level;
        var range = entry.Definition.GetParameter(MagicParameterType.EffectRadius, level);
        var levelTolerance = entry.Definition.GetParameter(MagicParameterType.LevelTolerance, level);
        return IsEligibleHostileMagicTarget(monster) &&
               monster.Definition.Basic is { } basic &&
               basic.Level < user.Level + levelTolerance &&
               (basic.Flags & MonsterFlags.CannotStun) == 0 &&
               GetCellDistance(user.Location, monster.FinalLocation) <= range;
    }

    /// <summary>
    /// The target must be pushable and farther than 3 cells. It must also sit at or beyond the
    /// spell's minimum distance, within its maximum distance capped at 10, and at or below its
    /// target level cap.
    /// </summary>
    private bool CanAutoUseEntrapment(MonsterObject target, long timestamp, MagicWindowEntry entry)
    {
        if (!IsEligibleHostileMagicTarget(target) || target.Definition.Basic is not { } basic ||
            (basic.Flags & MonsterFlags.CannotPush) != 0)
            return false;

        var learned = entry.Learned!.Value;
        var definition = entry.Definition;
        var distance = GetCellDistance(_user.Location, target.FinalLocation);
        var maximumDistance = Math.Min(10, definition.GetParameter(MagicParameterType.MaximumDistance, learned.Level));
        if (distance <= 3 || distance < definition.GetParameter(MagicParameterType.MinimumDistance, learned.Level) ||
            distance > maximumDistance || basic.Level > definition.GetParameter(MagicParameterType.TargetLevelCap, learned.Level))
            return false;

        // Example: user 40, tolerance 2, variance 1 gives actor level 43. A level 45 monster fails
        // both tests: 45 is at least 43, and power is 40-45+3 = -2 with numerator 3.
        var actorLevel = _user.Level + definition.GetParameter(MagicParameterType.LevelTolerance, learned.Level) +
            definition.GetParameter(MagicParameterType.DistanceVariance, learned.Level);
        var monsterPower = _user.Level - basic.Level + definition.GetParameter(MagicParameterType.SuccessChanceNumerator, learned.Level);
        if (basic.Level >= actorLevel || monsterPower <= 0)
            return false;

        // Passing the level checks is not enough; the pull path must also be open, and a blocked
        // path is logged at a sampled rate.
        var routeAvailable = CanEntrapmentPullToMeleeRange(target);
        if (!routeAvailable && _autoPlayDiagnostics.ShouldRecordSample("warrior.entrapment-route", timestamp))
            _autoPlayDiagnostics.Record(
                "warrior.entrapment-route",
                $"result=blocked {DescribeAutoPlayTarget(_user, target)}");
        return routeAvailable;
    }

    /// <summary>
    /// Tests a fixed set of short paths from the user's cell. Each goes two straight cardinal
    /// steps, then optionally one perpendicular step and one more cardinal step. It succeeds when
    /// any endpoint lies within one cell of the monster.
    /// </summary>
    private bool CanEntrapmentPullToMeleeRange(MonsterObject target)
    {
        var origin = target.FinalLocation;
        var destination = _user.Location;
        var results = new Dictionary<Point, bool>();

        // Caches openness per cell, since the same cells recur across directions and turns.
        bool Open(Point cell)
        {
            if (results.TryGetValue(cell, out var open))
                return open;

            open = IsEntrapmentPullCellOpen(cell, target);
            return results[cell] = open;
        }

        if (!Open(destination))
            return false;

        // A monster already adjacent needs no path.
        if (GetCellDistance(origin, destination) <= 1)
            return true;

        foreach (var direction in MovementRules.CardinalDirections)
        {
            var first = WorldPrimitiveRules.AddStep(destination, direction);
            var second = WorldPrimitiveRules.AddStep(first, direction);
            if (!Open(first) || !Open(second))
                continue;

            if (GetCellDistance(origin, second) <= 1)
                return true;

            // Turns are always perpendicular to the straight run.
            foreach (var turn in direction is MapDirection.Up or MapDirection.Down
                ? new[] { MapDirection.Left, MapDirection.Right }
                : new[] { MapDirection.Up, MapDirection.Down })
            {
                var turned = WorldPrimitiveRules.AddStep(second, turn);
                if (!Open(turned))
                    continue;

                // The last step may go in any cardinal direction, including back toward the
                // previous cell.
                foreach (var final in MovementRules.CardinalDirections)
                {
                    var result = WorldPrimitiveRules.AddStep(turned, final);
                    if (Open(result) && GetCellDistance(origin, result) <= 1)
                        return true;
                }
            }
        }

        return false;
    }

    private bool IsEntrapmentPullCellOpen(Point cell, MonsterObject target)
    {
        // Cells off the map or blocked on it are closed.
        if (cell.X < 0 || cell.Y < 0 || cell.X >= _map.Width || cell.Y >= _map.Height ||
            _map.IsBlocked(cell.X, cell.Y))
            return false;

        // NPCs and living monsters other than the target close a cell; dead monsters and other
        // object kinds do not.
        return !_objects.Any(worldObject => worldObject switch
        {
            NpcObject npc => npc.Location == cell,
            MonsterObject monster => monster != target && !monster.IsDead &&
                monster.FinalLocation == cell,
            _ => false
        });
    }

    private bool IsEligibleHostileMagicTarget(MonsterObject monster) =>
        IsEligiblePhysicalAttackTarget(monster);

    /// <summary>
    /// Harvest candidates must be eligible and harvestable, within one cell of the hunting-journey
    /// area and not suppressed. With a leader location they must also be within 6 cells of it. The
    /// nearest wins, with object id breaking ties.
    /// </summary>
    private MonsterObject? SelectAutoHarvestTarget(long timestamp, Point? leaderLocation = null) =>
        _objects.OfType<MonsterObject>()
            .Where(monster =>
                IsEligibleAutoHarvestTarget(monster) &&
                CanCollectOnHuntingJourney(monster.FinalLocation, reach: 1) &&
                !IsAutoPickupSuppressed(_autoHarvestSuppressions, monster.ObjectId, timestamp) &&
                CanAttemptAutoHarvest(monster) &&
                (!leaderLocation.HasValue ||
                 GroupFollowPositionPolicy.GetDistance(leaderLocation.Value, monster.FinalLocation) <= 6))
            .OrderBy(monster => GetCellDistance(_user.Location, monster.FinalLocation))
            .ThenBy(monster => monster.ObjectId)
            .FirstOrDefault();

    /// <summary>
    /// At distance 0 the current facing is kept; otherwise the direction comes from the offset.
    /// Example: user (5,5), target (6,4) gives offsets 1 and -1. Returns null when the user refuses
    /// to harvest.
    /// </summary>
    private GameActionRequest? CreateAutoHarvestAction(UserObject user, MonsterObject target, long timestamp)
    {
        var targetLocation = target.FinalLocation;
        var distance = GetCellDistance(user.Location, targetLocation);
        if (distance <= 1)
        {
            if (TryDismountForAction(timestamp, out var dismount))
                return dismount;

            ClearAutoHarvestTravel();
            var direction = distance == 0
                ? user.Direction
                : MovementRules.GetDirection(
                    targetLocation.X - user.Location.X,
                    targetLocation.Y - user.Location.Y);
            if (!user.TryHarvest(direction, timestamp, out var message))
                return null;

            _submittedAutoHarvestObjectId = target.ObjectId;
            return new HarvestGameActionRequest(message);
        }

        // Out of reach, a free cell next to the resource is chosen by the combat position policy.
        // When none exists the harvest target is finished and nothing is sent.
        if (!_combatPositionPolicy.TrySelectDesiredCell(
                user.Location,
                targetLocation,
                IsAutoPositionAvailable,
                out var destination))
        {
            FinishAutoHarvestTarget(timestamp);
            return null;
        }

        // The travel goal is the chosen adjacent cell, not the resource itself, so no approach is
        // used.
        var travelCandidate = new MapTravelGoal(
            _mapId,
            destination,
            UseApproach: false,
            MapTravelGoalSource.AutoHarvest);
        // As with looting, only a changed goal resets the cached route.
        if (_mapTravelGoal != travelCandidate)
        {
            _mapTravelGoal = travelCandidate;
            InvalidateMapTravelRoute();
        }

        return CreateMapTravel(timestamp);
    }
}
