/*
 * Makes the local player's automatic decisions to turn the cloak on or off while walking a travel
 * route, manages the state for ending autoplay, returning to the hunting map and clearing map
 * travel, and captures and sends manual magic casts. For a manual cast, CaptureManualMagicCast
 * first records the intended target as an object id and cell. TryCreateMagicCast later re-resolves
 * that target to a current position, faces the player toward it and submits the request. Travel
 * goal, route and auto-return flags are shared fields, so ClearMapTravel and
 * InvalidateMapTravelRoute are called wherever a goal ends or the player's position jumps.
 */
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    private bool TryCreateRouteCloak(
        UserObject user,
        int remainingRouteSteps,
        long timestamp,
        out GameActionRequest? request)
    {
        // Stays null on every false return. It is filled only by TryCreateAutoMagicCast.
        request = null;
        // An active cloak only needs to be learned so it can be stopped. Starting it needs an
        // auto-use entry, no cooldown, and the time past _automaticCloakUnavailableUntil. A
        // pending action blocks both cases.
        var active = IsMagicEffectActive(MagicType.Mir3Cloak, timestamp);
        if ((active
                ? !TryGetLearnedMagic(MagicType.Mir3Cloak, out var availableCloak)
                : !TryGetAutoUseMagic(MagicType.Mir3Cloak, out availableCloak))
            || user.HasOutstandingAction
            || (!active
                && (user.IsMagicOnCooldown(MagicType.Mir3Cloak, timestamp, true)
                    || timestamp < _automaticCloakUnavailableUntil)))
        {
            return false;
        }

        var selector = CreateAutoAssassinSelector(timestamp);
        // Only the steps after the current route index are checked, so cells already walked cannot
        // count as threats.
        Point[] remainingRoute = _mapTravelRoute.Skip(_mapTravelRouteIndex + 1).ToArray();
        // Monsters that can see hidden units are left out, because the cloak would not keep them
        // from attacking.
        MonsterObject[] routeInterceptors = _objects.OfType<MonsterObject>()
            .Where(monster => IsEligibleAutoCombatTarget(monster)
                && !monster.CanSeeHidden
                && CanInterceptTravelRoute(monster, remainingRoute))
            .ToArray();
        // DefaultIfEmpty makes the strongest hit 0 when nothing can intercept, instead of Max
        // throwing on an empty sequence.
        var strongestHit = routeInterceptors.Select(selector.GetExpectedIncomingDamagePerHit).DefaultIfEmpty()
            .Max();
        // This counts as an ambush at three or more interceptors, or when two strongest hits reach
        // 20% of max health. With MaxHealth 1000 that is a hit of 100 or more.
        var ambush = routeInterceptors.Length >= 3
            || strongestHit * 2 >= user.MaxHealth * 0.20d;
        // Activation cost is per mille of max health, widened to long before the cap. For example,
        // MaxHealth 2000 and a mana cost of 50 gives 2000*50/1000 = 100.
        var magicCost = (int)Math.Min(int.MaxValue, (long)user.MaxHealth
            * availableCloak.Definition.GetManaCost(availableCloak.Learned!.Value.Level) / 1000L);
        // Takes the average of the learned Pledge of Blood power range, floored at 0, and 0 when
        // there is no magic state or no such learned entry. SingleOrDefault throws if more than
        // one learned entry matches.
        var magic = _magicState?.Entries
            .Where(entry => entry.Definition.Type == MagicType.Mir3PledgeOfBlood && entry.Learned is not null)
            .Select(entry => Math.Max(0, entry.Definition.GetPowerRange(entry.Learned!.Value.Level).Minimum
                + entry.Definition.GetPowerRange(entry.Learned.Value.Level).Maximum) / 2)
            .SingleOrDefault() ?? 0;
        // The Pledge of Blood value is taken off the cloak's ResourceDrain parameter, and the
        // result never goes below 0.
        var ordinaryAttackPower = Math.Max(0, availableCloak.Definition.GetParameter(
            MagicParameterType.ResourceDrain,
            availableCloak.Learned!.Value.Level)
            - magic);
        var ordinaryAttackEquipmentCost = (int)Math.Min(int.MaxValue, (long)user.MaxHealth * ordinaryAttackPower / 1000L);
        var drainPerSecond = availableCloak.Definition.GetParameter(
            MagicParameterType.ResourceIntervalMilliseconds,
            availableCloak.Learned!.Value.Level);
        // Ceiling division of route time (600 per step) by the drain interval. For example, 5
        // steps at interval 1000 gives (3000+999)/1000 = 3 ticks. An interval of 0 or less means
        // no drain.
        var routeDrainSeconds = drainPerSecond <= 0
            ? 0L
            : (remainingRouteSteps * 600L + drainPerSecond - 1L) / drainPerSecond;
        // An already active cloak pays no activation cost again. Only the drain over the rest of
        // the route is taken off.
        var projectedHealth = user.Health - (active ? 0 : magicCost) - (double)routeDrainSeconds * ordinaryAttackEquipmentCost;
        // The reserve is half of max health plus two of the strongest expected hits.
        var healthReserve = user.MaxHealth / 2d + strongestHit * 2d;
        // Any eligible monster already targeting the player blocks starting the cloak.
        var focusedCombat = _objects.OfType<MonsterObject>()
            .Any(monster => IsEligibleAutoCombatTarget(monster)
                && monster.TargetObjectId == user.ObjectId);
        var stopCloak = ShouldStopRouteCloak(
            active,
            routeInterceptors.Length == 0,
            projectedHealth,
            healthReserve);
        var startCloak = ShouldStartRouteCloak(
            active,
            focusedCombat,
            ambush,
            projectedHealth,
            healthReserve,
            magicCost,
            user.Health);
        // Start requires an inactive cloak and stop requires an active one, so at most one of
        // these is true.
        if (!stopCloak && !startCloak)
        {
            return false;
        }

        _autoPlayDiagnostics.Record(
            "assassin.cloak",
            $"action={(stopCloak ? "stop" : "start")} interceptors={routeInterceptors.Length} "
                + $"strongestHit={strongestHit:F3} routeSteps={remainingRouteSteps} "
                + $"activation={magicCost} drain={routeDrainSeconds * ordinaryAttackEquipmentCost} "
                + $"projectedHealth={projectedHealth:F3} reserve={healthReserve:F3}");
        // Passes active so the cast request knows whether it continues an already running cloak.
        return TryCreateAutoMagicCast(
            availableCloak,
            user.ObjectId,
            user.Location,
            user.Direction,
            timestamp,
            out request,
            active);
    }

    /// <summary>
    /// All five conditions must hold. The activation cost must be strictly below current health, so
    /// the cast cannot take the player to zero.
    /// </summary>
    private static bool ShouldStartRouteCloak(
        bool active,
        bool focusedCombat,
        bool highPressure,
        double projectedHealth,
        double healthReserve,
        int activationCost,
        int health) => !active
            && focusedCombat == false
            && highPressure
            && projectedHealth > healthReserve
            && activationCost < health;

    /// <summary>
    /// Stops when no interceptor remains on the route, or when the projected health no longer stays
    /// above the reserve.
    /// </summary>
    private static bool ShouldStopRouteCloak(
        bool active,
        bool routeClear,
        double projectedHealth,
        double healthReserve) => active && (routeClear || projectedHealth <= healthReserve);

    /// <summary>
    /// Returns true if the monster can reach any remaining route cell by the time the player
    /// arrives there. An empty route returns false.
    /// </summary>
    private static bool CanInterceptTravelRoute(MonsterObject monster, IReadOnlyList<Point> remainingRoute)
    {
        for (var index = 0; index < remainingRoute.Count; index++)
        {
            // Route cell index i is reached at (i+1)*600.
            var arrivalMilliseconds = (index + 1) * 600L;
            // Example: MoveDelay 800 at index 2 gives 1800/800 = 2 steps. With AttackRange 1 the
            // intercept range is 3. A move delay of 0 or less counts as a stationary monster. The
            // checked cast throws OverflowException instead of wrapping.
            var monsterMoveSteps = monster.MoveDelayMilliseconds <= 0
                ? 0
                : checked((int)(arrivalMilliseconds / monster.MoveDelayMilliseconds));
            // Attack range is at least 1, so an adjacent monster always counts.
            var interceptRange = Math.Max(1, monster.AttackRange) + monsterMoveSteps;
            if (GetCellDistance(monster.FinalLocation, remainingRoute[index]) <= interceptRange)
                return true;
        }

        return false;
    }

    private void EndAutoPlayRun()
    {
        // Drops any manual mount override before combat travel is restored.
        _autoMountManualOverride = null;
        _autoPlayDiagnostics.Record("run.end", $"map={_mapId} user={_user?.Location.X},{_user?.Location.Y}");
        RestoreCombatTravel(Stopwatch.GetTimestamp(), "autoplay-disabled");
        // The hunting map is cleared last, after the run is interrupted.
        InterruptAutoPlayRun(); _autoHuntingMapId = null;
    }

    private void ResetAutoReturnProgress()
    {
        _contestRoomRecovery = false;
        // Only ClearMapTravel depends on the if. The other assignments on this line always run,
        // whatever the goal's source.
        if (_mapTravelGoal?.Source == MapTravelGoalSource.AutoReturn)
            ClearMapTravel(); _autoReturnAttempts = 0; _returningToHuntingMap = false; _autoReturnRevivePending = false; _postDeathTownWorkPending = false; _automaticTravelRecoveryPlan = null;
        // The hunting map is kept only when autoplay is on, the map id is nonzero and the user is
        // alive. A manual travel intent's goal map wins over the current map.
        _autoHuntingMapId = _autoPlayEnabled && _mapId != 0 && _user?.IsDead == false
            ? _manualTravelIntent?.Goal.MapId ?? _mapId : null;
        // When following a leader is expected, the hunting map is dropped unless it can be
        // refreshed from the leader.
        if (_autoPlayEnabled && IsAutoFollowExpected() && !TryRefreshAutoHuntingMapFromLeader())
            _autoHuntingMapId = null;
    }

    private void SetAutoReturnTravelGoal()
    {
        // Callers must set _autoHuntingMapId first. Without it there is nothing to return to.
        if (_autoHuntingMapId is not long huntingMapId)
            throw new InvalidOperationException("The automatic return has no hunting map.");
        MapTravelGoal goal = new(huntingMapId, default, false, MapTravelGoalSource.AutoReturn);
        // An unchanged goal returns early, so the current route is not thrown away and replanned.
        if (_mapTravelGoal == goal) return;
        _mapTravelGoal = goal;
        InvalidateMapTravelRoute();
    }

    private void CompleteAutoReturn()
    {
        _returningToHuntingMap = false;
        _autoReturnRevivePending = false;
        _automaticTravelRecoveryPlan = null;
        // Only an auto-return goal is cleared. A goal from another source stays in place.
        if (_mapTravelGoal?.Source == MapTravelGoalSource.AutoReturn)
            ClearMapTravel();
    }

    private void StopAutoPlay(string reason)
    {
        // Autoplay is disabled before the run ends, so EndAutoPlayRun's cleanup sees it as off.
        _autoPlayEnabled = false;
        EndAutoPlayRun();
        ShowTravelMessage(reason);
    }

    private void ClearMapTravel()
    {
        // The mount override is dropped only for a destination-style goal with no manual intent
        // and no return to the hunting map in progress.
        if (_manualTravelIntent is null && !_returningToHuntingMap
            && _mapTravelGoal is { } destinationGoal
            && IsDestinationTravelSource(destinationGoal.Source))
        {
            _autoMountManualOverride = null;
        }
        _mapTravelGoal = null;
        _mapTravelGoalDiagnosticId = 0;
        _automaticTravelRecoveryPlan = null;
        _mapTravelResolvedDestination = null;
        _mapTravelNavigationRevision = 0;
        _mapTravelPlanRetryAt = 0;
        InvalidateMapTravelRoute();
    }

    private void ApplyUserMagicRelocation(MagicEffectEventMessage message, long timestamp)
    {
        // Nothing changes unless the relocation was applied to the user.
        if (!_user!.ApplyMagicRelocation(message, timestamp))
            return;
        // With no outstanding action, the submitted cast, attack and harvest records describe
        // finished work and are cleared.
        if (!_user.HasOutstandingAction)
        {
            _submittedMagicCast = null;
            _submittedAttackPresentation = null;
            _submittedAutoHarvestObjectId = null;
        }
        // The position jumped, so any planned route is stale.
        if (_mapTravelGoal.HasValue)
            InvalidateMapTravelRoute();
    }

    public void SetMagicBarVisible(bool visible)
    {
        _showMagicBar = visible;
        // Toggle flips the bar's state, so it is called only when the bar's state differs from the
        // wanted one.
        if (_magicBar is not null && _magicBar.IsOpen != visible)
            _magicBar.Toggle();
    }

    private void CompleteMapTravelAtDestination()
    {
        // Read before ClearMapTravel, because that call sets _mapTravelGoal to null. Only an Auto
        // goal without approach restarts autoplay.
        var completedAutoTravel = _mapTravelGoal?.Source == MapTravelGoalSource.Auto
            && !_mapTravelGoal.GetValueOrDefault().UseApproach;
        // Cleared before ClearMapTravel so its manual-intent check sees no intent.
        if (_mapTravelGoal?.Source == MapTravelGoalSource.Manual)
            _manualTravelIntent = null;
        ClearMapTravel();
        if (!completedAutoTravel)
            return;
        _autoPlayEnabled = true;
        BeginAutoPlayRun();
    }

    private bool TryCreateMagicCast(long timestamp, out MagicCastRequestMessage request)
    {
        // No pending cast or no user means there is nothing to send.
        if (_pendingMagicCast is not { } pending || _user is not { } user)
        {
            request = default;
            return false;
        }
        var magic = pending.Magic;
        if (!_magicState.HasValue)
            throw new InvalidDataException("The selected Magic is outside the client catalogue.");
        // Single throws if the catalogue has no entry, or more than one entry, for this magic.
        var entry = _magicState.Value.Entries.Single(value => value.Definition.Type == magic);
        if (entry.Learned is not { } learned)
            throw new InvalidDataException("The selected Magic has not been learned.");
        var targetObjectId = pending.TargetObjectId;
        // The target is re-resolved now, so it follows an object that moved since capture.
        var target = ResolveManualMagicTarget(pending, user);
        var offsetX = target.X - user.Location.X;
        var offsetY = target.Y - user.Location.Y;
        // A target on the player's own cell keeps the current facing, because no direction can be
        // derived from a zero offset.
        var direction = offsetX == 0 && offsetY == 0
            ? user.Direction
            : MovementRules.GetDirection(offsetX, offsetY);
        var castDirection = MagicTimingRules.ChangesDirectionOnCast(magic)
            ? direction
            : user.Direction;
        // A cast of Cloak or Moon Light while its effect is active is sent as a continuation.
        var continuesCloak = magic is MagicType.Mir3Cloak or MagicType.Mir2MoonLight
            && IsMagicEffectActive(magic, timestamp);
        if (!user.TryCastMagic(
            magic,
            learned.Level,
            entry.Definition.CooldownMilliseconds,
            targetObjectId,
            target,
            castDirection,
            timestamp,
            out request,
            continuesCloak))
            return false;
        // The pending cast is cleared only after a successful cast. On failure it stays and can be
        // tried again on a later call.
        _submittedMagicCast = new SubmittedMagicCast(request, timestamp, false);
        _pendingMagicCast = null;
        return true;
    }

    /// <summary>
    /// Throws without a local player. A targetObjectId of 0 in the result means a cell-only target
    /// at the pointer.
    /// </summary>
    private PendingManualMagicCast CaptureManualMagicCast(MagicType magic)
    {
        var user = _user ?? throw new InvalidOperationException("Cannot capture Magic intent without the local player.");
        long targetObjectId = 0;
        Point target;
        // Dead monsters are never picked. A hovered living monster comes before the remembered
        // magic target.
        var hoveredMonster = _hoveredObject as MonsterObject is { IsDead: false } hovered
            ? hovered
            : null;
        var selectedMonster = hoveredMonster
            ?? (_magicTargetedMonster is { IsDead: false } selected ? selected : null);
        var hoveredRemotePlayer = _hoveredObject as RemotePlayerObject is { IsDead: false } hoveredRemote
            ? hoveredRemote
            : null;
        if (IsSelfTargetMagic(magic))
        {
            targetObjectId = user.ObjectId;
            target = user.Location;
        }
        else if (IsScarecrowTargetMagic(magic))
        {
            // Scarecrow prefers a living hovered player other than the user, then the selected
            // monster, then the pointer cell.
            if (_hoveredObject is PlayerObject hoveredPlayer
                && !ReferenceEquals(hoveredPlayer, user)
                && !IsDeadPlayer(hoveredPlayer))
            {
                targetObjectId = hoveredPlayer.ObjectId;
                target = hoveredPlayer.Location;
            }
            else if (selectedMonster is not null)
            {
                targetObjectId = selectedMonster.ObjectId;
                target = selectedMonster.FinalLocation;
            }
            else
            {
                target = GetPointerTarget(user);
            }
        }
        else if (IsPlayerTargetMagic(magic))
        {
            var hoveredPlayer = _hoveredObject as PlayerObject;
            var deadTargetMagic = IsDeadPlayerTargetMagic(magic);
            var helperTargetMagic = magic is MagicType.Mir2Healing or MagicType.Mir2EnergyShield or MagicType.Mir3Heal or MagicType.Mir2UltimateEnchancer;
            // Helper magic goes to a selected monster owned by the user. Energy Shield also goes
            // to a selected monster owned by any owner id above 0. Otherwise it falls through to
            // players.
            if (helperTargetMagic && selectedMonster is not null)
            {
                var ownerObjectId = selectedMonster.OwnerObjectId;
                if (ownerObjectId == user.ObjectId
                    || magic == MagicType.Mir2EnergyShield && ownerObjectId > 0)
                {
                    targetObjectId = selectedMonster.ObjectId;
                    target = selectedMonster.FinalLocation;
                }
                else if (hoveredPlayer is not null && IsDeadPlayer(hoveredPlayer) == deadTargetMagic)
                {
                    targetObjectId = hoveredPlayer.ObjectId;
                    target = hoveredPlayer.Location;
                }
                else if (!deadTargetMagic)
                {
                    targetObjectId = user.ObjectId;
                    target = user.Location;
                }
                else
                {
                    target = GetPointerTarget(user);
                }
            }
            else if (hoveredPlayer is not null && IsDeadPlayer(hoveredPlayer) == deadTargetMagic)
            {
                targetObjectId = hoveredPlayer.ObjectId;
                target = hoveredPlayer.Location;
            }
            else if (!deadTargetMagic)
            {
                targetObjectId = user.ObjectId;
                target = user.Location;
            }
            else
            {
                target = GetPointerTarget(user);
            }
        }
        else if (IsMonsterTargetMagic(magic) && hoveredRemotePlayer is not null && hoveredMonster is null)
        {
            targetObjectId = hoveredRemotePlayer.ObjectId;
            target = hoveredRemotePlayer.FinalLocation;
        }
        else if (IsMonsterTargetMagic(magic) && selectedMonster is not null)
        {
            targetObjectId = selectedMonster.ObjectId;
            target = selectedMonster.FinalLocation;
        }
        else
        {
            target = GetPointerTarget(user);
        }
        return new PendingManualMagicCast(magic, targetObjectId, target);
    }

    private Point ResolveManualMagicTarget(
        PendingManualMagicCast pending,
        UserObject user)
    {
        // Id 0 is a cell-only target, and its stored point is returned.
        if (pending.TargetObjectId == 0)
            return pending.Target;
        if (pending.TargetObjectId == user.ObjectId)
            return user.Location;
        // SingleOrDefault throws on duplicate ids. A missing object falls back to the captured
        // point.
        var worldObject = _objects.SingleOrDefault(
            worldObject => worldObject.ObjectId == pending.TargetObjectId);
        // Remote objects use FinalLocation, as the target logic elsewhere in this file does for
        // remote targets.
        return worldObject is RemoteMapObject remoteObject
            ? remoteObject.FinalLocation
            : worldObject?.Location ?? pending.Target;
    }

    /// <summary>
    /// Charge magic and the listed summons, traps and mass effects are not repeatable casts.
    /// </summary>
    private static bool IsRepeatableCastMagic(MagicType magic)
        => !MagicChargeRules.IsChargeMagic(magic)
            && magic is not (MagicType.Mir2SummonSkeleton or MagicType.Mir2SummonShinsu
                or MagicType.Mir2SummonHolyDeva or MagicType.Mir3SummonSkeleton
                or MagicType.Mir3SummonJinSkeleton or MagicType.Mir3SummonShinsu or MagicType.Mir3SummonDemonicCreature
                or MagicType.Mir2MassHiding or MagicType.Mir2TrapOctagon or MagicType.Mir3TrapOctagon
                or MagicType.Mir2MassHealing or MagicType.Mir3SummonPuppet or MagicType.Mir2DanceOfSwallows);

    private Point GetPointerTarget(UserObject user)
    {
        var logicalPointer = Viewport.Scale.ToLogical(_pointer);
        // Inside the viewport the cell under the pointer is used. Outside it, the cell one step
        // ahead of the user's facing is used.
        Point target = Viewport.Bounds.Contains(logicalPointer)
            ? _renderer.ScreenToCell(logicalPointer)
            : new Point(
                user.Location.X + MovementRules.GetOffset(user.Direction).X,
                user.Location.Y + MovementRules.GetOffset(user.Direction).Y);
        // Clamped to the map. On a map 100 wide, X 105 becomes 99 and X -3 becomes 0.
        target.X = Math.Clamp(target.X, 0, _map.Width - 1);
        target.Y = Math.Clamp(target.Y, 0, _map.Height - 1);
        return target;
    }

    private static bool IsSelfTargetMagic(MagicType magic)
        => magic is MagicType.Mir2ProtectionField or MagicType.Mir2Rage or MagicType.Mir2CounterAttack
            or MagicType.Mir2MoonLight or MagicType.Mir2MagicShield
            or MagicType.Mir2Teleport or MagicType.Mir3Cloak or MagicType.Mir3Teleportation
            or MagicType.Mir2Fury
            or MagicType.Mir2LionRoar
            or MagicType.Mir2MagicBooster or MagicType.Mir2Mirroring or MagicType.Mir2Hiding or MagicType.Mir3MirrorImage
            or MagicType.Mir2Haste or MagicType.Mir2LightBody or MagicType.Mir2SwiftFeet
            or MagicType.Mir3Might or MagicType.Mir3Stealth or MagicType.Mir3Defiance
            or MagicType.Mir3Endurance or MagicType.Mir3ReflectDamage or MagicType.Mir3MagicShield or MagicType.Mir3Renounce
            or MagicType.Mir3Transparency or MagicType.Mir3DarkConversion or MagicType.Mir3Evasion;

    private static bool IsPlayerTargetMagic(MagicType magic)
        => magic is MagicType.Mir2Reincarnation or MagicType.Mir2EnergyShield or MagicType.Mir2Healing
            or MagicType.Mir2UltimateEnchancer or MagicType.Mir3Heal
            or MagicType.Mir3Resurrection or MagicType.Mir2Purification or MagicType.Mir3Invisibility;

    private static bool IsDeadPlayerTargetMagic(MagicType magic)
        => magic is MagicType.Mir2Reincarnation or MagicType.Mir3Resurrection;

    private static bool IsScarecrowTargetMagic(MagicType magic)
        => magic is MagicType.Mir3Scarecrow;

    /// <summary>
    /// The local user reports death through IsDead. Other players are judged by their current
    /// action.
    /// </summary>
    private static bool IsDeadPlayer(PlayerObject player) => player is UserObject userPlayer
        ? userPlayer.IsDead
        : player.Action is MapObjectAction.Dead;

    private static bool IsMonsterTargetMagic(MagicType magic)
        => magic is MagicType.Mir2Entrapment or MagicType.Mir2FireBall or MagicType.Mir2ElectricShock
            or MagicType.Mir2GreatFireBall or MagicType.Mir2ThunderBolt or MagicType.Mir2FrostCrunch
            or MagicType.Mir2TurnUndead or MagicType.Mir2Vampirism or MagicType.Mir2FlameDisruptor
            or MagicType.Mir2Poisoning or MagicType.Mir2SoulFireBall or MagicType.Mir2Revelation or MagicType.Mir2Hallucination
            or MagicType.Mir2Curse or MagicType.Mir2Plague or MagicType.Mir2Trap
            or MagicType.Mir3Interchange or MagicType.Mir3Beckon or MagicType.Mir3FireBall
            or MagicType.Mir3LightningBall or MagicType.Mir3IceBolt or MagicType.Mir3GustBlast
            or MagicType.Mir3ElectricShock or MagicType.Mir3AdamantineFireBall
            or MagicType.Mir3ThunderBolt or MagicType.Mir3IceBlades or MagicType.Mir3Cyclone
            or MagicType.Mir3ExpelUndead
            or MagicType.Mir3GeoManipulation or MagicType.Mir3ChainLightning
            or MagicType.Mir3MeteorShower
            or MagicType.Mir3PoisonDust or MagicType.Mir3EvilSlayer
            or MagicType.Mir3WraithGrip or MagicType.Mir3HellFire or MagicType.Mir3Abyss;

    private PrivoRa.Shared.MapDirection GetInitialMouseMovementDirection(
        int deltaX, int deltaY)
    {
        // Within two cells in both axes, the plain grid direction from the deltas is used.
        if (Math.Max(Math.Abs(deltaX), Math.Abs(deltaY)) <= 2)
            return MovementRules.GetDirection(deltaX, deltaY);

        // For a 4:3 viewport the factor is 1. At 16:9 it is 0.75, which shrinks the horizontal
        // weight.
        var aspectRatio = Viewport.Bounds.Width / (double)Viewport.Bounds.Height;
        var screenHeightTiles = 1.3333333333333333 / aspectRatio;
        // The x and y deltas are scaled by 48 and 32 before the angle is taken. The y delta is
        // negated, so straight up gives angle 0 and angles grow clockwise.
        var screenAngle = Math.Atan2(
            deltaX * 48 * screenHeightTiles,
            -deltaY * 32d);
        // Normalises the angle to the range 0 to 2π.
        if (screenAngle < 0)
            screenAngle += Math.PI * 2;
        // Adding π/8 centres eight sectors of π/4 each on the directions, and % 8 wraps the top
        // sector back to 0. Example: deltaX 5, deltaY 0 gives π/2, then (π/2+π/8)/(π/4) = 2.5,
        // which floors to 2.
        var directionIndex = (int)Math.Floor(
            (screenAngle + Math.PI / 8) / (Math.PI / 4)) % 8;
        return (PrivoRa.Shared.MapDirection)(byte)directionIndex;
    }
}
