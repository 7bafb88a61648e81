/*
 * Builds the automatic spell choice for a Taoist on the Mir2 or Mir3 profile. It collects the
 * usable magic entries, turns each applicable spell into a scored candidate (healing,
 * purification, concealment, summons, upkeep, offence, or the Mir3 set), and hands the candidates
 * to a TaoistAutoPlaySelector that picks one. AddTaoistSupportCandidates builds the
 * healing-recipient list, which the non-Mir3 branch reuses for purification and concealment. The
 * threat and concealment helpers decide whether a monster endangers the local combatant while
 * kiting. Each selection may record a sampled diagnostic line with every evaluated candidate and
 * rejection reason.
 */
using System.Drawing;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

sealed partial class GameScene : IDisposable
{
    /// <summary>
    /// Ineligible monsters, monsters claimed by another combatant and incapable monsters never
    /// count as threats. A hallucinating monster is judged only by reach: it must not be passive,
    /// must have a positive attack range and must see the user, with the user inside that range.
    /// For example, range 3 at distance 3 counts, but distance 4 does not. In all other cases the
    /// monster counts unless its current target is concealed from it, and a passive monster counts
    /// only while it targets a local combatant.
    /// </summary>
    private bool IsAutoKitingSafetyThreat(MonsterObject monster, long timestamp)
    {
        if (!IsEligibleHostileMagicTarget(monster) || IsClaimedByAnotherCombatant(monster) ||
            IsIncapableAutoCombatMonster(monster)) return false;

        // The hallucination branch ignores TargetObjectId and looks only at the user, because the
        // monster's own target choice is not used here.
        if (monster.TryGetStatus(MonsterStatusKind.Hallucination, timestamp, out _))
        {
            var user = _user;
            return !IsPassiveAutoCombatMonster(monster.Definition) &&
                   monster.AttackRange > 0 && !user.IsHiddenFromMonster(monster.CanSeeHidden) &&
                   GetCellDistance(user.Location, monster.FinalLocation) <= monster.AttackRange;
        }

        // Checks concealment against the object the monster is actually targeting, which may be
        // the user, an owned pet or another local combatant's summon.
        return !IsLocalCombatantConcealedFrom(monster, monster.TargetObjectId, timestamp) &&
               (!IsPassiveAutoCombatMonster(monster.Definition) || IsTargetingLocalCombatant(monster));
    }

    private bool IsLocalCombatantConcealedFrom(
        MonsterObject observer, long objectId, long timestamp)
    {
        // The user case is checked before CanSeeHidden so that IsHiddenFromMonster gets the
        // observer's sight flag and applies its own rules.
        if (objectId == _user.ObjectId)
            return _user.IsHiddenFromMonster(observer.CanSeeHidden);
        if (observer.CanSeeHidden) return false;
        // Owned pets are read from their stored status list, so no timestamp is involved. Remote
        // summons below use timed statuses at the given timestamp.
        if (_ownedPets.TryGetValue(objectId, out var ownedPet))
            return HasStatus(ownedPet.Statuses, MonsterStatusKind.Hiding) ||
                   HasStatus(ownedPet.Statuses, MonsterStatusKind.MassHiding);
        // Only monsters whose owner counts as a local combatant qualify. An id that matches
        // neither a pet nor such a monster falls through as not concealed.
        var remote = _objects.OfType<MonsterObject>().SingleOrDefault(monster =>
            monster.ObjectId == objectId && IsLocalCombatantOwner(monster.OwnerObjectId));
        // Comparing the null-conditional result with true makes a missing remote monster count as
        // not concealed.
        return remote?.TryGetStatus(MonsterStatusKind.Hiding, timestamp, out _) == true ||
               remote?.TryGetStatus(
                   MonsterStatusKind.MassHiding, timestamp, out _) == true;
    }

    /// <summary>
    /// Formats a single key=value line for diagnostics. Health appears as "current/maximum" only
    /// when TryGetKnownHealth succeeds, and otherwise as "unknown".
    /// </summary>
    private static string DescribeAutoPlayTarget(
        UserObject user, MonsterObject target)
    {
        var health = target.TryGetKnownHealth(out var current, out var maximum)
            ? $"{current}/{maximum}" : "unknown";
        return $"mapTargetObject={target.ObjectId} definition={target.Definition.Id} " +
               $"image={target.Definition.Image} target={target.FinalLocation.X},{target.FinalLocation.Y} " +
               $"targeting={target.TargetObjectId} " +
               $"targetDistance={GetCellDistance(user.Location, target.FinalLocation)} " +
               $"user={user.Location.X},{user.Location.Y} health={health}";
    }

    /// <summary>
    /// request is always null when this returns false at either gate. Selection is passed as a
    /// lambda, so it runs only when TryCreateAutoTaoistAction invokes it. survivalOnly is forwarded
    /// unchanged.
    /// </summary>
    private bool TryCreateAutoTaoistMagic(
        MonsterObject? retainedTarget, long timestamp, out GameActionRequest? request,
        bool survivalOnly = false)
    {
        request = null;
        var user = _user;
        // Only Taoists on the PrivoRa or Mir3 profile use this path. Every other class or
        // profile yields no request.
        if (user.Appearance.Profile is not (MirProfile.Mir2 or MirProfile.Mir3) ||
            user.Appearance.Class != CharacterClass.Taoist) return false;
        if (!user.CanAct(timestamp)) return false;
        return TryCreateAutoTaoistAction(
            () => SelectAutoTaoistAction(retainedTarget, timestamp, survivalOnly), timestamp, out request);
    }

    /// <summary>
    /// Gathers candidates from the usable entries, drops the non-survival ones when survivalOnly is
    /// set, and returns the selector's pick, which is null when nothing qualifies.
    /// </summary>
    private TaoistActionCandidate? SelectAutoTaoistAction(
        MonsterObject? retainedTarget, long timestamp, bool survivalOnly)
    {
        var selectStartedAt = Stopwatch.GetTimestamp();
        var user = _user;
        var candidates = new List<TaoistActionCandidate>();
        var rejected = new List<string>();
        // An entry is usable only if it is learned at level 1 or higher, its mana cost at that
        // level fits both the maximum and the current mana, and it is not on cooldown.
        bool IsUsable(MagicWindowEntry entry) => entry.Learned is { Level: > 0 } learned &&
            user.MaxMana >= entry.Definition.GetManaCost(learned.Level) &&
            user.Mana >= entry.Definition.GetManaCost(learned.Level) &&
            !user.IsMagicOnCooldown(entry.Definition.Type, timestamp);
        // Sorting by magic type keeps the candidate order the same on every call. A null magic
        // state yields an empty array.
        var available = _magicState?.Entries
            .Where(IsUsable)
            .OrderBy(entry => entry.Definition.Type).ToArray() ?? [];
        // Every entry is either available or rejected.
        foreach (var entry in _magicState?.Entries.Where(entry => !IsUsable(entry)) ?? [])
            rejected.Add($"{entry.Definition.Type}:cooldown-or-resources");
        var myPressure = GetEffectiveTaoistPressure(
            user.ObjectId, user.Location, user.IsHidden, timestamp);
        var healingRecipients = AddTaoistSupportCandidates(
            available, myPressure, timestamp, candidates, rejected);
        // The Mir3 profile hands all non-support candidates to AddMir3TaoistCandidates.
        // Purification, concealment, summons, upkeep and offence below run only for the other
        // profile.
        if (user.Appearance.Profile == MirProfile.Mir3)
            AddMir3TaoistCandidates(retainedTarget, available, myPressure, timestamp, candidates, rejected);
        else
        {
        if (TryGetTaoistEntry(available, MagicType.Mir2Purification, out var purification))
            foreach (var recipient in healingRecipients.Select(value => (value, GetTaoistRecipientStatuses(value, timestamp))))
            {
                var (recipients, statuses) = recipient;
                // Recipients more than 10 cells away are skipped for purification.
                if (GetCellDistance(user.Location, recipients.Location) > 10) continue;
                var removable = statuses.Where(status => status.Kind is MonsterStatusKind.Curse or
                    MonsterStatusKind.Slow or MonsterStatusKind.MagicWeakness or MonsterStatusKind.Paralysis).ToArray();
                if (removable.Length == 0) continue;
                // Paralysis scales with the recipient's pressure times potency, while other
                // statuses scale with potency times remaining ticks, each factor floored at 1. For
                // example, Curse at potency 2 with 5 ticks gives 10, and Paralysis at potency 3 on
                // a recipient with pressure 0 gives 1*3=3, for a total of 13.
                var pressure = removable.Sum(status => status.Kind == MonsterStatusKind.Paralysis
                    ? Math.Max(1, recipients.Pressure) * Math.Max(1, status.Potency)
                    : (double)Math.Max(1, status.Potency) * Math.Max(1, status.RemainingTicks));
                // Adds the missing health percent divided by 1000 as a small tie-breaker. A
                // recipient at 40/100 health adds 0.06.
                pressure += (100d - recipients.Health * 100d / recipients.MaxHealth) / 1000;
                // The two flags are 1 only for a pressured recipient at or below 20% health
                // (Health*5 <= MaxHealth), the first for players and the second for pets. At
                // 20/100 the check is 100 <= 100, so the flag is set. The count argument is the
                // number of removable statuses beyond the first.
                candidates.Add(CreateTaoistCandidate(
                    purification, recipients.ObjectId, recipients.Location,
                    GetTaoistDirection(user, recipients.Location), recipients.IsPlayer &&
                    recipients.Pressure > 0 && recipients.Health * 5 <= recipients.MaxHealth ? 1 : 0,
                    !recipients.IsPlayer && recipients.Pressure > 0 &&
                    recipients.Health * 5 <= recipients.MaxHealth ? 1 : 0,
                    pressure, 0, 0, 0, removable.Length - 1,
                    $"purify:statuses={string.Join(',', removable.Select(status => status.Kind))}:value={pressure:F3}"));
            }
        AddTaoistConcealmentCandidates(
            available, healingRecipients, myPressure, timestamp, candidates, rejected);
        AddTaoistSummonCandidates(available, candidates, rejected);
        AddTaoistUpkeepCandidates(retainedTarget, available, timestamp, candidates, rejected);
        AddTaoistOffensiveCandidates(retainedTarget, available, timestamp, candidates, rejected);
        }
        // Any candidate that neither prevents a player or pet death nor preserves positive health
        // is removed, so survival mode leaves only protective actions.
        if (survivalOnly)
            candidates.RemoveAll(candidate =>
                candidate.PreventPlayerDeath == 0 && candidate.PreventPetDeath == 0 &&
                candidate.ExpectedHealthPreserved <= 0);
        // A new selector is created on every call. Its EvaluatedCandidates are read after Select
        // for the diagnostic line.
        var selector = new TaoistAutoPlaySelector();
        var selected = selector.Select(candidates);
        // The measured time covers candidate gathering and selection but not the diagnostic
        // formatting below.
        var selectionElapsedMilliseconds = Stopwatch.GetElapsedTime(
            selectStartedAt).TotalMilliseconds;
        if (_autoPlayDiagnostics.ShouldRecordSample(
                "taoist.selection", timestamp))
        {
            var evaluated = string.Join("|", selector.EvaluatedCandidates.Select(candidate =>
                $"{candidate.Entry.Definition.Type}:p={candidate.PreventPlayerDeath}," +
                $"pet={candidate.PreventPetDeath},preserve={candidate.ExpectedHealthPreserved:F3}," +
                $"heal={candidate.ThresholdHealing},restore={candidate.RestoreOrUpkeep}," +
                $"progress={candidate.RetainedTargetProgress:F3},collateral={candidate.UsefulCollateral:F3}," +
                $"cost={candidate.ResourceCost},outcome={candidate.Outcome}"));
            _autoPlayDiagnostics.Record(
                "taoist.selection",
                $"selectionElapsedMs={selectionElapsedMilliseconds:F3} " +
                $"pressure={myPressure} " +
                $"selected={selected?.Entry.Definition.Type.ToString() ?? "none"} " +
                $"candidates=[{evaluated}] rejected=[{string.Join('|', rejected)}] " +
                (retainedTarget is null ? "mapTargetObject=none" : DescribeAutoPlayTarget(user, retainedTarget)));
        }
        return selected;
    }

    /// <summary>
    /// The recipient list always starts with the user at index 0. Living owned pets follow,
    /// excluding those summoned by ElectricShock, and then support players. At most one single-heal
    /// and one mass-heal candidate are added, then friendly buffs. The caller reuses the returned
    /// list.
    /// </summary>
    private IReadOnlyList<TaoistHealingRecipient> AddTaoistSupportCandidates(
        IReadOnlyList<MagicWindowEntry> available, int selfPressure,
        long timestamp, ICollection<TaoistActionCandidate> candidates, ICollection<string> rejected)
    {
        var user = _user;
        var recipients = new List<TaoistHealingRecipient>
            { new(user.ObjectId, user.Location, user.Health, user.MaxHealth, true,
                HasLocalHealingRegeneration(timestamp), selfPressure) };
        foreach (var pet in _ownedPets.Values.Where(pet =>
                     pet.CurrentHealth > 0 && pet.SourceMagic is not (MagicType.Mir2ElectricShock or MagicType.Mir3ElectricShock)))
        {
            var petConcealed = HasStatus(pet.Statuses, MonsterStatusKind.Hiding) ||
                HasStatus(pet.Statuses, MonsterStatusKind.MassHiding);
            recipients.Add(new(pet.ObjectId, new Point(pet.X, pet.Y), pet.CurrentHealth,
                pet.MaxHealth, false, HasHealingRegeneration(pet.Statuses),
                GetEffectiveTaoistPressure(
                    pet.ObjectId, new Point(pet.X, pet.Y), petConcealed, timestamp)));
        }
        foreach (var player in GetSupportPlayers())
        {
            // Every support player must have an entry in _friendlyPlayerHealth, because the
            // dictionary indexer throws KeyNotFoundException otherwise.
            var state = _friendlyPlayerHealth[player.ObjectId];
            recipients.Add(new(player.ObjectId, player.FinalLocation, state.Health,
                state.MaxHealth, true, HasHealingRegeneration(player.GetStatuses(timestamp)),
                GetEffectiveTaoistPressure(
                    player.ObjectId, player.FinalLocation, false, timestamp)));
        }
        var magicProfile = user.Appearance.Profile == MirProfile.Mir3
            ? MagicType.Mir3Heal : MagicType.Mir2Healing;
        if (TryGetTaoistEntry(available, magicProfile, out var healing))
        {
            // Learned is non-null here because IsUsable admits only learned entries.
            var trigger = healing.Learned!.Value.AutoUseTriggerPercent;
            var selfCandidate = recipients[0];
            // The user takes priority when at or below the trigger and not regenerating. Otherwise
            // the damaged, non-regenerating recipient with the lowest integer health percent wins,
            // with ties going to the lower ObjectId. For example, a recipient at 299/1000 ranks as
            // 29%.
            var selected = IsAtOrBelowTrigger(selfCandidate, trigger) &&
                !selfCandidate.HasRegeneration
                ? selfCandidate
                : recipients.Skip(1).Where(value => value.Health < value.MaxHealth &&
                    !value.HasRegeneration && IsAtOrBelowTrigger(value, trigger))
                    .OrderBy(value => value.Health * 100L / value.MaxHealth)
                    .ThenBy(value => value.ObjectId).Cast<TaoistHealingRecipient?>().FirstOrDefault();
            if (selected is { } recipient)
            {
                // The preserved value is the missing health weighted by pressure. Missing 40 at
                // pressure 2 scores 40*3=120.
                var missing = recipient.MaxHealth - recipient.Health;
                candidates.Add(CreateTaoistCandidate(
                    healing, recipient.ObjectId, recipient.Location,
                    GetTaoistDirection(user, recipient.Location), recipient.IsPlayer &&
                    recipient.Pressure > 0 && recipient.Health * 5 <= recipient.MaxHealth ? 1 : 0,
                    !recipient.IsPlayer && recipient.Pressure > 0 &&
                    recipient.Health * 5 <= recipient.MaxHealth ? 1 : 0,
                    missing * (1d + recipient.Pressure), 1, 0, 0, 0,
                    $"heal:{(recipient.IsPlayer ? "self" : "pet")}:missing={missing}:pressure={recipient.Pressure}"));
            }
            else rejected.Add("Healing:no-eligible-recipient");
        }
        // Mir3 mass healing uses radius 2 and needs 1 damaged recipient, while the other profile
        // uses radius 1 and needs 2.
        var massHealingProfile = user.Appearance.Profile == MirProfile.Mir3
            ? MagicType.Mir3MassHeal : MagicType.Mir2MassHealing;
        if (TryGetTaoistEntry(available, massHealingProfile, out var massHealing))
        {
            var trigger = massHealing.Learned!.Value.AutoUseTriggerPercent;
            var isMir3Profile = user.Appearance.Profile == MirProfile.Mir3;
            var radius = isMir3Profile ? 2 : 1;
            var requiredRecipients = isMir3Profile ? 1 : 2;
            TaoistActionCandidate? best = null;
            // Every cell in the square of the given radius around each damaged, non-regenerating
            // recipient is tried as a centre, with duplicates removed. Radius 1 gives 9 cells per
            // recipient and radius 2 gives 25.
            foreach (var centre in recipients
                         .Where(recipient => recipient.Health < recipient.MaxHealth &&
                             !recipient.HasRegeneration)
                         .SelectMany(recipient => Enumerable.Range(-radius, radius * 2 + 1)
                             .SelectMany(y => Enumerable.Range(-radius, radius * 2 + 1)
                                 .Select(x => new Point(
                                     recipient.Location.X + x, recipient.Location.Y + y))))
                         .Distinct())
            {
                var targets = recipients.Where(recipient => !recipient.HasRegeneration &&
                        recipient.Health < recipient.MaxHealth &&
                        GetCellDistance(recipient.Location, centre) <= radius).ToArray();
                if (targets.Length < requiredRecipients) continue;
                // A centre qualifies only if at least one recipient it covers is at or below the
                // trigger. Recipients that are merely damaged add value but cannot trigger it
                // alone.
                if (!targets.Any(recipient => IsAtOrBelowTrigger(recipient, trigger))) continue;
                var preserved = targets.Sum(recipient =>
                    (recipient.MaxHealth - recipient.Health) * (1d + recipient.Pressure));
                // Target id 0 with the centre cell makes this a ground-targeted cast.
                var candidate = CreateTaoistCandidate(
                    massHealing, 0, centre, GetTaoistDirection(user, centre),
                    targets.Any(recipient => recipient.IsPlayer && recipient.Pressure > 0 &&
                        recipient.Health * 5 <= recipient.MaxHealth) ? 1 : 0,
                    targets.Any(recipient => !recipient.IsPlayer && recipient.Pressure > 0 &&
                        recipient.Health * 5 <= recipient.MaxHealth) ? 1 : 0,
                    preserved, 1, 0, 0, targets.Length - 1,
                    $"mass-heal:recipients={targets.Length}:preserved={preserved:F1}");
                // The first qualifying centre is kept unless a later one is strictly better
                // according to IsBetterTaoistCandidate.
                if (best is null || IsBetterTaoistCandidate(candidate, best.Value)) best = candidate;
            }
            if (best is { } selectedMassHeal) candidates.Add(selectedMassHeal);
            else
                rejected.Add("MassHealing:requires-one-below-and-two-damaged");
        }
        // Buff candidates are added after the heals and do not change the returned recipient list.
        AddFriendlyTaoistBuffCandidates(available, timestamp, candidates);
        return recipients;
    }
}
