/*
 * Builds Taoist skill-use candidates for an automatic action planner from the scene's shared
 * state: owned pets, support players, nearby monsters, the user and the list of usable magic
 * entries. Each method appends TaoistActionCandidate records to a collection the caller passes in.
 * The Mir3 builders also write a reason string to a rejection list when a known skill is not
 * proposed. AddMir3TaoistCandidates handles purification itself and then calls the concealment,
 * summon, upkeep and offensive builders in that fixed order, so candidates accumulate in that
 * order. A skill that is not available is detected by SingleOrDefault returning the default entry,
 * whose Definition.Id is zero, so each magic type may appear at most once in the available list or
 * the lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene
{
    /// <summary>
    /// Proposes buffs for the user's own living pets and for support players, skipping any target
    /// that already carries a status produced by the same magic, so an active buff is not recast.
    /// </summary>
    private void AddFriendlyTaoistBuffCandidates(
        IReadOnlyList<MagicWindowEntry> available,
        long timestamp,
        ICollection<TaoistActionCandidate> candidates)
    {
        // Only pets on the current map, still alive and within 10 cells of the user are
        // considered; the distance uses the pet's raw X/Y position.
        foreach (OwnedPetState pet in _ownedPets.Values
            .Where(pet => pet.MapId == _mapId && pet.CurrentHealth > 0 && GetCellDistance(_user.Location, new Point(pet.X, pet.Y)) <= 10))
        {
            // Pets are offered only the three Mir2 buffs, so elemental and Mir3 self-buffs are
            // never cast on a pet here.
            foreach (MagicWindowEntry entry in available.Where(entry => entry.Definition.Type is MagicType.Mir2SoulShield or MagicType.Mir2BlessedArmour or MagicType.Mir2UltimateEnchancer))
            {
                if (pet.Statuses.Any(status => status.SourceMagic == entry.Definition.Type))
                {
                    continue;
                }

                // Ultimate Enchancer is treated as a group cast centred on the user, with the
                // user's id as target; the other two aim at the pet's cell with target id 0.
                bool group = entry.Definition.Type == MagicType.Mir2UltimateEnchancer;
                Point targetLocation = group ? _user.Location : new Point(pet.X, pet.Y);
                // The key tags the candidate with the pet's id, for example "pet-buff:42", so each
                // pet gets its own entry for the same magic.
                candidates.Add(CreateTaoistCandidate(
                    entry,
                    group ? _user.ObjectId : 0,
                    targetLocation,
                    GetTaoistDirection(_user, targetLocation),
                    0,
                    0,
                    0,
                    0,
                    1,
                    0,
                    1,
                    $"pet-buff:{pet.ObjectId}"));
            }
        }

        foreach (RemotePlayerObject support in GetSupportPlayers())
        {
            // Health is read by indexer rather than TryGetValue, so every player that
            // GetSupportPlayers returns is expected to have a health record already.
            FriendlyPlayerHealthMessage health = _friendlyPlayerHealth[support.ObjectId];
            IReadOnlyList<MonsterStatusState> statuses = support.GetStatuses(timestamp);
            // Wizards and Assassins count as basic-magic users; this decides which of Elemental
            // Superiority and Blood Lust they may receive.
            bool supportsBasicMagic = support.Appearance.Class is CharacterClass.Wizard or CharacterClass.Assassin;

            foreach (MagicWindowEntry entry in available)
            {
                MagicType magic = entry.Definition.Type;
                // Life Steal needs the player to be hurt and at or below the skill's trigger
                // percent: at 300/1000 health with a trigger of 40, 300*100 = 30000 ≤ 1000*40 =
                // 40000, so it is allowed. The long arithmetic keeps large health values from
                // overflowing.
                bool allowed = magic switch
                {
                    MagicType.Mir2SoulShield or MagicType.Mir2BlessedArmour or MagicType.Mir2UltimateEnchancer
                        or MagicType.Mir3MagicResistance or MagicType.Mir3Resilience => true,
                    MagicType.Mir3ElementalSuperiority => !supportsBasicMagic,
                    MagicType.Mir3BloodLust => supportsBasicMagic,
                    MagicType.Mir3LifeSteal =>
                        supportsBasicMagic &&
                        health.Health < health.MaxHealth &&
                        health.Health * 100L <= (long)health.MaxHealth * entry.Learned!.Value.AutoUseTriggerPercent,
                    _ => false
                };
                if (!allowed || statuses.Any(status => status.SourceMagic == magic))
                {
                    continue;
                }

                // As with pets, only Ultimate Enchancer carries a target id; every other buff is
                // aimed at the player's final location.
                candidates.Add(CreateTaoistCandidate(
                    entry,
                    magic == MagicType.Mir2UltimateEnchancer ? support.ObjectId : 0,
                    support.FinalLocation,
                    GetTaoistDirection(_user, support.FinalLocation),
                    0,
                    0,
                    0,
                    0,
                    1,
                    0,
                    1,
                    $"friendly-buff:{support.ObjectId}"));
            }
        }
    }

    /// <summary>
    /// Runs the Mir3 Taoist candidate builders. Self-purification is checked first, then each
    /// specialised builder adds to the same candidate and rejection collections.
    /// </summary>
    private void AddMir3TaoistCandidates(
        MonsterObject? retainedTarget,
        IReadOnlyList<MagicWindowEntry> available,
        int selfPressure,
        long timestamp,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        // Local lookup that returns the default entry, with Definition.Id of zero, when the type
        // is not available.
        MagicWindowEntry Learned(MagicType type)
        {
            return available.SingleOrDefault(candidate => candidate.Definition.Type == type);
        }

        MagicWindowEntry purification = Learned(MagicType.Mir3Purification);
        if (purification.Definition.Id != 0)
        {
            // Only paralysis, curse and slow on the user can be purified; any other status kind
            // does not trigger a purification candidate.
            MonsterStatusState[] removable = _user.GetStatuses(timestamp)
                .Where(status => status.Kind is MonsterStatusKind.Paralysis or MonsterStatusKind.Curse or MonsterStatusKind.Slow)
                .ToArray();
            if (removable.Length > 0)
            {
                LearnedMagic learned = purification.Learned!.Value;
                // The success chance is the level's numerator over its denominator computed as
                // double, so 3 over 4 gives 0.75 rather than integer 0. A zero denominator yields
                // infinity or NaN instead of throwing.
                double chance = (double)purification.Definition.GetParameter(MagicParameterType.SuccessChanceNumerator, learned.Level) /
                    purification.Definition.GetParameter(MagicParameterType.SuccessChanceDenominator, learned.Level);
                _ = removable.Sum(status => status.Kind == MonsterStatusKind.Slow ? 0.5 : 1);
                // Purification targets the user by id and location. The key lists the removed
                // statuses and the chance to three decimals, for example
                // "mir3-purify:statuses=Curse,Slow:chance=0.750:…".
                candidates.Add(CreateTaoistCandidate(
                    purification,
                    _user.ObjectId,
                    _user.Location,
                    _user.Direction,
                    0,
                    0,
                    0,
                    0,
                    1,
                    0,
                    0,
                    $"mir3-purify:statuses={string.Join(',', removable.Select(status => status.Kind))}:" +
                    $"chance={chance:F3}:retry=authoritative-rescore"));
            }
            else
            {
                rejected.Add("Mir3Purification:no-removable-self-status");
            }
        }

        // These four builders run in this order, so candidates from earlier builders sit before
        // later ones in the collection.
        AddMir3TaoistConcealmentCandidates(retainedTarget, available, selfPressure, timestamp, candidates, rejected);
        AddMir3TaoistSummonCandidates(available, candidates, rejected);
        AddMir3TaoistUpkeepCandidates(retainedTarget, available, selfPressure, timestamp, candidates, rejected);
        AddMir3TaoistOffensiveCandidates(retainedTarget, available, timestamp, candidates, rejected);
    }

    /// <summary>
    /// Proposes Invisibility or Mass Invisibility only when the user is visible, is focused by at
    /// least three threatening monsters that cannot see hidden targets, and a follow-up spell
    /// against a nearby retained target remains possible.
    /// </summary>
    private void AddMir3TaoistConcealmentCandidates(
        MonsterObject? retainedTarget,
        IReadOnlyList<MagicWindowEntry> available,
        int selfPressure,
        long timestamp,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        UserObject user = _user;
        // An already hidden user gets no concealment candidates and no rejection entries.
        if (user.IsHidden)
        {
            return;
        }

        // A monster counts only if it targets the user, passes the effective-threat test and
        // cannot see hidden, because hiding would not shake off one that can.
        int focused = _objects.OfType<MonsterObject>().Count(monster =>
            monster.TargetObjectId == user.ObjectId &&
            IsEffectiveTaoistThreatTo(monster, user.ObjectId, user.Location, false, timestamp) &&
            !monster.CanSeeHidden);
        // The retained target must be within 10 cells and at least one listed Mir3 spell must be
        // available, so the user still has something to cast after hiding.
        bool followUpPreserved =
            retainedTarget is not null && GetCellDistance(user.Location, retainedTarget.FinalLocation) <= 10 &&
            available.Any(entry => entry.Definition.Type is
                MagicType.Mir3PoisonDust or MagicType.Mir3ExplosiveTalisman or MagicType.Mir3EvilSlayer
                or MagicType.Mir3MagicResistance or MagicType.Mir3GreaterEvilSlayer or MagicType.Mir3Resilience
                or MagicType.Mir3TrapOctagon or MagicType.Mir3ElementalSuperiority or MagicType.Mir3CelestialLight
                or MagicType.Mir3ImprovedExplosiveTalisman);

        foreach (MagicType type in new[] { MagicType.Mir3Invisibility, MagicType.Mir3MassInvisibility })
        {
            MagicWindowEntry entry = available.SingleOrDefault(candidate => candidate.Definition.Type == type);
            if (entry.Definition.Id == 0)
            {
                continue;
            }

            // Both conditions are required, for example focused=2 with followUp=True is rejected
            // as "Mir3Invisibility:focused=2:followUp=True:requires=3".
            if (focused < 3 || !followUpPreserved)
            {
                rejected.Add($"{type}:focused={focused}:followUp={followUpPreserved}:" +
                    $"requires={3}");
                continue;
            }

            // The flag argument is 1 at or below 20% health (Health*5 ≤ MaxHealth, so 200/1000
            // qualifies), and the weight grows with the focused count times MaxHealth.
            candidates.Add(CreateTaoistCandidate(
                entry,
                type == MagicType.Mir3Invisibility ? user.ObjectId : 0,
                user.Location,
                user.Direction,
                user.Health * 5 <= user.MaxHealth ? 1 : 0,
                0,
                focused * (double)user.MaxHealth,
                0,
                0,
                0,
                0,
                $"mir3-conceal:self:focused={focused}:pressure={selfPressure}:" +
                "spell-follow-up-preserves"));
        }
    }

    /// <summary>
    /// For each learned summon, checked from highest to lowest priority, this recalls the existing
    /// pet of that source when it is weak enough. Otherwise it offers a new summon while fewer than
    /// two pets are owned.
    /// </summary>
    private void AddMir3TaoistSummonCandidates(
        IReadOnlyList<MagicWindowEntry> available,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        UserObject user = _user;
        (MagicType Magic, int Priority)[] ownershipOrder =
        {
            (MagicType.Mir3SummonDemonicCreature, 4),
            (MagicType.Mir3SummonShinsu, 3),
            (MagicType.Mir3SummonJinSkeleton, 2),
            (MagicType.Mir3SummonSkeleton, 1)
        };
        // Keeps only the summons the user can cast, in priority order; with none learned the
        // method adds nothing at all.
        MagicWindowEntry[] known = ownershipOrder
            .Select(item => available.SingleOrDefault(entry => entry.Definition.Type == item.Magic))
            .Where(entry => entry.Definition.Id != 0)
            .ToArray();
        if (known.Length == 0)
        {
            return;
        }

        // The cap counts every owned pet, whatever summoned it, and is not increased as summon
        // candidates are added in this loop.
        int occupied = _ownedPets.Count;
        foreach ((MagicType magic, int priority) in ownershipOrder)
        {
            MagicWindowEntry entry = known.SingleOrDefault(candidate => candidate.Definition.Type == magic);
            if (entry.Definition.Id == 0)
            {
                continue;
            }

            // When several pets share the same source magic, the one with the lowest ObjectId is
            // the one checked for recall.
            OwnedPetState? existing = _ownedPets.Values
                .Where(pet => pet.SourceMagic == magic)
                .OrderBy(pet => pet.ObjectId)
                .Cast<OwnedPetState?>()
                .FirstOrDefault();
            if (existing is { } owned)
            {
                int trigger = entry.Learned!.Value.AutoUseTriggerPercent;
                // A recall candidate gets priority 104 plus the summon's priority, for example 108
                // for Demonic Creature, which ranks it above any fresh summon (1 to 4). Its weight
                // is the pet's missing health.
                if (ShouldRecallTaoistPet(owned, trigger))
                {
                    candidates.Add(CreateTaoistCandidate(
                        entry,
                        0,
                        user.Location,
                        user.Direction,
                        0,
                        owned.CurrentHealth * 5 <= owned.MaxHealth ? 1 : 0,
                        owned.MaxHealth - owned.CurrentHealth,
                        0,
                        104 + priority,
                        0,
                        0,
                        $"mir3-recall:same-source={magic}:health={owned.CurrentHealth}/{owned.MaxHealth}:" +
                        $"trigger={trigger}"));
                }
                else
                {
                    rejected.Add($"{magic}:healthy-existing-pet:{owned.CurrentHealth}/{owned.MaxHealth}");
                }
                continue;
            }

            // With two or more pets owned, a summon with no existing pet of its own is rejected.
            if (occupied >= 2)
            {
                rejected.Add($"{magic}:shared-pet-cap={2}");
                continue;
            }

            candidates.Add(CreateTaoistCandidate(
                entry,
                0,
                user.Location,
                user.Direction,
                0,
                0,
                0,
                0,
                priority,
                0,
                0,
                $"mir3-summon:priority={priority}:pets={occupied}/{2}"));
        }
    }

    /// <summary>
    /// Proposes Mir3 self-buffs based on which monsters currently threaten the user, the equipped
    /// amulet's element, the auto-melee setting and health triggers, and then hands over to the
    /// Strength of Faith check when a target is retained.
    /// </summary>
    private void AddMir3TaoistUpkeepCandidates(
        MonsterObject? retainedTarget,
        IReadOnlyList<MagicWindowEntry> available,
        int selfPressure,
        long timestamp,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        // Adds a self-cast candidate only when the skill is available and the condition holds. The
        // key records the trigger reason, for example
        // "mir3-buff:Mir3Resilience:physical-or-unaffiliated-threat".
        bool AddIf(MagicType type, bool condition, string trigger)
        {
            MagicWindowEntry entry = available.SingleOrDefault(candidate => candidate.Definition.Type == type);
            if (entry.Definition.Id != 0 && condition)
            {
                candidates.Add(CreateTaoistCandidate(entry, 0, _user.Location, _user.Direction,
                    0, 0, 0, 0, 1, 0, 0, $"mir3-buff:{type}:{trigger}"));
            }
            return condition;
        }

        UserObject user = _user;
        CombatElement amuletAffinity = GetEquippedAmuletAffinity();
        MonsterObject[] effectiveThreats = _objects.OfType<MonsterObject>()
            .Where(threat => IsEffectiveTaoistThreatTo(threat, user.ObjectId, user.Location, false, timestamp))
            .ToArray();
        // Missing auto-return settings count as melee enabled, because only an explicit false
        // disables it.
        bool spellcraftCombat = retainedTarget is not null && _autoReturnSettings?.AutoMeleeAttackEnabled != false;
        bool meaningfulSpell = available.Any(entry => entry.Definition.Type is
            MagicType.Mir3PoisonDust or MagicType.Mir3ExplosiveTalisman or MagicType.Mir3EvilSlayer or
            MagicType.Mir3GreaterEvilSlayer or MagicType.Mir3ImprovedExplosiveTalisman or MagicType.Mir3DemonExplosion);
        // With an elemental amulet, Elemental Superiority is worthwhile only if the matching
        // channelled spell is available: Ice with Greater Holy Strike, Lightning with Thunder
        // Kick, Fire with Dragon Breath.
        bool amuletSpellWouldTriggerChannel = amuletAffinity != CombatElement.None &&
            available.Any(entry => amuletAffinity switch {
                CombatElement.Ice => entry.Definition.Type == MagicType.Mir3GreaterHolyStrike,
                CombatElement.Lightning => entry.Definition.Type == MagicType.Mir3ThunderKick,
                CombatElement.Fire => entry.Definition.Type == MagicType.Mir3DragonBreath,
                _ => false });
        // With no amulet element, any threat with an AMC attack defence calls for Magic
        // Resistance; otherwise only threats that counter the equipped element do.
        bool amcNeeded = amuletAffinity == CombatElement.None
            ? effectiveThreats.Any(threat => (threat.AttackDefences & MonsterAttackDefences.AMC) != 0)
            : effectiveThreats.Any(threat => threat.IsAmuletCounterThreatTo(amuletAffinity));
        AddIf(MagicType.Mir3MagicResistance, amcNeeded, amuletAffinity == CombatElement.None ? "amc-threat" : $"{amuletAffinity}-threat");
        AddIf(MagicType.Mir3Resilience,
            effectiveThreats.Any(threat => (threat.AttackDefences & MonsterAttackDefences.AC) != 0),
            "physical-or-unaffiliated-threat");
        AddIf(MagicType.Mir3ElementalSuperiority,
            amuletAffinity == CombatElement.None
                ? meaningfulSpell
                : amuletSpellWouldTriggerChannel,
            amuletAffinity == CombatElement.None
                ? "sc-action-planned"
                : $"{amuletAffinity}-channel");
        AddIf(MagicType.Mir3BloodLust,
            spellcraftCombat,
            "auto-melee");

        MagicWindowEntry lifeSteal = available.SingleOrDefault(entry => entry.Definition.Type == MagicType.Mir3LifeSteal);
        // Life Steal is skipped entirely, with no rejection, while its effect is already active on
        // the user.
        if (lifeSteal.Definition.Id != 0 && !IsMagicEffectActive(MagicType.Mir3LifeSteal, timestamp))
        {
            int trigger = lifeSteal.Learned!.Value.AutoUseTriggerPercent;
            bool atOrBelowTrigger = user.Health * 100L <= (long)user.MaxHealth * trigger;
            // Besides low health, Life Steal needs auto-melee combat and a retained target within
            // one cell that is expected to take melee damage above zero.
            bool adjacentDamagingMarker = spellcraftCombat &&
                retainedTarget is not null && GetCellDistance(user.Location, retainedTarget.FinalLocation) <= 1 &&
                GetExpectedTaoistMeleeDamage(retainedTarget) > 0;
            if (atOrBelowTrigger && adjacentDamagingMarker)
            {
                candidates.Add(CreateTaoistCandidate(lifeSteal, 0, user.Location, user.Direction,
                    user.Health * 5 <= user.MaxHealth ? 1 : 0, 0, user.MaxHealth - user.Health,
                    0, 1, 0, 0,
                    $"mir3-life-steal:health={user.Health}/{user.MaxHealth}:trigger={trigger}"));
            }
            else
            {
                rejected.Add($"Mir3LifeSteal:autoMelee={spellcraftCombat}:missing={atOrBelowTrigger}:" +
                             $"viableTarget={adjacentDamagingMarker}");
            }
        }

        MagicWindowEntry shield = available.SingleOrDefault(entry => entry.Definition.Type == MagicType.Mir3CelestialLight);
        // Celestial Light is offered only while its effect is inactive and health is at or below
        // the trigger percent; its weight is the full MaxHealth.
        if (shield.Definition.Id != 0 && !IsMagicEffectActive(MagicType.Mir3CelestialLight, timestamp))
        {
            int trigger = shield.Learned!.Value.AutoUseTriggerPercent;
            bool atOrBelowTrigger = user.Health * 100L <= (long)user.MaxHealth * trigger;
            if (atOrBelowTrigger)
            {
                candidates.Add(CreateTaoistCandidate(shield, 0, user.Location, user.Direction,
                    1, 0, user.MaxHealth, 0, 1, 0, 0,
                    $"mir3-celestial:health={user.Health}/{user.MaxHealth}:trigger={trigger}:" +
                    $"effectiveThreats={selfPressure}"));
            }
            else
            {
                // The rejection records the cooldown state only for diagnosis; cooldown does not
                // gate this candidate here.
                rejected.Add($"Mir3CelestialLight:below={atOrBelowTrigger}:" +
                    $"cooldown={user.IsMagicOnCooldown(MagicType.Mir3CelestialLight, timestamp, true)}");
            }
        }

        // Strength of Faith needs a retained target, so without one it is never considered.
        if (retainedTarget is not null)
        {
            AddMir3StrengthOfFaithCandidate(retainedTarget, available, timestamp, candidates, rejected);
        }
    }
}
