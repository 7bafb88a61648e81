/*
 * Builds scored Taoist action candidates for automatic combat from Mir3-style spells. Each Add
 * method looks up its spell by type in the available list and checks range, status, level and
 * material conditions. It then either adds one candidate built by CreateTaoistCandidate or appends
 * a short reason string to rejected, so callers can see why a spell was skipped.
 * AddMir3TaoistOffensiveCandidates scores the direct-damage talismans itself, then calls the
 * poison, trap, kick and demon-explosion builders. It passes the hostile snapshot it built to the
 * trap and demon-explosion builders. All of them read the shared _user, _objects, _map and
 * _ownedPets state.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using PrivoRa.AssetLibrary;
using PrivoRa.Client.Audio;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Only a retained target within 10 cells of the user produces anything. A farther target
    /// returns before the poison, trap, kick and demon-explosion builders are reached.
    /// </summary>
    private void AddMir3TaoistOffensiveCandidates(
        MonsterObject retainedTarget,
        IReadOnlyList<MagicWindowEntry> available,
        long timestamp,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        var user = _user;
        var target = retainedTarget.FinalLocation;
        if (GetCellDistance(user.Location, target) > 10) return;
        var targetDirection = GetTaoistDirection(user, target);
        // One snapshot of eligible hostiles is reused by every talisman type and passed on to the
        // trap and demon-explosion builders, so all of them judge the same set of monsters.
        var monsters = _objects.OfType<MonsterObject>().Where(IsEligibleHostileMagicTarget).ToArray();
        foreach (var type in new[] { MagicType.Mir3ExplosiveTalisman, MagicType.Mir3ImprovedExplosiveTalisman, MagicType.Mir3EvilSlayer, MagicType.Mir3GreaterEvilSlayer })
        {
            // SingleOrDefault returns the default entry when the spell is missing, and its
            // Definition.Id of 0 marks it as unavailable. Two entries of the same type would
            // throw.
            var entry = available.SingleOrDefault(candidate => candidate.Definition.Type == type);
            if (entry.Definition.Id == 0) continue;

            // The explosive talismans read their target cap from the explosive augment, and the
            // evil slayers read theirs from the evil-slayer augment.
            var nextMagicType = type
                is MagicType.Mir3ExplosiveTalisman or MagicType.Mir3ImprovedExplosiveTalisman
                ? MagicType.Mir3AugmentExplosiveTalisman
                : MagicType.Mir3AugmentEvilSlayer;
            var maximumTargets = GetReadyMir3AugmentMaximumTargets(nextMagicType, timestamp);
            // Monsters within 2 cells of the target and 10 of the user are sorted with the
            // retained target first and then by ObjectId. That way Take keeps the retained target
            // whenever it qualifies, and trimming removes the highest ObjectIds first.
            var emphasizedTargets = monsters
                .Where(monster => GetCellDistance(monster.FinalLocation, target) <= 2)
                .Where(monster => GetCellDistance(user.Location, monster.FinalLocation) <= 10)
                .Where(IsEligibleAutomaticReasoningTarget)
                .OrderBy(monster => monster == retainedTarget ? 0 : 1)
                .ThenBy(monster => monster.ObjectId)
                .Take(maximumTargets)
                .ToArray();
            var affinity = GetEquippedAmuletAffinity();
            if (type is MagicType.Mir3ExplosiveTalisman or MagicType.Mir3ImprovedExplosiveTalisman)
            {
                // Explosive talismans shed targets from the end until materials cover the count,
                // but never below one. For example, 4 targets with materials for only 2 trims to
                // 2.
                while (emphasizedTargets.Length > 1 && !HasAutoMagicMaterials(
                    type,
                    emphasizedTargets.Length,
                    affinity))
                {
                    emphasizedTargets = emphasizedTargets.AsSpan(0, emphasizedTargets.Length - 1).ToArray();
                }
            }
            // An empty list still counts as one target, because the spell is cast at the retained
            // target anyway.
            var targetCount = Math.Max(1, emphasizedTargets.Length);
            if (!HasAutoMagicMaterials(type, targetCount, affinity))
            {
                rejected.Add($"{type}:augmented-materials:targets={targetCount}");
                continue;
            }
            // Primary damage is always computed against the retained target, even when it was left
            // out of the emphasized set.
            var primary = GetExpectedMir3TaoistDirectDamage(entry, retainedTarget, affinity);
            var secondaryPercent = entry.Definition.GetParameter(
                MagicParameterType.SecondaryTargetDamagePercent,
                entry.Learned!.Value.Level);
            // Each other emphasized monster contributes its expected damage scaled by the
            // secondary percent. For example, 40 damage at 50 percent adds 20.
            var secondary = emphasizedTargets
                .Where(monster => monster != retainedTarget)
                .Sum(monster => GetExpectedMir3TaoistDirectDamage(entry, monster, affinity) * secondaryPercent / 100);
            // The resource cost uses the same targetCount that passed the material check, so the
            // cost matches what was verified.
            candidates.Add(CreateTaoistCandidate(
                entry,
                retainedTarget.ObjectId,
                target,
                targetDirection,
                0,
                0,
                0,
                0,
                0,
                primary,
                secondary,
                $"mir3-direct:primary={primary:F1}:collateral={secondary:F1}:" +
                $"targets={emphasizedTargets.Length}:affinity={affinity}",
                GetAutoMagicResourceCost(entry, targetCount, affinity)));
        }

        AddMir3PoisonCandidate(retainedTarget, available, timestamp, candidates, rejected);
        AddMir3TrapCandidate(
            retainedTarget,
            available,
            timestamp,
            monsters,
            candidates,
            rejected);
        AddMir3CombatKickCandidate(
            retainedTarget,
            available,
            timestamp,
            candidates,
            rejected);
        AddMir3DemonExplosionCandidate(
            retainedTarget,
            available,
            timestamp,
            monsters,
            candidates,
            rejected);
    }

    /// <summary>
    /// Offers poison only while a poison status kind is equipped. Green poison is scored as
    /// stored damage over its ticks. Any other kind is scored as the extra damage ordinary attacks
    /// gain while it lasts.
    /// </summary>
    private void AddMir3PoisonCandidate(
        MonsterObject target,
        IReadOnlyList<MagicWindowEntry> available,
        long timestamp,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        // Nothing is offered, and nothing is rejected, unless the spell is learned and a poison
        // status kind is equipped.
        var entry = available.SingleOrDefault(candidate => candidate.Definition.Type == MagicType.Mir3PoisonDust);
        if (entry.Definition.Id == 0 || !TryGetEquippedPoisonStatusKind(out var kind))
            return;
        var user = _user;
        var learned = entry.Learned!.Value;
        // Potency, tick count and status duration come from the poison rules applied to the spell
        // level, user level, rounded expected power and dark attack. The checked cast throws on an
        // out-of-range power value.
        var planned = TaoistPoisonRules.Calculate(
            entry.Definition,
            learned.Level,
            user.Level,
            checked((int)Math.Round(GetExpectedTaoistPower(entry))),
            GetAutoPlayStats()[StatType.DarkAttack]);
        var potency = planned.Potency;
        var ticks = planned.TickCount;
        // Any active status of the equipped kind on the target is captured here and used by both
        // branches below.
        var activeExistingStatus = target.TryGetStatus(kind, timestamp, out var existing);
        var maximumTargets = GetReadyMir3AugmentMaximumTargets(
            MagicType.Mir3GreaterPoisonDust,
            timestamp);
        // The area is 4 cells around the target and within 10 of the user. Monsters that need push
        // damage are then removed from the counted targets.
        var inRangeTargets = _objects.OfType<MonsterObject>()
            .Where(monster =>
                IsEligibleHostileMagicTarget(monster) &&
                GetCellDistance(monster.FinalLocation, target.FinalLocation) <= 4 &&
                GetCellDistance(user.Location, monster.FinalLocation) <= 10)
            .ToArray();
        var candidateTargets = inRangeTargets
            .Where(monster =>
                !monster.RequiresPushDamage &&
                IsEligibleAutomaticReasoningTarget(monster))
            .ToArray();
        // The count is held between 1 and the augment cap. For example, a cap of 3 with 5
        // candidates gives 3, and no candidates still gives 1.
        var targetCount = Math.Min(maximumTargets, Math.Max(1, candidateTargets.Length));
        if (!HasAutoMagicMaterials(MagicType.Mir3PoisonDust, targetCount, 0))
        {
            rejected.Add($"Mir3PoisonDust:augmented-materials:targets={targetCount}");
            return;
        }
        double reasoningValue;
        string reasoning;
        if (kind == MonsterStatusKind.GreenPoison)
        {
            // Green poison is refused when any counted monster is already trapped.
            if (candidateTargets.Any(monster => monster.TryGetStatus(
                MonsterStatusKind.Trap,
                timestamp,
                out _)))
            {
                rejected.Add("Mir3PoisonDust:green-passive-breaks-trap");
                return;
            }
            // A running green poison at least as strong with more than one tick left makes a
            // recast pointless, so the spell is rejected.
            if (activeExistingStatus &&
                existing.Potency >= potency &&
                existing.RemainingTicks > 1)
            {
                rejected.Add(
                    $"Mir3PoisonDust:green-active:{existing.Potency}x{existing.RemainingTicks}");
                return;
            }
            var ordinary = GetBestMir3OrdinaryDamage(target, available);
            // The spell is also rejected when the target's known health is at or below the larger
            // of one ordinary hit and two poison ticks. For example, with health 30, ordinary 25
            // and potency 12, the threshold is 25, so it is not rejected.
            if (target.TryGetFiniteCombatHealth(out var health, out _) &&
                health <= Math.Max(ordinary, potency * 2d))
            {
                rejected.Add($"Mir3PoisonDust:green-imminent-overkill:health={health}:ordinary={ordinary:F1}");
                return;
            }
            // The net value is new total damage minus what the existing poison would still deal.
            // For example, 10 potency over 5 ticks against an existing 8 over 2 gives 50 − 16 =
            // 34.
            reasoningValue =
                potency * ticks - (activeExistingStatus ? existing.Potency * existing.RemainingTicks : 0);
            reasoning = $"green:potency={potency}:ticks={ticks}:net={reasoningValue:F1}";
        }
        else
        {
            // Any active non-green poison of this kind blocks a recast.
            if (activeExistingStatus)
            {
                rejected.Add($"Mir3PoisonDust:red-active:remainingMs={existing.RemainingMilliseconds}");
                return;
            }
            // The plain projection covers the full status duration. The amplified one covers that
            // duration minus 1800 ms, floored at 0, with the amplified flag set. The difference in
            // useful damage is the payoff.
            var ordinary = ProjectMir3OrdinarySequence(target, available, planned.StatusDurationMilliseconds, false, timestamp, int.MaxValue, int.MaxValue);
            var amplified = ProjectMir3OrdinarySequence(
                target,
                available,
                Math.Max(0, planned.StatusDurationMilliseconds - 1800),
                true,
                timestamp,
                int.MaxValue,
                int.MaxValue);
            reasoningValue = amplified.UsefulDamage - ordinary.UsefulDamage;
            reasoning = $"red:ordinary={ordinary.UsefulDamage:F1}:amplified={amplified.UsefulDamage:F1}:" +
                        $"sequence={amplified.Actions}:net={reasoningValue:F1}";
            // A non-positive payoff means the amplified sequence gains nothing over plain attacks,
            // so the poison is rejected.
            if (reasoningValue <= 0)
            {
                rejected.Add("Mir3PoisonDust:red-no-payback:" + reasoning);
                return;
            }
        }
        // The secondary value multiplies the extra targets by the value, with the value floored at
        // 1. For example, 3 targets and a value of 34 gives 68.
        candidates.Add(CreateTaoistCandidate(
            entry,
            target.ObjectId,
            target.FinalLocation,
            GetTaoistDirection(user, target.FinalLocation),
            0,
            0,
            0,
            0,
            0,
            Math.Max(0, reasoningValue),
            Math.Max(0, targetCount - 1) * Math.Max(1, reasoningValue),
            $"mir3-poison:{reasoning}:targets={targetCount}",
            GetAutoMagicResourceCost(entry, targetCount, 0)));
    }

    private void AddMir3TrapCandidate(
        MonsterObject retainedTarget,
        IReadOnlyList<MagicWindowEntry> available,
        long timestamp,
        IReadOnlyList<MonsterObject> hostiles,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        var trap = available.SingleOrDefault(entry => entry.Definition.Type == MagicType.Mir3TrapOctagon);
        if (trap.Definition.Id == 0) return;
        var user = _user;
        TaoistActionCandidate? best = null;
        // Each distinct cell occupied by a hostile within 2 cells of the retained target is tried
        // as a trap centre. Distinct keeps stacked monsters from scoring the same cell twice.
        foreach (var centre in hostiles
                     .Where(monster =>
                         monster == retainedTarget ||
                         GetCellDistance(monster.FinalLocation, retainedTarget.FinalLocation) <= 2)
                     .Select(monster => monster.FinalLocation)
                     .Distinct())
        {
            var treated = hostiles
                .Where(monster => GetCellDistance(monster.FinalLocation, centre) <= 2)
                .ToArray();
            // A centre whose area already holds a trapped monster is skipped. This can add one
            // rejection string per such centre.
            if (treated.Any(monster => monster.TryGetStatus(MonsterStatusKind.Trap, timestamp, out _)))
            {
                rejected.Add("Mir3TrapOctagon:green-poison-conflict");
                continue;
            }
            var useful = treated.Where(monster => !monster.RequiresPushDamage).ToArray();
            // At least two area monsters that do not need push damage are required.
            if (useful.Length < 2) continue;
            // The expected soul damage is the count of life-soul monsters in the area, later
            // scaled by the user's max health.
            var expectedSoulDamage = treated.Sum(monster => monster.IsLifeSoul ? 1.0 : 0.0);
            var candidate = CreateTaoistCandidate(
                trap,
                0,
                centre,
                GetTaoistDirection(user, centre),
                (user.Health * 5 <= user.MaxHealth ? 1 : 0),
                0,
                expectedSoulDamage * user.MaxHealth,
                0,
                0,
                treated.Contains(retainedTarget) ? GetMir3TrapSuccessProbability(trap, retainedTarget) : 0,
                useful.Sum(GetTaoistBackgroundTargetPriority),
                $"mir3-trap:secondaries={useful.Length}:expected={expectedSoulDamage:F3}");
            // Only the best centre, by IsBetterTaoistCandidate, is kept. The fallback rejection is
            // added only when no centre qualified.
            if (best is null || IsBetterTaoistCandidate(candidate, best.Value)) best = candidate;
        }

        if (best is { } value) candidates.Add(value);
        else rejected.Add("Mir3TrapOctagon:requires-two-useful-secondary-threats");
    }

    private void AddMir3CombatKickCandidate(
        MonsterObject target,
        IReadOnlyList<MagicWindowEntry> available,
        long timestamp,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        var entry = available.SingleOrDefault(candidate => candidate.Definition.Type == MagicType.Mir3TaoistCombatKick);
        var user = _user;
        // The kick only applies at exactly one cell from the target.
        if (entry.Definition.Id == 0 ||
            GetCellDistance(user.Location, target.FinalLocation) != 1)
        {
            return;
        }
        var targetBasic = target.Definition.Basic;
        // The target's level must be known and strictly below the user's.
        if (targetBasic is not { } basic || basic.Level >= user.Level)
        {
            rejected.Add($"Mir3TaoistCombatKick:target-level={targetBasic?.Level.ToString() ?? "unknown"}");
            return;
        }

        var evaluationLevel =
            AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, user.Level);
        // The success chance is the numerator plus the level gap, over the denominator, clamped to
        // 0 to 1. For example, numerator 2, user 40 and target 35 over 10 gives 0.7.
        var delta = entry.Definition.GetParameter(
            MagicParameterType.SuccessChanceNumerator,
            evaluationLevel) + user.Level - basic.Level;
        var divisor = entry.Definition.GetParameter(
            MagicParameterType.SuccessChanceDenominator,
            evaluationLevel);
        var success = Math.Clamp(delta / (double)divisor, 0, 1);
        var (minimumPush, maximumPush) = entry.Definition.GetPowerRange(evaluationLevel);
        var distance = (minimumPush + maximumPush) / 2d;
        var direction = GetTaoistDirection(user, target.FinalLocation);
        var offset = MovementRules.GetOffset(direction);
        var pushed = 0;
        var destination = target.FinalLocation;
        // The push path is walked one cell at a time, up to the maximum push. It stops at the map
        // edge or at a blocked, portal or occupied cell.
        for (var step = 0; step < maximumPush; step++)
        {
            var next = new Point(destination.X + offset.X, destination.Y + offset.Y);
            if (next.X < 0 || next.Y < 0 || next.X >= _map.Width || next.Y >= _map.Height ||
                _map.IsBlocked(next.X, next.Y) || IsPortalCell(next.X, next.Y) ||
                IsMovementOccupied(next.X, next.Y))
            {
                break;
            }
            destination = next;
            pushed++;
        }
        if (pushed == 0)
        {
            rejected.Add("Mir3TaoistCombatKick:no-safe-push-destination");
            return;
        }
        // The expected push is the mean of the power range, capped by free cells and scaled by
        // success. For example, range 1 to 3 gives 2, capped to 1 free cell and scaled by 0.7
        // gives 0.7.
        distance = Math.Min(distance, pushed) * success;
        var damage = GetExpectedTaoistMeleeDamage(target) * success;
        // Damage against a frozen target is raised by half.
        if (target.TryGetStatus(MonsterStatusKind.Frozen, timestamp, out _))
            damage *= 1.5;
        // The candidate is aimed from the user's own cell in the target's direction. The flag
        // marks whether the target is currently targeting the user.
        candidates.Add(CreateTaoistCandidate(
            entry,
            0,
            user.Location,
            direction,
            target.TargetObjectId == user.ObjectId ? 1 : 0,
            0,
            distance * user.MaxHealth,
            0,
            0,
            damage,
            distance,
            $"mir3-kick:chance={success:F3}:push={distance:F2}:damage={damage:F1}:" +
            $"destination={destination.X},{destination.Y}"));
    }

    private void AddMir3StrengthOfFaithCandidate(
        MonsterObject retainedTarget,
        IReadOnlyList<MagicWindowEntry> available,
        long timestamp,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        var entry = available.SingleOrDefault(candidate => candidate.Definition.Type == MagicType.Mir3StrengthOfFaith);
        // Nothing is offered while the effect is already active.
        if (entry.Definition.Id == 0 ||
            IsMagicEffectActive(MagicType.Mir3StrengthOfFaith, timestamp))
        {
            return;
        }
        // Only pets on the current map that are attacking the retained target count.
        var pets = _ownedPets.Values
            .Where(pet => pet.MapId == _mapId && pet.TargetObjectId == retainedTarget.ObjectId)
            .ToArray();
        if (pets.Length == 0)
        {
            rejected.Add("Mir3StrengthOfFaith:no-engaged-persistent-pet");
            return;
        }

        // Auto melee is treated as enabled when no settings exist.
        var autoMeleeEnabled = _autoReturnSettings?.AutoMeleeAttackEnabled ?? true;
        var learned = entry.Learned!.Value;
        var petGainPercent = entry.Definition.GetParameter(
            MagicParameterType.StatPercent,
            learned.Level) / 100d;
        var ownerLossPercent = entry.Definition.GetParameter(
            MagicParameterType.DamageReductionPercent,
            learned.Level) / 100d;
        var hasRedPoison = retainedTarget.TryGetStatus(
            MonsterStatusKind.Frozen,
            timestamp,
            out _);
        var redBonus = hasRedPoison ? 1.2d : 1;
        var petGain = pets.Sum(pet =>
            GetExpectedOwnedPetDps(pet, retainedTarget) * petGainPercent * redBonus);
        // The owner's loss is expected melee damage per second, times the loss percent, times 1.5
        // when the target is frozen. For example, 50 damage at a 1000 ms interval with 20 percent
        // loss gives 10.
        var ownerLoss = autoMeleeEnabled
            ? GetExpectedTaoistMeleeDamage(retainedTarget) * 1000d /
              _user.GetCurrentAttackIntervalMilliseconds(timestamp) *
              ownerLossPercent *
              (hasRedPoison ? 1.5d : 1d)
            : 0;
        // The DPS comparison only applies with auto melee on. With it off, any pet gain qualifies.
        if (autoMeleeEnabled && petGain <= ownerLoss)
        {
            rejected.Add($"Mir3StrengthOfFaith:dps-crossover:petGain={petGain:F3}:ownerLoss={ownerLoss:F3}");
            return;
        }
        // The value is floored at 0.001 so a qualifying cast always scores positive.
        candidates.Add(CreateTaoistCandidate(
            entry,
            0,
            _user.Location,
            _user.Direction,
            0,
            0,
            0,
            0,
            1,
            Math.Max(0.001, petGain - ownerLoss),
            pets.Length - 1,
            $"mir3-strength:pets={pets.Length}:autoMelee={autoMeleeEnabled}:" +
            $"petGain={petGain:F3}:ownerLoss={ownerLoss:F3}:red={hasRedPoison}"));
    }

}
