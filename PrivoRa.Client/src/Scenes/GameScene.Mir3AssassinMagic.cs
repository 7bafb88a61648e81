/*
 * Picks one automatic magic cast per call for an assassin, plus upkeep casts for a mirror image,
 * warrior buffs and counter attack, and answers map-hazard questions for wizard projection.
 * TryCreateAutoMir3AssassinMagic walks a fixed priority list and returns at the first branch that
 * qualifies, so each call yields at most one request. Pure static helpers hold the numeric
 * thresholds, and the branches feed them live user and threat values. The cloud and fire-wall
 * expiry dictionaries are shared state that the query methods prune of expired entries before they
 * answer.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Priority order: stop an active Dark Conversion, then a control spell, Evasion, Poisonous
    /// Cloud, Raging Wind, Dragon Repulse, start Dark Conversion, and last the selector's damage
    /// pick. Returns false with a null request only when the damage selector also finds nothing.
    /// </summary>
    private bool TryCreateAutoMir3AssassinMagic(AssassinAutoPlaySelector selector, MonsterObject retainedTarget, long timestamp, out GameActionRequest? request)
    {
        request = null;
        var user = _user!;
        var threats = selector.FocusedThreats.ToArray();
        // Read once here and reused below, so the start branch near the end is skipped whenever
        // the stop check already had a chance to run.
        var baseActive = IsMagicEffectActive(MagicType.Mir3DarkConversion, timestamp);
        if (baseActive && TryGetLearnedMagic(MagicType.Mir3DarkConversion, out var activeBase))
        {
            var (minimumBasePower, maximumBasePower) = activeBase.Definition.GetPowerRange(activeBase.Learned!.Value.Level);
            // One tick is the midpoint of the power range, never below 1. For example, a range of
            // 7 to 12 gives (7 + 12) / 2 = 9.
            var basePowerTick = Math.Max(1, (minimumBasePower + maximumBasePower) / 2);
            var followUpManaReserve = GetMir3AssassinFollowUpManaReserve(timestamp);
            // When the effect is active and the stop rule holds, casting the same magic again is
            // the action logged as "stop".
            if (ShouldStopDarkConversion(user.Health, user.MaxHealth, user.Mana, basePowerTick, followUpManaReserve))
            {
                _autoPlayDiagnostics.Record(
                    "assassin.dark-conversion",
                    $"action=stop health={user.Health}/{user.MaxHealth} " +
                    $"mana={user.Mana}/{user.MaxMana} tick={basePowerTick} reserve={followUpManaReserve}");
                return TryCreateAutoMagicCast(
                    activeBase,
                    user.ObjectId,
                    user.Location,
                    user.Direction,
                    timestamp,
                    out request,
                    true);
            }
        }
        if (selector.SelectMir3Control(retainedTarget) is { } control)
        {
            // The direction is taken from the user's cell towards the cell the target is moving
            // to, not the cell it currently occupies.
            int directionDeltaX = control.Target.FinalLocation.X - user.Location.X;
            int directionDeltaY = control.Target.FinalLocation.Y - user.Location.Y;
            var controlDirection = MovementRules.GetDirection(
                directionDeltaX,
                directionDeltaY);
            var controlName = control.Entry.Definition.Type ==
                MagicType.Mir3WraithGrip
                    ? "wraith-grip"
                    : "abyss";
            _autoPlayDiagnostics.Record(
                $"assassin.{controlName}",
                $"target={control.Target.ObjectId} expectedDps={control.ExpectedDamagePerSecond:F3} " +
                $"focused={threats.Length}");
            return TryCreateAutoMagicCast(
                control.Entry,
                control.Target.ObjectId,
                control.Target.FinalLocation,
                controlDirection,
                timestamp,
                out request);
        }
        // Evasion is cast only when it is not already running and at least one focused threat
        // attacks through the AMC channel.
        if (!IsMagicEffectActive(MagicType.Mir3Evasion, timestamp) &&
            selector.HasFocusedAttackChannel(MonsterAttackDefences.AMC) &&
            TryGetAutoUseMagic(MagicType.Mir3Evasion, out var evasion) &&
            CanAffordAndCast(evasion, timestamp))
        {
            _autoPlayDiagnostics.Record(
                "assassin.evasion",
                $"amcThreats={threats.Count(monster => (monster.AttackDefences & MonsterAttackDefences.AMC) != 0)}");
            return TryCreateAutoMagicCast(
                evasion,
                user.ObjectId,
                user.Location,
                user.Direction,
                timestamp,
                out request);
        }
        // Counts the focused threats that carry the AC flag. It feeds the three-threat rule in
        // ShouldUsePoisonousCloud.
        var acThreats = threats.Count(
            monster => (monster.AttackDefences & MonsterAttackDefences.AC) != 0);
        // Only a cloud centred exactly on the user's cell counts here. Clouds on neighbouring
        // cells do not block a new cast.
        var poisonousCloudActive = IsPoisonousCloudActiveAt(
            user.Location,
            timestamp);
        if (ShouldUsePoisonousCloud(
            acThreats,
            poisonousCloudActive) &&
            TryGetAutoUseMagic(
                MagicType.Mir3PoisonousCloud,
                out var poisonousCloud) &&
            CanAffordAndCast(poisonousCloud, timestamp))
        {
            _autoPlayDiagnostics.Record(
                "assassin.poisonous-cloud",
                $"acThreats={acThreats} " +
                $"cell={user.Location.X},{user.Location.Y}");
            return TryCreateAutoMagicCast(
                poisonousCloud,
                user.ObjectId,
                user.Location,
                user.Direction,
                timestamp,
                out request);
        }
        // Needs both an AC or AMC flag and a non-trivial expected hit. Threats whose expected
        // damage is 0.001 or less do not count.
        var hasArmourThreat = threats.Any(
            monster => (monster.AttackDefences &
                (MonsterAttackDefences.AC |
                    MonsterAttackDefences.AMC)) != 0 &&
                selector.GetExpectedIncomingDamagePerHit(monster) > 0.001);
        var ragingWindActive = IsMagicEffectActive(
            MagicType.Mir3RagingWind,
            timestamp);
        if (TryGetAutoUseMagic(
            MagicType.Mir3RagingWind,
            out var ragingWind))
        {
            // The stat bonus at the learned level is turned by the selector into an expected
            // prevented damage figure, which must exceed 0.001.
            var projectedDamagePrevention = selector
                .GetExpectedRagingWindPrevention(
                    ragingWind.Definition.GetParameter(
                        MagicParameterType.StatBonus,
                        ragingWind.Learned!.Value.Level));
            if (hasArmourThreat &&
                !ragingWindActive &&
                ShouldUseRagingWind(
                    hasArmourThreat,
                    projectedDamagePrevention,
                    ragingWindActive) &&
                CanAffordAndCast(
                    ragingWind,
                    timestamp))
            {
                _autoPlayDiagnostics.Record(
                    "assassin.raging-wind",
                    $"focused={threats.Length} preventedDps={projectedDamagePrevention:F3}");
                return TryCreateAutoMagicCast(
                    ragingWind,
                    user.ObjectId,
                    user.Location,
                    user.Direction,
                    timestamp,
                    out request);
            }
        }
        // Threats exactly one cell away. Two or more of them are enough on their own to justify
        // Dragon Repulse.
        var adjacentFocusedThreats = threats
            .Where(monster => GetCellDistance(user.Location, monster.FinalLocation) == 1)
            .ToArray();
        // True only when the retained target is out of reach (farther than one cell) and the
        // position policy finds no cell to move to. This marks a blocked approach.
        var damagePosition = GetCellDistance(
            user.Location,
            retainedTarget.FinalLocation) > 1 &&
            !_combatPositionPolicy.TrySelectDesiredCell(
                user.Location,
                retainedTarget.FinalLocation,
                IsAutoPositionAvailable,
                out _);
        if (TryGetAutoUseMagic(MagicType.Mir3DragonRepulse, out var dragonRepulse))
        {
            var pushDecision = selector.SelectDragonRepulseDamage(
                user.Location,
                dragonRepulse);
            var significantPack = IsSignificantDragonRepulseDamagePack(
                pushDecision?.UsefulTargets ?? 0,
                pushDecision?.UsefulDamage ?? 0.0);
            // A blocked route counts only if an adjacent target can also be pushed out of the way.
            var blockedRoute = damagePosition &&
                selector.HasPushableEligibleAdjacentTarget(user.Location);
            if ((blockedRoute || adjacentFocusedThreats.Length >= 2 || significantPack) &&
                !IsMagicEffectActive(MagicType.Mir3DragonRepulse, timestamp) &&
                !user.IsMagicOnCooldown(MagicType.Mir3DragonRepulse, timestamp, true) &&
                HasAutoMagicMaterials(MagicType.Mir3DragonRepulse, 1, CombatElement.None))
            {
                var repulseDefinition = dragonRepulse.Definition;
                var learnedRepulse = dragonRepulse.Learned!.Value;
                // The magic's cost value is read as per-mille of the maximum health and mana,
                // computed in long and clamped to int.MaxValue before the cast. For example,
                // MaxHealth 2000 with cost 50 gives 2000 * 50 / 1000 = 100.
                var healthCost = (int)Math.Min(
                    int.MaxValue,
                    (long)user.MaxHealth *
                        repulseDefinition.GetManaCost(learnedRepulse.Level) /
                        1000L);
                var manaCost = (int)Math.Min(
                    int.MaxValue,
                    (long) user.MaxMana *
                        repulseDefinition.GetManaCost(learnedRepulse.Level) /
                        1000);
                // The reserve is the sum of the two largest expected hits. Threats expecting 40,
                // 25 and 10 give 65; a single threat gives its own value; no threats give 0.
                var twoHitReserve = threats
                    .OrderByDescending(selector.GetExpectedIncomingDamagePerHit)
                    .Take(2)
                    .Sum(selector.GetExpectedIncomingDamagePerHit);
                // The health left after paying must strictly exceed the two-hit reserve. With
                // health 200, cost 100 and reserve 65, it passes because 100 > 65.
                if (CanAffordDragonRepulse(
                    user.Health,
                    healthCost,
                    user.Mana,
                    manaCost,
                    twoHitReserve))
                {
                    _autoPlayDiagnostics.Record(
                        "assassin.dragon-repulse",
                        $"blockedRoute={blockedRoute} adjacentThreats={adjacentFocusedThreats.Length} " +
                        $"damageTargets={pushDecision?.UsefulTargets ?? 0} " +
                        $"usefulDamage={pushDecision?.UsefulDamage ?? 0.0:F3} " +
                        $"healthCost={healthCost} manaCost={manaCost} " +
                        $"twoHitReserve={twoHitReserve:F3}");
                    return TryCreateAutoMagicCast(
                        dragonRepulse,
                        user.ObjectId,
                        user.Location,
                        user.Direction,
                        timestamp,
                        out request);
                }
            }
        }
        if (!baseActive &&
            TryGetAutoUseMagic(MagicType.Mir3DarkConversion, out var darkBody))
        {
            // These are the same tick and reserve figures as the stop branch. Starting needs three
            // ticks, while stopping triggers below one, so a fresh start cannot meet the mana stop
            // rule until more than two ticks' worth is spent.
            var learnedBase = darkBody.Learned!.Value;
            var definition = darkBody.Definition;
            var (minimumBasePower, maximumBasePower) =
                definition.GetPowerRange(learnedBase.Level);
            var basePowerTick = Math.Max(1, (minimumBasePower + maximumBasePower) / 2);
            var followUpManaReserve = GetMir3AssassinFollowUpManaReserve(timestamp);
            if (CanStartDarkConversion(
                user.Health,
                user.MaxHealth,
                learnedBase.AutoUseTriggerPercent,
                user.Mana,
                basePowerTick,
                followUpManaReserve) &&
                CanAffordAndCast(
                    darkBody,
                    timestamp))
            {
                _autoPlayDiagnostics.Record(
                    "assassin.dark-conversion",
                    $"action=start health={user.Health}/{user.MaxHealth} " +
                    $"mana={user.Mana}/{user.MaxMana} tick={basePowerTick} reserve={followUpManaReserve}");
                return TryCreateAutoMagicCast(
                    darkBody,
                    user.ObjectId,
                    user.Location,
                    user.Direction,
                    timestamp,
                    out request);
            }
        }
        // The walkable-cell predicate requires the cell to be in map bounds, not blocked and not
        // occupied. Melee stays allowed unless settings exist and explicitly disable it.
        if (selector.SelectMir3Damage(
            retainedTarget,
            _autoReturnSettings?.AutoMeleeAttackEnabled != false,
            cell => cell.X >= 0 &&
                cell.Y >= 0 &&
                cell.X < _map!.Width &&
                cell.Y < _map.Height &&
                !_map.IsBlocked(cell.X, cell.Y) &&
                !IsMovementOccupied(cell.X, cell.Y),
            IsSafeAutomaticDashCell) is not { } decision)
        {
            return false;
        }
        _autoPlayDiagnostics.Record(
            "assassin.cast",
            $"selected={decision.Entry.Definition.Type} reason={decision.Reason} " +
            $"usefulDamage={decision.UsefulDamage:F3} expectedKills={decision.ExpectedKills:F3} " +
            $"usefulTargets={decision.UsefulTargets} " +
            $"preventedDamage={decision.PreventedDamage:F3} " +
            $"outcomeMs={decision.OutcomeMilliseconds:F0} " +
            DescribeAutoPlayTarget(user, retainedTarget));
        return TryCreateAutoMagicCast(
            decision.Entry,
            decision.TargetObjectId,
            decision.Target,
            decision.Direction,
            timestamp,
            out request);
    }

    /// <summary>
    /// Returns the largest positive mana cost among learned, auto-use assassin magics, other than
    /// Dark Conversion, that support auto use and are not currently active. For example, costs 12
    /// and 30 give 30.
    /// </summary>
    private int GetMir3AssassinFollowUpManaReserve(long timestamp)
    {
        if (_magicState is null)
            return 0;
        var followUpCosts = _magicState.Value.Entries
            .Where(entry =>
                entry.Learned?.AutoUse == true &&
                entry.Definition.Type != MagicType.Mir3DarkConversion &&
                MagicTypeRules.GetClass(entry.Definition.Type) == CharacterClass.Assassin &&
                MagicAutoUseRules.SupportsAutoUse(entry.Definition.Type) &&
                !IsMagicEffectActive(entry.Definition.Type, timestamp))
            .Select(entry => entry.Definition.GetManaCost(entry.Learned!.Value.Level))
            .Where(cost => cost > 0)
            .DefaultIfEmpty()
            .ToArray();
        return followUpCosts.Max();
    }

    /// <summary>
    /// Health is compared as a percentage without division. With max 1000, trigger 40 and health
    /// 400, 40000 &lt;= 40000 passes. Mana must cover three ticks plus the reserve, and that sum
    /// throws OverflowException if it overflows int.
    /// </summary>
    private static bool CanStartDarkConversion(
        int health,
        int maximumHealth,
        int triggerPercent,
        int mana,
        int tickCost,
        int followUpReserve)
    {
        // A zero or negative maximum health always refuses to start.
        return maximumHealth > 0
            && health * 100L <= (long)maximumHealth * triggerPercent
            && mana >= checked(tickCost * 3 + followUpReserve);
    }

    private static bool ShouldStopDarkConversion(
        int health,
        int maximumHealth,
        int mana,
        int tickCost,
        int followUpReserve)
    {
        // Stops at full health, or when mana cannot pay one more tick plus the follow-up reserve.
        // For example, tick 9 and reserve 30 stop below 39 mana.
        return health >= maximumHealth || mana < tickCost + followUpReserve;
    }

    private static bool ShouldUsePoisonousCloud(
        int acThreats,
        bool activeAtCell)
    {
        // Requires at least three AC threats and no cloud already centred on the cell.
        return acThreats >= 3 && !activeAtCell;
    }

    private static bool ShouldUseRagingWind(
        bool hasArmourThreat,
        double projectedDamagePrevention,
        bool active)
    {
        // All three conditions must hold. An active Raging Wind blocks a recast even when
        // prevention is high.
        return hasArmourThreat
            && projectedDamagePrevention > 0.001
            && !active;
    }

    private static bool CanAffordDragonRepulse(
        int health,
        int healthCost,
        int mana,
        int manaCost,
        double twoHitReserve)
    {
        // Both comparisons are strict, so health landing exactly on the reserve, or mana equal to
        // the cost, refuses the cast.
        return health - healthCost > twoHitReserve && mana > manaCost;
    }

    private static bool IsSignificantDragonRepulseDamagePack(
        int usefulTargets,
        double usefulDamage)
    {
        // A pack needs at least three useful targets and some useful damage above 0.001.
        return usefulTargets >= 3 && usefulDamage > 0.001;
    }

    private bool TryCreateAutoMirrorImage(
        long timestamp,
        out GameActionRequest? request)
    {
        request = null;
        // Skips the cast while any living mirror image owned by the user exists, so at most one is
        // kept up by this path.
        if (_objects.OfType<TemporaryPlayerObject>().Any(temporary =>
                temporary.OwnerObjectId == _user!.ObjectId &&
                temporary.SourceMagic == MagicType.Mir3MirrorImage &&
                !temporary.IsDead) ||
            !TryGetAutoUseMagic(MagicType.Mir3MirrorImage, out var mirrorImage) ||
            !CanAffordAndCast(mirrorImage, timestamp))
        {
            return false;
        }
        _autoPlayDiagnostics.Record(
            "wizard.upkeep",
            $"selected={MagicType.Mir3MirrorImage} profile={_user!.Appearance.Profile}");
        // Cast with target id 0 at the user's own cell and facing.
        return TryCreateAutoMagicCast(
            mirrorImage,
            0,
            _user.Location,
            _user.Direction,
            timestamp,
            out request);
    }

    private bool IsWizardProjectionCellAvailable(
        MonsterObject projectedMonster,
        Point location)
    {
        // The projected monster is excluded from the occupancy scan, so its own current cell does
        // not make its destination look occupied.
        return location.X >= 0 &&
            location.Y >= 0 &&
            location.X < _map!.Width &&
            location.Y < _map.Height &&
            !_map.IsBlocked(location.X, location.Y) &&
            !_objects.Any(worldObject =>
                !ReferenceEquals(worldObject, projectedMonster) &&
                GetMovementOccupiedCell(worldObject) == location);
    }

    private bool IsWizardHazardActive(Point location, long timestamp)
    {
        // Because && binds tighter than ||, a live tempest on the cell is checked first, then a
        // live fire wall. Only when both fail does the Remove run, dropping any stale fire-wall
        // entry for the cell, and the trailing "&& false" keeps the result false.
        return _activeTempestExpiries.TryGetValue(location, out var tempestExpiry) &&
                timestamp < tempestExpiry ||
            (_activeFireWallExpiries.TryGetValue(location, out var expiry) &&
                timestamp < expiry ||
            _activeFireWallExpiries.Remove(location) &&
                false);
    }

    private bool IsPoisonCloudCentreOccupied(Point location, long timestamp)
    {
        // Expired keys are copied to an array before removal, since a dictionary cannot be
        // modified while it is being enumerated.
        foreach (var centre in _activePoisonCloudExpiries
            .Where(entry => timestamp >= entry.Value)
            .Select(entry => entry.Key)
            .ToArray())
            _activePoisonCloudExpiries.Remove(centre);
        // Any live centre within one cell, covering the 3x3 block around the location, counts as
        // occupied.
        return _activePoisonCloudExpiries.Keys.Any(centre =>
            GetCellDistance(centre, location) <= 1);
    }

    private bool IsPoisonousCloudActiveAt(Point location, long timestamp)
    {
        foreach (var centre in _activePoisonCloudExpiries
            .Where(entry => timestamp >= entry.Value)
            .Select(entry => entry.Key)
            .ToArray())
            _activePoisonCloudExpiries.Remove(centre);
        // Unlike the centre check above, this matches only a cloud centred exactly on the
        // location.
        return _activePoisonCloudExpiries.ContainsKey(location);
    }

    private ActiveOwnedFireWall[] GetActiveOwnedFireWalls(long timestamp)
    {
        foreach (var cell in _ownedFireWallExpiries
            .Where(entry => timestamp >= entry.Value)
            .Select(entry => entry.Key)
            .ToArray())
            _ownedFireWallExpiries.Remove(cell);
        // Remaining time is expiry minus now, in milliseconds, rounded up and at least 1. A
        // remaining 12.3 ms becomes 13. The checked cast throws if the value exceeds int.
        return _ownedFireWallExpiries
            .Select(entry => new ActiveOwnedFireWall(
                entry.Key,
                Math.Max(
                    1,
                    checked((int)Math.Ceiling(
                        Stopwatch.GetElapsedTime(
                            timestamp,
                            entry.Value).TotalMilliseconds)))))
            .ToArray();
    }

    private bool TryCreateAutoWarriorUpkeep(
        MagicType magic,
        long timestamp,
        out GameActionRequest? request)
    {
        request = null;
        // An active opposing magic blocks the upkeep, as does the magic's own active effect. When
        // the rules return MagicType.None, there is no opposing check.
        var opposing = MagicAutoUseRules.GetOpposingAutoUseMagic(magic);
        if (opposing != MagicType.None &&
            IsMagicEffectActive(opposing, timestamp) ||
            IsMagicEffectActive(magic, timestamp) ||
            !TryGetAutoUseMagic(magic, out var upkeep) ||
            !CanAffordAndCast(upkeep, timestamp))
            return false;
        return TryCreateAutoMagicCast(
            upkeep,
            _user!.ObjectId,
            _user.Location,
            _user.Direction,
            timestamp,
            out request);
    }

    private bool TryCreateAutoCounterAttack(
        long timestamp,
        out GameActionRequest? request)
    {
        request = null;
        if (IsMagicEffectActive(MagicType.Mir2CounterAttack, timestamp) ||
            !TryGetAutoUseMagic(
                MagicType.Mir2CounterAttack,
                out var counterAttack) ||
            !CanAffordAndCast(counterAttack, timestamp))
        {
            return false;
        }
        // Counter Attack is skipped when no focused threat is expected to deal positive damage,
        // even though the magic itself is ready.
        var attackers = GetFocusedPositiveDamageThreats(_user!);
        if (attackers.Length == 0)
            return false;
        // The figures are summed as long and used only for the diagnostic line. Maximum hits of
        // 120 and 80 with 30 percent log prevented=200 and reflected=60.
        var prevented = attackers.Sum(monster => (long)GetExpectedIncomingMaximumDamage(monster));
        var percent = counterAttack.Definition.GetParameter(
            MagicParameterType.DamagePercent,
            counterAttack.Learned!.Value.Level);
        _autoPlayDiagnostics.Record(
            "warrior.mir2-counter-attack",
            $"attackers={attackers.Length} prevented={prevented} " +
                $"reflected={prevented * percent / 100L}");
        return TryCreateAutoMagicCast(
            counterAttack,
            _user!.ObjectId,
            _user.Location,
            _user.Direction,
            timestamp,
            out request);
    }
}
