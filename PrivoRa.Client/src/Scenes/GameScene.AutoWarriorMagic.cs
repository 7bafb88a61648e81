/*
 * Chooses the next automatic skill for a Warrior during auto-combat, either filling a
 * GameActionRequest or queueing a weapon charge. The Mir2 and Mir3 profiles each walk a fixed
 * priority list, and the first helper that succeeds ends the search, so upkeep and defensive casts
 * come before attack skills. Several steps build a fresh warrior attack selector from the current
 * timestamp to weigh area skills or charges against plain attacks. Chosen decisions, and sampled
 * rejected ones, are written to the auto-play diagnostics. Distances are counted in cells to each
 * monster's FinalLocation.
 */
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Drawing;
using Vortice.Mathematics;

namespace PrivoRa.Client.Scenes;

using Point = System.Drawing.Point;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Returns false with a null request for non-Warriors and for any profile other than Mir2 or
    /// Mir3; Mir3 is handed off whole. A true result means either a request was produced or a
    /// charge was queued, so the caller should not try other actions this tick.
    /// </summary>
    private bool TryCreateAutoWarriorMagic(MonsterObject target, long timestamp, out GameActionRequest? request)
    {
        request = null;
        var user = _user;
        if (user.Appearance.Class != CharacterClass.Warrior)
            return false;
        if (user.Appearance.Profile == MirProfile.Mir3)
            return TryCreateAutoMir3WarriorMagic(target, timestamp, out request);
        if (user.Appearance.Profile != MirProfile.Mir2)
            return false;
        // When no auto-return settings exist, melee-driven skills default to enabled.
        var autoMeleeAttackEnabled = _autoReturnSettings?.AutoMeleeAttackEnabled ?? true;

        // The || chain short-circuits, so order is priority: Protection Field, then Rage, counter
        // attack, then Fury. Rage and Fury are skipped when auto-melee is off, and the first
        // success keeps its request.
        if (TryCreateAutoWarriorUpkeep(MagicType.Mir2ProtectionField, timestamp, out request) ||
            (autoMeleeAttackEnabled && TryCreateAutoWarriorUpkeep(MagicType.Mir2Rage, timestamp, out request)) ||
            TryCreateAutoCounterAttack(timestamp, out request) ||
            (autoMeleeAttackEnabled && TryCreateAutoWarriorUpkeep(MagicType.Mir2Fury, timestamp, out request)))
            return true;

        var targetLocation = target.FinalLocation;
        // The direction from the user toward the target is shared by the charge and Blade
        // Avalanche decisions below.
        var direction = MovementRules.GetDirection(
            targetLocation.X - user.Location.X,
            targetLocation.Y - user.Location.Y);
        // A charge returns true without setting a request, because it is queued rather than sent
        // as a cast.
        if (autoMeleeAttackEnabled && TryCreateAutoWarriorCharge(target, direction, timestamp))
            return true;

        // Stays null unless an evaluation ran this tick, so the logging and casting below are
        // skipped between evaluations.
        WarriorAreaDecision? bladeAvalanche = null;
        var bladeAvalancheTicks = 0.0;
        // The costly area evaluation is throttled: it needs the skill to be auto-usable and
        // affordable, and the next allowed time is pushed ahead by ToStopwatchTicks(100) before
        // the evaluation runs.
        if (timestamp >= _nextAutoWarriorBladeAvalancheEvaluationAt &&
            TryGetAutoUseMagic(MagicType.Mir2BladeAvalanche, out var bladeAvalancheEntry) &&
            CanAffordAndCast(bladeAvalancheEntry, timestamp))
        {
            _nextAutoWarriorBladeAvalancheEvaluationAt = timestamp + ToStopwatchTicks(100);
            var started = Stopwatch.GetTimestamp();
            bladeAvalanche = CreateAutoWarriorAttackSelector(timestamp)
                .EvaluateBladeAvalanche(direction, target, autoMeleeAttackEnabled);
            // Despite its name, this holds elapsed milliseconds; it is logged as
            // selectionElapsedMs.
            bladeAvalancheTicks = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        }
        // A positive decision is always logged; a negative one only when the diagnostics sampler
        // allows it for this key.
        if (bladeAvalanche is { } selection &&
            (selection.ShouldCast || _autoPlayDiagnostics.ShouldRecordSample("warrior.blade-avalanche", timestamp)))
        {
            _autoPlayDiagnostics.Record(
                "warrior.blade-avalanche",
                $"selected={selection.ShouldCast} usefulTargets={selection.UsefulTargetCount} " +
                $"bladeAttacks={selection.AreaMagic.PrimaryExpectedAttacks:F3} " +
                $"bladeDamage={selection.AreaMagic.PrimaryExpectedDamage:F3} " +
                $"bladeKill={selection.AreaMagic.PrimaryOneAttackKillChance:F3} " +
                $"bladeCollateral={selection.AreaMagic.CollateralExpectedReturn:F3} " +
                $"physical={selection.PhysicalAttack.Magic} " +
                $"physicalAttacks={selection.PhysicalAttack.PrimaryExpectedAttacks:F3} " +
                $"physicalDamage={selection.PhysicalAttack.PrimaryExpectedDamage:F3} " +
                $"physicalKill={selection.PhysicalAttack.PrimaryOneAttackKillChance:F3} " +
                $"physicalCollateral={selection.PhysicalAttack.CollateralExpectedReturn:F3} " +
                $"selectionElapsedMs={bladeAvalancheTicks:F3} " +
                DescribeAutoPlayTarget(user, target));
        }

        // Blade Avalanche is cast with target id 0 from the user's own cell, facing the target.
        if (bladeAvalanche is { ShouldCast: true } &&
            TryCreateAutoMagicCast(
                MagicType.Mir2BladeAvalanche,
                0,
                user.Location,
                direction,
                timestamp,
                out request))
            return true;

        // Lion Roar faces the user's current direction rather than the target direction, with no
        // target id.
        if (TryGetAutoUseMagic(MagicType.Mir2LionRoar, out var lionRoarEntry) &&
            CanAffordAndCast(lionRoarEntry, timestamp) &&
            CanAutoUseLionRoar(target, lionRoarEntry, timestamp))
            return TryCreateAutoMagicCast(
                lionRoarEntry,
                0,
                user.Location,
                user.Direction,
                timestamp,
                out request);

        // Entrapment is the last choice and is only tried with auto-melee on; unlike the earlier
        // casts it names the target's id and location.
        return autoMeleeAttackEnabled &&
            TryGetAutoUseMagic(MagicType.Mir2Entrapment, out var entrapmentEntry) &&
            CanAffordAndCast(entrapmentEntry, timestamp) &&
            CanAutoUseEntrapment(target, timestamp, entrapmentEntry) &&
            TryCreateAutoMagicCast(
                entrapmentEntry,
                target.ObjectId,
                targetLocation,
                user.Direction,
                timestamp,
                out request);
    }

    /// <summary>
    /// Mir3 priority: travel recovery while an auto-combat travel goal is active, then Defiance and
    /// Might, Reflect Damage, Fetter, Beckon or Interchange to close a gap, charge, and finally
    /// Swift Blade.
    /// </summary>
    private bool TryCreateAutoMir3WarriorMagic(MonsterObject target, long timestamp, out GameActionRequest? request)
    {
        request = null;
        var user = _user;
        var autoMeleeAttackEnabled = _autoReturnSettings?.AutoMeleeAttackEnabled ?? true;
        // Only a travel goal started by auto-combat can divert this tick into its recovery action.
        if (_mapTravelGoal is { Source: MapTravelGoalSource.AutoCombat } &&
            CreateAutomaticTravelRecoveryAction(user, timestamp) is { } travelRecovery)
        {
            request = travelRecovery;
            return true;
        }

        if (TryCreateAutoWarriorUpkeep(MagicType.Mir3Defiance, timestamp, out request) ||
            (autoMeleeAttackEnabled &&
                TryCreateAutoWarriorUpkeep(MagicType.Mir3Might, timestamp, out request)))
            return true;

        var threats = GetFocusedPositiveDamageThreats(user);
        // Sums as long so several large hits cannot overflow int. Example: one attacker with
        // expected maximum 150 against 120 health gives 150 >= 120, so Reflect Damage is tried
        // even with a single threat.
        var incomingDamage = threats.Sum(monster => (long)GetExpectedIncomingMaximumDamage(monster));
        if ((threats.Length >= 2 || incomingDamage >= user.Health) &&
            TryCreateAutoWarriorUpkeep(MagicType.Mir3ReflectDamage, timestamp, out request))
        {
            _autoPlayDiagnostics.Record("warrior.mir3-reflect", $"attackers={threats.Length} incoming={incomingDamage} " + DescribeAutoPlayTarget(user, target));
            return true;
        }

        // Fetter is cast on the user's own id and cell, and only when at least two threats
        // qualify.
        if (TryGetAutoUseMagic(MagicType.Mir3Fetter, out var fetter) &&
            CanAffordAndCast(fetter, timestamp) &&
            CountMeaningfulFetterThreats(fetter, timestamp) >= 2)
            return TryCreateAutoMagicCast(fetter, user.ObjectId, user.Location, user.Direction, timestamp, out request);

        var targetLocation = target.FinalLocation;
        var targetDistance = GetCellDistance(user.Location, targetLocation);
        var direction = MovementRules.GetDirection(targetLocation.X - user.Location.X, targetLocation.Y - user.Location.Y);
        // Gap-closing skills only run when the target is not adjacent; Beckon pulls the target,
        // and otherwise Interchange may swap with a closer monster.
        if (autoMeleeAttackEnabled &&
            targetDistance > 1 &&
            CanAutoUseBeckon(target, timestamp, out var beckon))
            return TryCreateAutoMagicCast(beckon, target.ObjectId, targetLocation, direction, timestamp, out request);
        if (autoMeleeAttackEnabled &&
            targetDistance > 1 &&
            TrySelectAutoInterchangeTarget(target, timestamp, out var interchangeTarget, out var interchangeImprovement, out var interchange))
        {
            // Direction is taken toward the swap partner, not the retained target, since the cast
            // is aimed at it.
            var interchangeDirection = MovementRules.GetDirection(
                interchangeTarget.FinalLocation.X - user.Location.X,
                interchangeTarget.FinalLocation.Y - user.Location.Y);
            _autoPlayDiagnostics.Record(
                "warrior.mir3-interchange-gap",
                $"selected={interchangeTarget.ObjectId} improvement={interchangeImprovement} " +
                DescribeAutoPlayTarget(user, target));
            return TryCreateAutoMagicCast(
                interchange,
                interchangeTarget.ObjectId,
                interchangeTarget.FinalLocation,
                interchangeDirection,
                timestamp,
                out request);
        }
        if (autoMeleeAttackEnabled && TryCreateAutoWarriorCharge(target, direction, timestamp))
            return true;

        var selector = CreateAutoWarriorAttackSelector(timestamp);
        // Swift Blade is only weighed within 10 cells; beyond that the decision stays null and
        // nothing is logged or cast.
        var swiftDecision = targetDistance <= 10
            ? selector.EvaluateSwiftBlade(target, autoMeleeAttackEnabled)
            : null;
        if (swiftDecision is { } swiftSelection &&
            (swiftSelection.ShouldCast || _autoPlayDiagnostics.ShouldRecordSample("warrior.mir3-swift-blade", timestamp)))
            _autoPlayDiagnostics.Record(
                "warrior.mir3-swift-blade",
                $"selected={swiftSelection.ShouldCast} usefulTargets={swiftSelection.UsefulTargetCount} " +
                $"swiftAttacks={swiftSelection.AreaMagic.PrimaryExpectedAttacks:F3} " +
                $"swiftCollateral={swiftSelection.AreaMagic.CollateralExpectedReturn:F3} " +
                $"physical={swiftSelection.PhysicalAttack.Magic} " +
                $"physicalAttacks={swiftSelection.PhysicalAttack.PrimaryExpectedAttacks:F3} " +
                DescribeAutoPlayTarget(user, target));
        // Swift Blade is aimed at the target's cell but with target id 0.
        return swiftDecision is { ShouldCast: true } &&
            TryCreateAutoMagicCast(MagicType.Mir3SwiftBlade, 0, targetLocation, direction, timestamp, out request);
    }

    /// <summary>
    /// Returns true without evaluating while any charge is pending or submitted, so a queued charge
    /// blocks other auto skills until it resolves. A new charge needs the target exactly one cell
    /// away and the user able to attack now.
    /// </summary>
    private bool TryCreateAutoWarriorCharge(MonsterObject target, MapDirection direction, long timestamp)
    {
        if (_pendingMagicCharges.Count > 0 || _submittedMagicCharges.Count > 0)
            return true;

        var user = _user;
        if (GetCellDistance(user.Location, target.FinalLocation) != 1 || !user.CanAttack(timestamp))
            return false;

        var decisionStarted = Stopwatch.GetTimestamp();
        var chargeSelector = CreateAutoWarriorAttackSelector(timestamp);
        var selection = chargeSelector.SelectCharge(direction, target);
        var decisionTicks = Stopwatch.GetElapsedTime(decisionStarted).TotalMilliseconds;
        if (selection.HasValue || _autoPlayDiagnostics.ShouldRecordSample("warrior.charge", timestamp))
        {
            // Lists every candidate the selector weighed, including rejected ones, so the log
            // shows why a charge was or was not picked.
            var candidateDetails = string.Join(",", chargeSelector.EvaluatedChargeCandidates.Select(candidate =>
                $"{candidate.Magic}:baseline={candidate.BaselineExpectedAttacks:F3}," +
                $"charged={candidate.ChargedExpectedAttacks:F3}," +
                $"damage={candidate.PrimaryExpectedDamage:F3}," +
                $"kill={candidate.PrimaryOneAttackKillChance:F3}," +
                $"collateral={candidate.CollateralExpectedReturn:F3}," +
                $"mana={candidate.ManaCost}"));
            _autoPlayDiagnostics.Record(
                "warrior.charge",
                $"profile={user.Appearance.Profile} selected={selection?.Magic.ToString() ?? "None"} " +
                $"selectionElapsedMs={decisionTicks:F3} candidates=[{candidateDetails}] " +
                DescribeAutoPlayTarget(user, target));
        }
        if (selection is not { } warriorCharge)
            return false;

        // The charge goes through the charge queue instead of the request, which the caller leaves
        // as is.
        QueueAutoWarriorCharge(warriorCharge.Magic);
        return true;
    }

    /// <summary>
    /// Mir3 Warriors only: casts Endurance when HasPlayerMovementControl holds and the upkeep
    /// helper produces a request; every other case returns false.
    /// </summary>
    private bool TryCreateReactiveAutoWarriorMagic(long timestamp, out GameActionRequest? request)
    {
        request = null;
        var user = _user;
        if (user.Appearance is not
            {
                Profile: MirProfile.Mir3,
                Class: CharacterClass.Warrior
            } ||
            !HasPlayerMovementControl(timestamp) ||
            !TryCreateAutoWarriorUpkeep(MagicType.Mir3Endurance, timestamp, out request))
            return false;

        _autoPlayDiagnostics.Record(
            "warrior.mir3-endurance",
            $"controlled=true map={_mapId} user={user.Location.X},{user.Location.Y}");
        return true;
    }

    /// <summary>
    /// True when any one of the Slow, Frozen or Paralysis statuses is active on the user at this
    /// timestamp.
    /// </summary>
    private bool HasPlayerMovementControl(long timestamp) =>
        _user.TryGetStatus(MonsterStatusKind.Slow, timestamp, out _) ||
        _user.TryGetStatus(MonsterStatusKind.Frozen, timestamp, out _) ||
        _user.TryGetStatus(MonsterStatusKind.Paralysis, timestamp, out _);

    /// <summary>
    /// Counts engaged aggressive monsters within the skill's effect radius whose level is at most
    /// the user's level plus the skill's level tolerance. Monsters already slowed by Fetter, and
    /// ones the primary attack is certain to kill, are left out. The entry must carry a learned
    /// value, since its level picks both parameters.
    /// </summary>
    private int CountMeaningfulFetterThreats(MagicWindowEntry entry, long timestamp)
    {
        var user = _user;
        var learned = entry.Learned!.Value;
        var radius = entry.Definition.GetParameter(MagicParameterType.EffectRadius, learned.Level);
        var levelTolerance = entry.Definition.GetParameter(MagicParameterType.LevelTolerance, learned.Level);
        var selector = CreateAutoWarriorAttackSelector(timestamp);
        var threats = _objects
            .OfType<MonsterObject>()
            .Count(monster =>
                IsEngagedAggressiveAutoCombatThreat(monster) &&
                monster.Definition.Basic is { Level: var level } &&
                level <= user.Level + levelTolerance &&
                GetCellDistance(user.Location, monster.FinalLocation) <= radius &&
                (!monster.TryGetStatus(MonsterStatusKind.Slow, timestamp, out var status) ||
                status.SourceMagic != MagicType.Mir3Fetter) &&
                !selector.CanGuaranteePrimaryKill(monster));
        if (_autoPlayDiagnostics.ShouldRecordSample("warrior.mir3-fetter", timestamp))
            _autoPlayDiagnostics.Record("warrior.mir3-fetter", $"meaningfulThreats={threats} radius={radius}");

        return threats;
    }

    /// <summary>
    /// On success the entry is the Beckon skill entry. The pull lands on the cell next to the user
    /// toward the target, which must pass IsSafeAutomaticDashCell and hold no non-user object other
    /// than the target.
    /// </summary>
    private bool CanAutoUseBeckon(MonsterObject target, long timestamp, out MagicWindowEntry entry)
    {
        var user = _user;
        // Beckon is refused for targets beyond 10 cells and for monsters flagged CannotMove or
        // CannotPush, since those are not pulled.
        if (!TryGetAutoUseMagic(MagicType.Mir3Beckon, out entry) ||
            !CanAffordAndCast(entry, timestamp) ||
            GetCellDistance(user.Location, target.FinalLocation) > 10 ||
            target.Definition.Basic is not { Flags: var flags } ||
            (flags & (MonsterFlags.CannotMove | MonsterFlags.CannotPush)) != 0)
            return false;

        var offset = MovementRules.GetOffset(MovementRules.GetDirection(
            target.FinalLocation.X - user.Location.X,
            target.FinalLocation.Y - user.Location.Y));
        var destination = new Point(user.Location.X + offset.X, user.Location.Y + offset.Y);
        return IsSafeAutomaticDashCell(destination) &&
            !_objects.Any(worldObject =>
                worldObject is not UserObject &&
                worldObject != target &&
                GetMovementOccupiedCell(worldObject) == destination);
    }

    /// <summary>
    /// Picks a monster to swap places with so the user ends up closer to the retained target. Only
    /// movable monsters of lower level than the user, within 10 cells and not on a portal cell, are
    /// considered.
    /// </summary>
    private bool TrySelectAutoInterchangeTarget(
        MonsterObject retainedTarget,
        long timestamp,
        out MonsterObject selected,
        out int routeImprovement,
        out MagicWindowEntry entry)
    {
        var user = _user;
        if (!TryGetAutoUseMagic(MagicType.Mir3Interchange, out entry) ||
            !CanAffordAndCast(entry, timestamp))
        {
            selected = null!;
            routeImprovement = 0;
            return false;
        }

        // Improvement is the current distance minus the candidate's distance to the target.
        // Example: user 6 cells away and candidate 2 cells away gives an improvement of 4; zero or
        // negative gains are dropped.
        var currentDistance = GetCellDistance(user.Location, retainedTarget.FinalLocation);
        var improvement = _objects
            .OfType<MonsterObject>()
            .Where(monster =>
                monster != retainedTarget &&
                IsEligibleAutoCombatAcquisitionTarget(monster) &&
                monster.Definition.Basic is { Level: var level, Flags: var flags } &&
                level < user.Level &&
                (flags & MonsterFlags.CannotMove) == 0 &&
                GetCellDistance(user.Location, monster.FinalLocation) <= 10 &&
                !IsPortalCell(monster.FinalLocation.X, monster.FinalLocation.Y))
            .Select(monster => new
            {
                Monster = monster,
                Improvement = currentDistance - GetCellDistance(monster.FinalLocation, retainedTarget.FinalLocation),
                monster.Definition.Basic!.Value.Level
            })
            .Where(value => value.Improvement > 0)
            .OrderByDescending(value => value.Improvement)
            .ThenBy(value => value.Level)
            .ThenBy(value => value.Monster.ObjectId)
            .FirstOrDefault();
        if (improvement is null)
        {
            selected = null!;
            routeImprovement = 0;
            return false;
        }

        selected = improvement.Monster;
        routeImprovement = improvement.Improvement;
        return true;
    }

    /// <summary>
    /// Unlike auto-melee, kiting is off when no settings exist; it is on only when the setting is
    /// explicitly true.
    /// </summary>
    private bool IsAutoKitingEnabled() =>
        _autoReturnSettings?.KitingEnabled == true;
}
