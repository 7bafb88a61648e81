/*
 * Scores possible Taoist auto-play actions and adds them, as TaoistActionCandidate entries, to a
 * caller-supplied list, with a reason string for each action it rejects. Each candidate carries
 * death-prevention flags, expected health preserved, upkeep weight and resource cost, and a
 * TaoistAutoPlaySelector ranks the candidates. Threat counting is shared:
 * IsEffectiveTaoistThreatTo decides which monsters count as pressure on the player or a pet, and
 * the concealment, pressure and energy-shield logic all rely on it. Helpers also estimate
 * owned-pet damage per second, trap success odds and whether a sequence of spells can be paid for.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using PrivoRa.Client.Audio;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.AssetLibrary;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Estimates damage per second as average hit plus a luck bonus minus average target defence,
    /// scaled by hit chance and attack delay. For example, DC 10–20 gives a hit of 15, and luck 10
    /// adds 10×10/20 = 5. With defence 8 the net hit is 12. Accuracy 5 against agility 10 gives a
    /// hit chance of 0.5, and a 1000 ms delay then yields 12×0.5×1000/1000 = 6.
    /// </summary>
    private double GetExpectedOwnedPetDps(OwnedPetState pet, MonsterObject target)
    {
        var playerHit = (pet.MinimumDC + pet.MaximumDC) / 2d;
        // Without basic stats, evasion falls back to twice the pet's accuracy, with a minimum of
        // 1, which gives roughly a 50% hit chance.
        var evade = target.Definition.Basic?.Stats[StatType.Agility] ?? Math.Max(1, pet.Accuracy * 2);
        var chance = evade == 0 ? pet.Accuracy > 0 ? 1d : 0d : Math.Clamp((double)pet.Accuracy / evade, 0, 1);
        // The null-conditional sum is null when Basic is missing, so defence then falls back to
        // half the pet's average hit.
        var targetDefence = (target.Definition.Basic?.Stats[StatType.MinAC]
                             + target.Definition.Basic?.Stats[StatType.MaxAC]) / 2d
                            ?? playerHit * 0.5;
        // Luck is clamped to ±10, so the bonus is at most half the DC spread.
        var luck = Math.Clamp(pet.Luck, -10, 10) * Math.Max(0, pet.MaximumDC - pet.MinimumDC) / 20d;
        return Math.Max(0, (playerHit + luck) - targetDefence) * chance * 1000 / pet.AttackDelayMilliseconds;
    }

    /// <summary>
    /// Returns the fraction of integer random offsets 0..range-1 for which the target's level stays
    /// below the user's level plus tolerance plus the offset. With no basic stats the result is 0.
    /// Requires a learned entry.
    /// </summary>
    private double GetMir3TrapSuccessProbability(MagicWindowEntry trap, MonsterObject target)
    {
        var learned = trap.Learned!.Value;
        var tolerance = trap.Definition.GetParameter(MagicParameterType.LevelTolerance, learned.Level);
        var range = trap.Definition.GetParameter(MagicParameterType.DistanceVariance, learned.Level);
        if (target.Definition.Basic is not { } basic)
        {
            return 0;
        }
        // A non-positive variance makes the outcome deterministic: either 1 or 0.
        if (range <= 0)
        {
            return basic.Level < _user.Level + tolerance ? 1 : 0;
        }
        // Example: user level 40, tolerance 5, range 4 and target level 46. Only offsets 2 and 3
        // satisfy 46 < 45 + r, so the result is 2/4 = 0.5.
        return Enumerable.Range(0, range).Count(random => basic.Level < _user.Level + tolerance + random) / (double)range;
    }

    /// <summary>
    /// All three out values are computed before any check, so they are set even when the method
    /// returns false. An empty list costs nothing and returns true.
    /// </summary>
    private bool CanAffordMir3Sequence(IReadOnlyList<MagicWindowEntry> entries, CombatElement affinity, out int manaCost, out int materialCost, out int resourceCost)
    {
        manaCost = entries.Sum(entry => entry.Definition.GetManaCost(entry.Learned!.Value.Level));
        var requirements = entries.SelectMany(entry => MagicMaterialRules.GetRequirements(entry.Definition.Type, 1, affinity)).ToArray();
        materialCost = requirements.Sum(requirement => requirement.Amount);
        // Each material unit is weighted as 100 mana in the combined resource cost.
        resourceCost = manaCost + materialCost * 100;
        if (_user.Mana < manaCost)
        {
            return false;
        }
        // Requirements that share a slot, item type and shape are summed, so one equipped stack
        // must cover them all together. A negative shape matches any shape.
        return requirements
            .GroupBy(requirement => (requirement.EquipmentSlot, requirement.Type, requirement.Shape))
            .All(group =>
            {
                return TryGetAutoMagicEquipment(group.Key.EquipmentSlot, out var equipment)
                       && equipment.Amount >= group.Sum(requirement => requirement.Amount)
                       && _inventory.GetDefinition(equipment.ItemDefinitionId).Type == group.Key.Type
                       && (group.Key.Shape < 0 || _inventory.GetDefinition(equipment.ItemDefinitionId).Shape == group.Key.Shape);
            });
    }

    /// <summary>
    /// True only for a living recipient below full health whose health percentage is at or below
    /// the trigger. For example, 30/100 with trigger 30 gives 3000 &gt; 3000, which is false, so
    /// the result is true. The long math avoids overflow.
    /// </summary>
    private static bool IsAtOrBelowTrigger(TaoistHealingRecipient recipient, int trigger)
    {
        return recipient.Health > 0 && recipient.Health < recipient.MaxHealth && !(recipient.Health * 100L > (long)recipient.MaxHealth * trigger);
    }

    private bool HasLocalHealingRegeneration(long timestamp)
    {
        return _user.TryGetStatus(MonsterStatusKind.Healing, timestamp, out _)
               || _user.TryGetStatus(MonsterStatusKind.MassHealing, timestamp, out _);
    }

    /// <summary>
    /// Checks statuses already present in the list, without an expiry time, unlike the local-user
    /// check above.
    /// </summary>
    private static bool HasHealingRegeneration(IReadOnlyList<MonsterStatusState> statuses)
    {
        return HasStatus(statuses, MonsterStatusKind.Healing)
               || HasStatus(statuses, MonsterStatusKind.MassHealing);
    }

    private static bool HasStatus(IReadOnlyList<MonsterStatusState> statuses, MonsterStatusKind kind)
    {
        return statuses.Any(status => status.Kind == kind);
    }
    /// <summary>
    /// Counts the monsters in the scene that IsEffectiveTaoistThreatTo accepts for the given object
    /// and location.
    /// </summary>
    private int GetEffectiveTaoistPressure(long objectId, Point location, bool hidden, long timestamp)
    {
        return _objects.OfType<MonsterObject>().Count(monster => IsEffectiveTaoistThreatTo(monster, objectId, location, hidden, timestamp));
    }
    private bool IsEffectiveTaoistThreatTo(MonsterObject monster, long objectId, Point location, bool hidden, long timestamp)
    {
        // Monsters are excluded if they are ineligible, claimed by another combatant or incapable.
        // They are also excluded if the object is the transparent local user, or if the object is
        // hidden and the monster cannot see hidden.
        if (!IsEligibleHostileMagicTarget(monster) || IsClaimedByAnotherCombatant(monster)
            || IsIncapableAutoCombatMonster(monster) || (objectId == _user.ObjectId && _user.IsTransparent || hidden && !monster.CanSeeHidden)) return false;
        // A monster that is not hallucinating counts only when it targets this object.
        if (!monster.TryGetStatus(MonsterStatusKind.Hallucination, timestamp, out _)) return monster.TargetObjectId == objectId;
        // A hallucinating monster counts by reach instead of by target: it must be non-passive and
        // have a positive attack range that covers the location.
        return !IsPassiveAutoCombatMonster(monster.Definition) && monster.AttackRange > 0 && GetCellDistance(location, monster.FinalLocation) <= monster.AttackRange;
    }
    /// <summary>
    /// When no projected cost is given, the cost defaults to the one-cast auto-magic resource cost.
    /// The last field records whether the spell can still be trained at the user's level.
    /// </summary>
    private TaoistActionCandidate CreateTaoistCandidate(MagicWindowEntry entry, long targetObjectId, Point target, MapDirection direction,
        int preventPlayerDeath, int preventPetDeath, double expectedHealthPreserved, int thresholdHealing, int restoreOrUpkeep,
        double retainedTargetProgress, double usefulCollateral, string outcome, int? projectedResourceCost = null)
    {
        return new(entry, targetObjectId, target, direction, preventPlayerDeath, preventPetDeath, expectedHealthPreserved, thresholdHealing,
            restoreOrUpkeep, retainedTargetProgress, usefulCollateral,
            projectedResourceCost ?? GetAutoMagicResourceCost(entry, 1),
            outcome, AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level));
    }

    /// <summary>
    /// Runs the selector on the pair with the current candidate first. Returns true only when the
    /// selector returns the new candidate.
    /// </summary>
    private static bool IsBetterTaoistCandidate(TaoistActionCandidate candidate, TaoistActionCandidate current)
    {
        var selector = new TaoistAutoPlaySelector();
        return selector.Select([current, candidate]) == candidate;
    }

    /// <summary>
    /// Counts the monsters that hiding would shake off: those that target the player or a nearby
    /// pet, are effective threats and cannot see hidden. Both hiding spells need at least three
    /// such monsters.
    /// </summary>
    private void AddTaoistConcealmentCandidates(IReadOnlyList<MagicWindowEntry> available, IReadOnlyList<TaoistHealingRecipient> recipients,
        int selfPressure, long timestamp, ICollection<TaoistActionCandidate> candidates, ICollection<string> rejected)
    {
        var user = _user;
        var focusedThreats = _objects.OfType<MonsterObject>().Count(monster => monster.TargetObjectId == user.ObjectId
            && IsEffectiveTaoistThreatTo(monster, user.ObjectId, user.Location, false, timestamp) && !monster.CanSeeHidden);
        // SingleOrDefault yields an entry whose definition Id is 0 when the spell is absent, which
        // the checks below test for. It throws if two entries share the type.
        var hiding = available.SingleOrDefault(entry => entry.Definition.Type == MagicType.Mir2Hiding);
        if (hiding.Definition.Id != 0 && !user.IsHidden)
        {
            if (focusedThreats >= 3) candidates.Add(CreateTaoistCandidate(hiding, user.ObjectId,
                user.Location, user.Direction, user.Health * 5 <= user.MaxHealth ? 1 : 0, 0,
                focusedThreats * (double)user.MaxHealth, 0, 0, 0, 0, $"hide:selfReduction={focusedThreats}:pressure={selfPressure}"));
            else rejected.Add($"Hiding:focused={focusedThreats}:" +
                              $"requires={3}");
        }
        var massHiding = available.SingleOrDefault(entry => entry.Definition.Type == MagicType.Mir2MassHiding);
        if (massHiding.Definition.Id == 0) return;
        // Only non-player recipients within one cell of the user are treated as covered by mass
        // hiding.
        var petsNearOwner = recipients.Where(recipient => !recipient.IsPlayer && GetCellDistance(recipient.Location, user.Location) <= 1).ToArray();
        var petFocusedThreats = 0;
        // The Sum lambda also adds each pet's focused count into petFocusedThreats. That total is
        // read below, after Sum has enumerated all pets.
        var petValue = petsNearOwner.Sum(pet =>
        {
            var petFocused = _objects.OfType<MonsterObject>().Count(monster => monster.TargetObjectId == pet.ObjectId
                && IsEffectiveTaoistThreatTo(monster, pet.ObjectId, pet.Location, false, timestamp) && !monster.CanSeeHidden);
            petFocusedThreats += petFocused;
            return (double)petFocused * pet.MaxHealth;
        });
        var totalFocused = focusedThreats + petFocusedThreats;
        // The threshold covers player and pets together. For example, one monster on the player
        // and two on pets gives a total of 3, which passes.
        if (totalFocused < 3) { rejected.Add($"MassHiding:focused={totalFocused}:self={focusedThreats}:" +
                                              $"pets={petFocusedThreats}:" +
                                              $"requires={3}"); return; }
        // Even when the threshold is met, mass hiding is rejected unless at least one nearby pet
        // is itself focused.
        if (petValue <= 0) { rejected.Add("MassHiding:no-pet-pressure-reduction"); return; }
        // The candidate has target Id 0. Its useful-collateral value is the number of nearby pets,
        // and each death-prevention flag needs that party at or below 20% health.
        candidates.Add(CreateTaoistCandidate(massHiding, 0, user.Location, user.Direction,
            focusedThreats > 0 && user.Health * 5 <= user.MaxHealth ? 1 : 0,
            petsNearOwner.Any(pet => pet.Pressure > 0 && pet.Health * 5 <= pet.MaxHealth) ? 1 : 0,
            focusedThreats * (double)user.MaxHealth + petValue, 0, 0, 0, petsNearOwner.Length,
            $"mass-hide:focused={totalFocused}:selfReduction={focusedThreats}:" +
            $"petFocused={petFocusedThreats}:petValue={petValue:F1}"));
    }

    /// <summary>
    /// A pet qualifies for recall when the trigger is positive, the pet is injured with its health
    /// percentage at or below the trigger, and it is on another map or more than one cell from the
    /// user. For example, 40/100 with trigger 50 gives 4000 ≤ 5000.
    /// </summary>
    private bool ShouldRecallTaoistPet(OwnedPetState pet, int trigger)
    {
        return trigger > 0 && pet.CurrentHealth < pet.MaxHealth && (long)pet.CurrentHealth * 100 <= (long)pet.MaxHealth * trigger
               && (pet.MapId != _mapId || GetCellDistance(_user.Location, new Point(pet.X, pet.Y)) > 1);
    }

    private void AddTaoistSummonCandidates(IReadOnlyList<MagicWindowEntry> available,
        ICollection<TaoistActionCandidate> candidates, ICollection<string> rejected)
    {
        var user = _user;
        // The numbers are base priorities. Holy Deva ranks above Shinsu, which ranks above
        // Skeleton, and the loop visits the spells in this order.
        var priority = new[]
        {
            (MagicType.Mir2SummonHolyDeva, 3), (MagicType.Mir2SummonShinsu, 2), (MagicType.Mir2SummonSkeleton, 1)
        };
        var spells = priority.Select(priority => available.SingleOrDefault(entry => entry.Definition.Type == priority.Item1)).Where(entry => entry.Definition.Id != 0).ToArray();
        if (spells.Length == 0) return;
        // The pet cap is the largest TargetCount among the learned summon spells, compared against
        // every owned pet regardless of its source spell.
        var maximumPetCount = spells.Max(entry => entry.Definition.GetParameter(MagicParameterType.TargetCount, entry.Learned!.Value.Level));
        var currentPetCount = _ownedPets.Count;
        foreach (var (magic, basePriority) in priority)
        {
            var spell = spells.SingleOrDefault(candidate => candidate.Definition.Type == magic);
            if (spell.Definition.Id == 0) continue;
            // When several pets come from one spell, only the one with the lowest object Id is
            // considered for recall.
            var owned = _ownedPets.Values.Where(pet => pet.SourceMagic == magic).OrderBy(pet => pet.ObjectId).Cast<OwnedPetState?>().FirstOrDefault();
            if (owned is { } pet)
            {
                var trigger = spell.Learned!.Value.AutoUseTriggerPercent;
                if (!ShouldRecallTaoistPet(pet, trigger)) continue;
                var missing = pet.MaxHealth - pet.CurrentHealth;
                // A recall uses 100 plus the base priority as its upkeep value, which exceeds any
                // fresh-summon value of 1 to 3.
                candidates.Add(CreateTaoistCandidate(spell, 0, user.Location, user.Direction, 0,
                    (long)pet.CurrentHealth * 5 <= pet.MaxHealth ? 1 : 0, missing, 0, 100 + basePriority,
                    0, 0, $"recall:health={pet.CurrentHealth}/{pet.MaxHealth}:trigger={trigger}:map={pet.MapId}"));
                continue;
            }
            // The count is not increased after a summon candidate is added, so several summons can
            // be offered while below the cap.
            if (currentPetCount >= maximumPetCount) { rejected.Add($"{magic}:total-cap={maximumPetCount}"); continue; }
            candidates.Add(CreateTaoistCandidate(spell, 0, user.Location, user.Direction, 0, 0, 0, 0, basePriority,
                0, 0, $"summon:missing:priority={basePriority}:pets={currentPetCount}/{maximumPetCount}"));
        }
    }

    /// <summary>
    /// Adds channel upkeep, then Ultimate Enhancer whenever it is inactive, then Energy Shield. The
    /// shield needs to be inactive, the user's health needs to be at or below its trigger, and at
    /// least one attacker must threaten the user.
    /// </summary>
    private void AddTaoistUpkeepCandidates(MonsterObject? retainedTarget, IReadOnlyList<MagicWindowEntry> available,
        long timestamp, ICollection<TaoistActionCandidate> candidates, ICollection<string> rejected)
    {
        var user = _user;
        var combatThreats = GetTaoistUpkeepThreats(retainedTarget, timestamp);
        AddTaoistChannelUpkeepCandidates(combatThreats, available, timestamp, candidates, rejected, "combat-upkeep");
        var ultimateEnhancer = available.SingleOrDefault(candidate => candidate.Definition.Type == MagicType.Mir2UltimateEnchancer);
        // Ultimate Enhancer is offered whenever it is inactive, with no health condition.
        if (ultimateEnhancer.Definition.Id != 0 && !IsMagicEffectActive(MagicType.Mir2UltimateEnchancer, timestamp))
            candidates.Add(CreateTaoistCandidate(ultimateEnhancer, user.ObjectId, user.Location, user.Direction, 0, 0, 0, 0, 1, 0, 0, "combat-upkeep"));
        var energyShield = available.SingleOrDefault(candidate => candidate.Definition.Type == MagicType.Mir2EnergyShield);
        if (energyShield.Definition.Id == 0 || IsMagicEffectActive(MagicType.Mir2EnergyShield, timestamp)) return;
        // A trigger of 0 rejects the shield at any positive health.
        var trigger = energyShield.Learned!.Value.AutoUseTriggerPercent;
        var attackers = combatThreats.Where(monster => IsEffectiveTaoistThreatTo(monster, user.ObjectId, user.Location, user.IsHidden, timestamp)).ToArray();
        // When both conditions fail, the rejection reason reports only above-trigger.
        if (user.Health * 100L > (long)user.MaxHealth * trigger || attackers.Length == 0)
        {
            rejected.Add($"EnergyShield:{(user.Health * 100L > (long)user.MaxHealth * trigger ? "above-trigger" : "no-self-attacker")}:" +
                          $"health={user.Health}/{user.MaxHealth}:trigger={trigger}:" +
                          $"attackers=[{string.Join(',', attackers.Select(monster => monster.ObjectId))}]");
            return;
        }
        // Expected health preserved scales with the number of attackers. The death flag is set at
        // or below 20% health.
        candidates.Add(CreateTaoistCandidate(energyShield, user.ObjectId, user.Location, user.Direction, user.Health * 5 <= user.MaxHealth ? 1 : 0, 0,
            attackers.Length * (double)user.MaxHealth, 0, 1, 0, 0, $"danger-shield:health={user.Health}/{user.MaxHealth}:trigger={trigger}:" +
                                                                    $"attackers=[{string.Join(',', attackers.Select(monster => monster.ObjectId))}]"));
    }
}
