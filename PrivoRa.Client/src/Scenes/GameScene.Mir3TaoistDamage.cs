/*
 * Decides whether the Mir3 Taoist auto-play should use Demon Explosion, and prices the damage it
 * would be compared against. AddMir3DemonExplosionCandidate either uses an existing demonic pet or
 * plans a summon of an Infernal Soldier. It checks that the health payment and post-payment
 * attacks leave the pet alive and that the blast reaches the retained target. It then estimates
 * blast damage, optionally prefixes Poison Dust for red poison, and checks mana and materials.
 * Finally it compares the blast with ProjectMir3OrdinarySequence over the same elapsed time,
 * adding either a candidate or a rejection reason. The remaining helpers estimate amulet affinity,
 * incoming hits, per-spell magic damage and ordinary damage.
 */
using System.Drawing;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Scenes;

/// <summary>
/// The main gameplay scene.
/// </summary>
internal sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Each early return records a reason string in rejected instead of a candidate, so exactly one
    /// of the two collections grows per call except when the explosion spell is absent, which
    /// returns silently.
    /// </summary>
    private void AddMir3DemonExplosionCandidate(
        MonsterObject retainedTarget,
        IReadOnlyList<MagicWindowEntry> available,
        long timestamp,
        IReadOnlyList<MonsterObject> hostiles,
        ICollection<TaoistActionCandidate> candidates,
        ICollection<string> rejected)
    {
        // SingleOrDefault yields the default struct when the spell is not in the window, whose
        // definition Id is zero and triggers the silent return below; it throws if two entries
        // share the type.
        MagicWindowEntry explosion = available.SingleOrDefault(entry =>
            entry.Definition.Type == MagicType.Mir3DemonExplosion);
        MagicDefinition demonExplosion = explosion.Definition;
        if (demonExplosion.Id == 0) return;

        UserObject user = _user!;
        // Takes the demonic-creature pet on the current map with the lowest ObjectId; the cast to
        // a nullable makes FirstOrDefault return null rather than a default struct when none
        // exists.
        OwnedPetState? existing = _ownedPets.Values
            .Where(pet => pet.SourceMagic == MagicType.Mir3SummonDemonicCreature && pet.MapId == _mapId)
            .OrderBy(pet => pet.ObjectId)
            .Cast<OwnedPetState?>()
            .FirstOrDefault();
        MagicWindowEntry summon = available.SingleOrDefault(entry =>
            entry.Definition.Type == MagicType.Mir3SummonDemonicCreature);
        MagicDefinition demonSummon = summon.Definition;
        // Without a pet, a summon is needed, and that needs the summon spell in the window and
        // fewer than two owned pets of any kind on any map.
        if (!existing.HasValue && (demonSummon.Id == 0 || _ownedPets.Count >= 2))
        {
            rejected.Add("Mir3DemonExplosion:no-demonic-pet-or-legal-summon");
            return;
        }

        int maximumHealth;
        int currentHealth;
        Point centre;
        int summonCost;
        MagicWindowEntry firstEntry;
        string description;
        // An existing pet needs one cast slot (the explosion); the summon path needs two and
        // assumes the new pet spawns at full health.
        if (existing is not null)
        {
            OwnedPetState pet = existing.Value;
            maximumHealth = pet.MaxHealth;
            currentHealth = pet.CurrentHealth;
            centre = new Point(pet.X, pet.Y);
            summonCost = 1;
            firstEntry = explosion;
            description = "explosion";
        }
        else
        {
            // The summoned creature's health comes from the first Mir3 monster-knowledge entry
            // named Infernal Soldier, matched case-insensitively; without it the payment cannot be
            // priced.
            MonsterBasicDefinition? basic = _monsterKnowledge.Entries
                .Where(entry =>
                    entry.Definition.Profile == MirProfile.Mir3 &&
                    entry.Definition.Basic is { } candidate &&
                    string.Equals(candidate.Name, "Infernal Soldier", StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Definition.Basic)
                .FirstOrDefault(basic => basic.HasValue);
            if (basic is not { } infernal)
            {
                rejected.Add("Mir3DemonExplosion:infernal-soldier-health-unknown");
                return;
            }
            maximumHealth = infernal.Stats[StatType.Health];
            currentHealth = maximumHealth;
            // The offset toward the target is subtracted, so the planned spawn cell is one step
            // behind the user. For example, a target due east gives offset (1,0) and a spawn cell
            // at (x-1, y); an out-of-map, blocked or occupied cell falls back to the user's own
            // cell.
            Point offset = MovementRules.GetOffset(GetTaoistDirection(user, retainedTarget.FinalLocation));
            Point beside = new(user.Location.X - offset.X, user.Location.Y - offset.Y);
            centre = beside.X >= 0 && beside.Y >= 0 && beside.X < _map!.Width &&
                     beside.Y < _map.Height && !_map.IsBlocked(beside.X, beside.Y) &&
                     !IsMovementOccupied(beside.X, beside.Y)
                ? beside
                : user.Location;
            summonCost = 2;
            firstEntry = summon;
            description = "summon->explosion";
        }

        // The evaluation level drives power range and multipliers, while the learned level drives
        // self-damage and radius.
        int evaluation = AutoPlayMagicTrainingRules.GetEvaluationLevel(explosion, user.Level);
        LearnedMagic learnedExplosion = explosion.Learned!.Value;
        int payment = demonExplosion.GetParameter(
            MagicParameterType.SelfDamage,
            learnedExplosion.Level);
        // Payment is a percentage of maximum health. For example, 1000 health at 30% costs 300;
        // the long arithmetic avoids overflow before the checked narrowing.
        int expenditure = checked((int)((long)maximumHealth * payment / 100L));
        // Rejects when the payment would take all remaining health. For example, 300 of 1000 at
        // 30% gives 30000 <= 30000, so it is rejected.
        if (currentHealth * 100L <= (long)maximumHealth * payment)
        {
            rejected.Add(
                $"Mir3DemonExplosion:unsafe-health={currentHealth}/{maximumHealth}:" +
                $"payment={payment}%");
            return;
        }

        int remainingAfterPayment = currentHealth - expenditure;
        // Only an existing pet can already be targeted, so the summon path always sees zero. An
        // attacker of unknown species yields int.MaxValue, which always counts as lethal here.
        int postPaymentIncoming = _objects.OfType<MonsterObject>()
            .Where(monster =>
                existing is not null && monster.TargetObjectId == existing.Value.ObjectId)
            .Select(monster => GetExpectedIncomingMaximumDamage(
                monster,
                existing!.Value.MinimumAC,
                existing.Value.MinimumAMC))
            .DefaultIfEmpty(0)
            .Max();
        if (postPaymentIncoming >= remainingAfterPayment)
        {
            rejected.Add(
                $"Mir3DemonExplosion:post-payment-lethal:" +
                $"remaining={remainingAfterPayment}:incoming={postPaymentIncoming}");
            return;
        }

        int radius = demonExplosion.GetParameter(
            MagicParameterType.EffectRadius,
            learnedExplosion.Level);
        // The blast centre is the pet's cell or the planned spawn cell; a footprint that misses
        // the retained target is rejected even if it hits others.
        MonsterObject[] footprint = hostiles
            .Where(monster => IsEligibleAutomaticReasoningTarget(monster) &&
                              GetCellDistance(monster.FinalLocation, centre) <= radius)
            .ToArray();
        if (!footprint.Contains(retainedTarget))
        {
            rejected.Add("Mir3DemonExplosion:no-useful-safe-footprint");
            return;
        }

        CombatElement amuletAffinity = GetEquippedAmuletAffinity();
        (int minimum, int maximum) = demonExplosion.GetPowerRange(evaluation);
        // The pet's share scales with its maximum health. For example, 2000 health with a power
        // range of 10–20 gives 2000*15/100 = 300 before the spirit-based term is added.
        double summonedHits = maximumHealth * ((minimum + maximum) / 2.0) / 100.0;
        double authority = (GetAutoPlayStats()[StatType.MinSC] + GetAutoPlayStats()[StatType.MaxSC]) / 2.0;
        double power = summonedHits +
            authority * demonExplosion.GetParameter(MagicParameterType.DamageMultiplier, evaluation);
        // Phantom attack adds power only with a Phantom amulet, and negative values are clamped to
        // zero.
        if (amuletAffinity == CombatElement.Phantom)
        {
            power += Math.Max(0, GetAutoPlayStats()[StatType.PhantomAttack]) *
                demonExplosion.GetParameter(MagicParameterType.ElementStatMultiplier, evaluation);
        }
        // Red poison is planned only with a red-poison item equipped, the target not already
        // red-poisoned, and Poison Dust castable.
        bool redPoison = TryGetEquippedPoisonStatusKind(out MonsterStatusKind poisonKind) &&
                         poisonKind == MonsterStatusKind.RedPoison &&
                         !retainedTarget.TryGetStatus(
                             MonsterStatusKind.RedPoison,
                             timestamp,
                             out _) &&
                         available.Any(entry =>
                             entry.Definition.Type == MagicType.Mir3PoisonDust);
        double explosionDamage = footprint.Sum(monster =>
            GetExpectedMir3MagicDamage(power, monster, demonExplosion.Affinity));
        double poisonedExplosionDamage = redPoison ? explosionDamage * 1.5 : explosionDamage;
        // The 1.5× poisoned blast is used only when its gain beats one best ordinary hit, since
        // Poison Dust costs an extra cast slot; otherwise redPoison is cleared so the sequence
        // omits it.
        if (redPoison && poisonedExplosionDamage - explosionDamage >
            GetBestMir3OrdinaryDamage(retainedTarget, available))
        {
            firstEntry = available.Single(entry =>
                entry.Definition.Type == MagicType.Mir3PoisonDust);
            summonCost += 1;
            description = "red->" + description;
            explosionDamage = poisonedExplosionDamage;
        }
        else redPoison = false;
        // Each cast slot is priced at 1800 ms plus 800 ms. For example, poison plus summon plus
        // explosion gives 3*1800+800 = 6200 ms, and an existing pet alone gives 2600 ms.
        long elapsedMilliseconds = checked(summonCost * 1800L + 800L);
        // The order matters: poison first, then summon, then explosion, matching firstEntry as the
        // cast issued now.
        var sequence = new List<MagicWindowEntry>();
        if (redPoison)
            sequence.Add(firstEntry);
        if (!existing.HasValue)
            sequence.Add(summon);
        sequence.Add(explosion);
        // The mana and material totals returned here also cap how many ordinary casts the
        // comparison may assume.
        if (!CanAffordMir3Sequence(sequence, amuletAffinity, out int manaCost, out int materialCost, out int resourceCost))
        {
            rejected.Add("Mir3DemonExplosion:sequence-resources:" + description);
            return;
        }

        // The ordinary projection uses the target's current red-poison state, not the planned one,
        // and the same elapsed time and resource budget.
        GameScene.TaoistProjectedSequence ordinary = ProjectMir3OrdinarySequence(
            retainedTarget, available, elapsedMilliseconds,
            retainedTarget.TryGetStatus(MonsterStatusKind.RedPoison, timestamp, out _),
            timestamp, manaCost, materialCost);
        if (!TaoistAutoPlaySelector.IsDemonExplosionSuperior(
            explosionDamage, ordinary.UsefulDamage))
        {
            rejected.Add(
                $"Mir3DemonExplosion:ratio={explosionDamage / Math.Max(0.001, ordinary.UsefulDamage):F3}:" +
                $"requires={1.5:F2}:" +
                $"ordinary={ordinary.UsefulDamage:F1}");
            return;
        }
        // Poison Dust is aimed at the target object and cell; a summon or explosion uses object id
        // zero and the user's cell. Extra targets count every footprint hostile beyond the first.
        candidates.Add(CreateTaoistCandidate(
            firstEntry,
            firstEntry.Definition.Type == MagicType.Mir3PoisonDust
                ? retainedTarget.ObjectId
                : 0,
            firstEntry.Definition.Type == MagicType.Mir3PoisonDust
                ? retainedTarget.FinalLocation
                : user.Location,
            GetTaoistDirection(user, retainedTarget.FinalLocation), 0, 0, 0, 0, 0,
            explosionDamage, Math.Max(0, footprint.Length - 1),
            "mir3-explosion:" + description +
            $":damage={explosionDamage:F1}:ordinary={ordinary.UsefulDamage:F1}:" +
            $"ratio={explosionDamage / Math.Max(0.001, ordinary.UsefulDamage):F3}:" +
            $"elapsed={elapsedMilliseconds}:footprint={footprint.Length}:postHealth={remainingAfterPayment}",
            resourceCost));
    }

    /// <summary>
    /// Reads the elemental affinity of the equipped amulet.
    /// </summary>
    private CombatElement GetEquippedAmuletAffinity()
    {
        // A missing amulet slot or an empty stack yields no affinity.
        if (!TryGetAutoMagicEquipment(EquipmentSlot.Amulet, out EquipmentItemSnapshot equipment) ||
            equipment.Amount <= 0)
        {
            return CombatElement.None;
        }
        ItemDefinition amulet = _inventory.GetDefinition(equipment.ItemDefinitionId);
        // Only a necklace-type item with shape zero contributes its affinity.
        return amulet.Type == ItemType.Necklace && amulet.Shape == 0
            ? amulet.Affinity
            : CombatElement.None;
    }

    /// <summary>
    /// Reports how many targets a ready Mir3 passive can reach, or one when it is unavailable.
    /// </summary>
    private int GetReadyMir3AugmentMaximumTargets(
        MagicType passiveType,
        long timestamp)
    {
        // A missing magic state falls through to the default entry, whose Learned is null, so it
        // reports one target.
        MagicWindowEntry passive = _magicState?.Entries.SingleOrDefault(
            entry => entry.Definition.Type == passiveType) ?? default;
        if (passive.Learned is not { } learnedPassive ||
            _user!.IsMagicOnCooldown(passiveType, timestamp, true))
        {
            return 1;
        }
        (int minimum, int maximum) = passive.Definition.GetPowerRange(learnedPassive.Level);
        // Uses the floored average power plus one. For example, a range of 2–3 gives floor(2.5)+1
        // = 3 targets.
        return Math.Max(1, checked((int)Math.Floor((minimum + maximum) / 2.0)) + 1);
    }

    /// <summary>
    /// Determines whether a hostile's known species has a positive elemental attack stat.
    /// </summary>
    private static bool HasKnownElementalAttack(
        MonsterObject monster,
        CombatElement element) =>
        monster.Definition.Basic is { } basic &&
        basic.Stats[GetElementAttackStat(element)] > 0;

    /// <summary>
    /// Any element not listed, including None, maps to StatType.Unknown.
    /// </summary>
    private static StatType GetElementAttackStat(CombatElement element) => element switch
    {
        CombatElement.Fire => StatType.FireAttack,
        CombatElement.Ice => StatType.IceAttack,
        CombatElement.Lightning => StatType.LightningAttack,
        CombatElement.Wind => StatType.WindAttack,
        CombatElement.Holy => StatType.HolyAttack,
        CombatElement.Dark => StatType.DarkAttack,
        CombatElement.Phantom => StatType.PhantomAttack,
        _ => StatType.Unknown
    };

    /// <summary>
    /// Conservative direct-attack bound against the player's current equipment.
    /// </summary>
    private int GetExpectedIncomingMaximumDamage(MonsterObject monster) =>
        GetExpectedIncomingMaximumDamage(
            monster,
            GetAutoPlayStats()[StatType.MinAC],
            GetAutoPlayStats()[StatType.MinAMC]);

    /// <summary>
    /// Bounds one hit as species MaxDC minus the matching minimum defence, over each defence
    /// channel the attack respects. For example, MaxDC 50 against AC 20 gives 30; with no flags set
    /// the bound is zero.
    /// </summary>
    private static int GetExpectedIncomingMaximumDamage(
        MonsterObject monster,
        int minimumAC,
        int minimumAMC)
    {
        // An unknown species returns int.MaxValue so callers treat it as lethal.
        if (monster.Definition.Basic is not { } basic) return int.MaxValue;
        var defences = monster.AttackDefences;
        int expected = 0;
        if (defences.HasFlag(MonsterAttackDefences.AC))
            expected = Math.Max(expected, basic.Stats[StatType.MaxDC] - minimumAC);
        if (defences.HasFlag(MonsterAttackDefences.AMC))
            expected = Math.Max(expected, basic.Stats[StatType.MaxDC] - minimumAMC);
        return Math.Max(0, expected);
    }

    /// <summary>
    /// Estimates one Mir3 magic hit, including the bonus from a matching amulet affinity.
    /// </summary>
    private double GetExpectedMir3TaoistDirectDamage(
        MagicWindowEntry entry,
        MonsterObject target,
        CombatElement materialAffinity)
    {
        // Explosive talisman variants are boosted by a Dark amulet and every other spell by a Holy
        // one. For example, a DamagePercent of 20 multiplies power by 1.2.
        double power = GetExpectedTaoistPower(entry);
        bool darkSpell = entry.Definition.Type == MagicType.Mir3ExplosiveTalisman ||
                         entry.Definition.Type == MagicType.Mir3ImprovedExplosiveTalisman;
        if (darkSpell
                ? materialAffinity == CombatElement.Dark
                : materialAffinity == CombatElement.Holy)
        {
            power *= 1.0 + entry.Definition.GetParameter(
                MagicParameterType.DamagePercent,
                entry.Learned!.Value.Level) / 100.0;
        }
        return GetExpectedMir3MagicDamage(power, target, entry.Definition.Affinity);
    }

    private double GetExpectedMir3MagicDamage(
        double power,
        MonsterObject target,
        CombatElement affinity)
    {
        // Targets that need push damage are never credited with magic damage.
        if (target.RequiresPushDamage) return 0;
        if (target.Definition.Basic is not { } basic)
        {
            // Unknown species are estimated at half power against zero defence with no target
            // stats.
            return AutoPlayElementalDamage.EstimateMagic(
                power * 0.5, 0, affinity, GetAutoPlayStatsAffinity(), GetAutoPlayStats(), null);
        }

        // Target magic defence is the average of its minimum and maximum AMC.
        double defence = (basic.Stats[StatType.MinAMC] + basic.Stats[StatType.MaxAMC]) / 2.0;
        return AutoPlayElementalDamage.EstimateMagic(
            power, defence, affinity,
            GetAutoPlayStatsAffinity(), GetAutoPlayStats(), basic.Stats);
    }

    /// <summary>Best known ordinary Mir3 damage available to the selected hostile target.</summary>
    private double GetBestMir3OrdinaryDamage(
        MonsterObject target,
        IReadOnlyList<MagicWindowEntry> available)
    {
        CombatElement affinity = GetEquippedAmuletAffinity();
        // The best estimate comes from the four ordinary attack spells present in the window, with
        // zero when none is present.
        double best = available
            .Where(entry => entry.Definition.Type is
                MagicType.Mir3ExplosiveTalisman or MagicType.Mir3EvilSlayer or MagicType.Mir3GreaterEvilSlayer or
                MagicType.Mir3ImprovedExplosiveTalisman)
            .Select(entry => GetExpectedMir3TaoistDirectDamage(entry, target, affinity))
            .DefaultIfEmpty(0)
            .Max();
        // Melee counts unless settings exist and explicitly disable it; null settings count as
        // enabled.
        if (_autoReturnSettings?.AutoMeleeAttackEnabled != false)
            best = Math.Max(best, GetExpectedTaoistMeleeDamage(target));
        return best;
    }

    /// <summary>
    /// Projects ordinary damage over a sequence's elapsed milliseconds, including melee and
    /// owned pets attacking the target.
    /// </summary>
    private TaoistProjectedSequence ProjectMir3OrdinarySequence(
        MonsterObject target,
        IReadOnlyList<MagicWindowEntry> available,
        long elapsedMilliseconds,
        bool redPoisoned,
        long timestamp,
        int maximumManaCost = int.MaxValue,
        int maximumMaterialCost = int.MaxValue)
    {
        // Picks the ordinary spell with the highest single-hit estimate; the nullable cast lets an
        // empty window produce null.
        MagicWindowEntry? magicEntry = available
            .Where(entry => entry.Definition.Type is
                MagicType.Mir3ExplosiveTalisman or MagicType.Mir3EvilSlayer or MagicType.Mir3GreaterEvilSlayer or
                MagicType.Mir3ImprovedExplosiveTalisman)
            .OrderByDescending(entry => GetExpectedMir3TaoistDirectDamage(
                entry, target, GetEquippedAmuletAffinity()))
            .Cast<MagicWindowEntry?>()
            .FirstOrDefault();
        double magic = magicEntry is { } selected
            ? GetExpectedMir3TaoistDirectDamage(selected, target, GetEquippedAmuletAffinity())
            : 0;
        int magicManaCost = magicEntry?.Definition.GetManaCost(magicEntry.Value.Learned!.Value.Level) ?? 0;
        // Material need is measured for one cast, then multiplied by cast count.
        int magicMaterialCost = magicEntry is null
            ? 0
            : MagicMaterialRules.GetRequirements(magicEntry.Value.Definition.Type, 1, GetEquippedAmuletAffinity())
                .Sum(requirement => requirement.Amount);
        // One cast per full 1800 ms. For example, 6200 ms allows 3 casts.
        int magicCasts = magic <= 0
            ? 0
            : checked((int)(elapsedMilliseconds / 1800L));
        // Caps casts by the budgets. For example, a 50 mana budget at 20 mana per cast allows 2;
        // zero-cost spells are not capped.
        if (magicManaCost > 0) magicCasts = Math.Min(magicCasts, maximumManaCost / magicManaCost);
        if (magicMaterialCost > 0) magicCasts = Math.Min(magicCasts, maximumMaterialCost / magicMaterialCost);
        double magicDamage = magicCasts * magic;
        string description = magicCasts == 0 ? "none" : $"{magicEntry!.Value.Definition.Type}x{magicCasts}";

        if (_autoReturnSettings?.AutoMeleeAttackEnabled != false)
        {
            // Swings use integer division, so a partial attack interval earns nothing.
            int meleeSwings = checked((int)(elapsedMilliseconds /
                _user!.GetCurrentAttackIntervalMilliseconds(timestamp)));
            double melee = meleeSwings * GetExpectedTaoistMeleeDamage(target);
            // Melee replaces magic only when it deals more, and then the spell's resource costs
            // are dropped.
            if (melee > magicDamage)
            {
                magicDamage = melee;
                description = $"meleex{meleeSwings}";
                magicCasts = 0;
                magicManaCost = 0;
                magicMaterialCost = 0;
            }
        }

        // Red poison boosts direct damage by 1.5× but pet damage only by 1.2×.
        if (redPoisoned) magicDamage *= 1.5;
        // Only pets on the current map already attacking this target contribute, at their damage
        // per second over the elapsed seconds.
        double pets = _ownedPets.Values
            .Where(pet => pet.MapId == _mapId && pet.TargetObjectId == target.ObjectId)
            .Sum(pet => GetExpectedOwnedPetDps(pet, target) * elapsedMilliseconds / 1000.0);
        if (redPoisoned) pets *= 1.2;
        if (pets > 0) description += $"+pets({pets:F1})";
        double damage = magicDamage + pets;
        long milliseconds = elapsedMilliseconds;
        // Mana multiplies by magicCasts, so it is zero after melee replaces the spell even though
        // an entry was selected.
        int mana = magicEntry is { } projected
            ? projected.Definition.GetManaCost(projected.Learned!.Value.Level) * magicCasts
            : 0;
        return new TaoistProjectedSequence(
            damage, milliseconds, mana, magicMaterialCost * magicCasts, description);
    }
}
