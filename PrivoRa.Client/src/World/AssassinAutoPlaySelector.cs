/*
 * Chooses the assassin's next automatic action against monsters: a physical attack (delegated to
 * WarriorAutoPlaySelector and then adjusted), Flash Dash, Trap, Mir3 crowd control and damage
 * casts, and supplemental Mir2 area or poison skills. The constructor fixes one moment: the live
 * targets, those passing the eligibility check, and one learned entry per magic type; every
 * status, cooldown and attack-timing query then uses that same timestamp. Skill selectors that
 * look up their own magic gate it with TryGetUsable, estimate damage, kills, incoming damage or
 * time to kill with the private helpers, and keep the best candidate through fixed tie-break
 * chains that compare doubles with Epsilon tolerance. Several paths call SelectPhysical again,
 * which re-runs the physical selector whose EvaluatedCandidates back PhysicalCandidates.
 */
using System.Drawing;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed class AssassinAutoPlaySelector
{
    /// <summary>
    /// Tolerance for the double comparisons below: values within 0.001 count as equal, and
    /// "greater" means greater by more than this.
    /// </summary>
    private const double Epsilon = 0.001;
    private const int PoisonSwordEffectDelayMilliseconds = 500;

    private readonly UserObject _user;
    /// <summary>
    /// Element passed into every damage estimate; Summon Puppet's damage prevention also requires
    /// it to be Ice.
    /// </summary>
    private readonly CombatElement _statsAffinity;
    /// <summary>
    /// Takes the place of Fire for Summon Puppet damage when Elemental Puppet is learned and this
    /// is not None.
    /// </summary>
    private readonly CombatElement _darkStoneAffinity;
    /// <summary>
    /// Moment handed to every status, cooldown and attack-timing query, so all answers from one
    /// selector describe the same instant.
    /// </summary>
    private readonly long _timestamp;
    /// <summary>
    /// Live targets that passed the caller's eligibility check; magic scoring and threat lists use
    /// only these, while the physical selector also sees ineligible live targets.
    /// </summary>
    private readonly MonsterObject[] _eligibleTargets;
    /// <summary>
    /// Learned entries keyed by magic type; unlearned entries are dropped, so ContainsKey here
    /// means learned, not necessarily usable.
    /// </summary>
    private readonly IReadOnlyDictionary<MagicType, MagicWindowEntry> _entries;
    private readonly WarriorAutoPlaySelector _physicalSelector;
    /// <summary>
    /// Caller-supplied per-magic check, consulted last in TryGetUsable.
    /// </summary>
    private readonly Func<MagicType, bool> _hasMaterials;

    public AssassinAutoPlaySelector(UserObject user, CombatElement statsAffinity, CombatElement darkStoneAffinity, long timestamp, IEnumerable<MonsterObject> targets, Func<MonsterObject, bool> isEligible, IReadOnlyList<MagicWindowEntry> entries, IReadOnlySet<MagicType> activeAttackMagics, Func<MagicType, bool> hasMaterials)
    {
        _user = user;
        _statsAffinity = statsAffinity;
        _darkStoneAffinity = darkStoneAffinity;
        _timestamp = timestamp;
        // Dead monsters are removed before eligibility is tested, so isEligible never receives
        // them.
        var availableTargets = targets.Where(static target => !target.IsDead).ToArray();
        _eligibleTargets = availableTargets.Where(isEligible).ToArray();
        // Single throws if two learned entries share a magic type, so callers must pass at most
        // one learned entry per type.
        _entries = entries.Where(static entry => entry.Learned.HasValue)
            .GroupBy(static entry => entry.Definition.Type)
            .ToDictionary(static group => group.Key, static group => group.Single());
        _hasMaterials = hasMaterials;
        // The physical selector gets all live targets, not only eligible ones, plus the full entry
        // list including unlearned entries; its predicate re-applies isEligible to monsters and
        // rejects any other object.
        _physicalSelector = new WarriorAutoPlaySelector(
            user,
            statsAffinity,
            timestamp,
            availableTargets,
            target => target is MonsterObject monster && isEligible(monster),
            entries,
            activeAttackMagics);
    }

    /// <summary>
    /// Exposes the physical selector's EvaluatedCandidates; inside this class it is read only after
    /// SelectPhysical has run for the current direction and target.
    /// </summary>
    public IReadOnlyList<WarriorAttackDecision> PhysicalCandidates => _physicalSelector.EvaluatedCandidates;

    public WarriorAttackDecision SelectPhysical(MapDirection direction, MonsterObject retainedTarget)
    {
        var selected = _user.Appearance.Profile == MirProfile.Mir3
            ? _physicalSelector.SelectMir3Assassin(direction, retainedTarget)
            : _physicalSelector.Select(direction, retainedTarget);

        if (_user.Appearance.Profile == MirProfile.Mir3)
        {
            return SelectMir3SurvivalImprovement(selected);
        }

        // For Mir2, Double Slash gives way to a plain attack when the plain attack's minimum
        // on-hit damage already covers the target's health, e.g. minimum 45 against 40 health;
        // targets without finite health keep the selection.
        if (selected.Magic != MagicType.Mir2DoubleSlash
            || !retainedTarget.TryGetFiniteCombatHealth(out var health, out _))
        {
            return selected;
        }

        // Single throws unless exactly one candidate carries MagicType.None, the plain attack.
        var primary = PhysicalCandidates.Single(static candidate => candidate.Magic == MagicType.None);
        return primary.PrimaryMinimumOnHitDamage >= health
            ? primary
            : selected;
    }

    /// <summary>
    /// Changes the Mir3 physical choice only when the user is hurt, Bloody Flower is learned
    /// (auto-use, mana and cooldown are not checked), and the chosen attack's life steal would not
    /// lift health above two expected hits from every focused threat. It then picks, among
    /// candidates whose recovery would, the one needing the fewest expected attacks, breaking ties
    /// by larger recovery; if none qualifies, the original choice stands.
    /// </summary>
    private WarriorAttackDecision SelectMir3SurvivalImprovement(WarriorAttackDecision selected)
    {
        if (!_entries.TryGetValue(MagicType.Mir3BloodyFlower, out var bloodyFlower) || _user.Health >= _user.MaxHealth)
        {
            return selected;
        }

        var learned = bloodyFlower.Learned!.Value;
        var powerRange = bloodyFlower.Definition.GetPowerRange(learned.Level);
        // Recovery percent is the midpoint of the power range at the learned level, never
        // negative; a range of 8..12 gives 10.
        var percent = Math.Max(0d, (powerRange.Minimum + powerRange.Maximum) / 2d);
        var potentialThreats = GetFocusedThreats();
        // Two focused monsters at 30 expected damage per hit give a deficit of 120.
        var potentialDeficit = potentialThreats.Sum(target => GetExpectedIncomingDamagePerHit(target) * 2d);
        // With health 100 and recovery 10 the total is 110, not above 120, so the search runs; a
        // candidate recovering 25 reaches 125 and qualifies. No focused damage means no change.
        if (potentialDeficit <= Epsilon || _user.Health + GetBloodyFlowerRecovery(selected, bloodyFlower, percent) > potentialDeficit + Epsilon)
        {
            return selected;
        }

        WarriorAttackDecision? improved = null;
        var improvedRecovery = 0d;
        foreach (var candidate in PhysicalCandidates)
        {
            var recovery = GetBloodyFlowerRecovery(candidate, bloodyFlower, percent);
            if (_user.Health + recovery <= potentialDeficit + Epsilon)
            {
                continue;
            }

            // A qualifying candidate is skipped if the current pick needs fewer expected attacks,
            // or the same count within Epsilon with at least as much recovery; among equal
            // candidates the first is kept.
            if (improved is { } current
                && (candidate.PrimaryExpectedAttacks > current.PrimaryExpectedAttacks + Epsilon
                    || (Math.Abs(candidate.PrimaryExpectedAttacks - current.PrimaryExpectedAttacks) <= Epsilon
                        && recovery <= improvedRecovery + Epsilon)))
            {
                continue;
            }

            improved = candidate;
            improvedRecovery = recovery;
        }

        return improved ?? selected;
    }

    /// <summary>
    /// Life steal for one candidate: expected damage, plus collateral return for Flame Splash,
    /// times percent/100, capped by the skill's recovery limit and by missing health. Full Bloom,
    /// White Lotus, Red Lotus and Sweet Brier read SecondaryRecoveryAmount as that limit, others
    /// MaximumRecoveryAmount. Damage 200 at 10% gives 20; with limit 50 and 30 health missing, the
    /// result is 20.
    /// </summary>
    private double GetBloodyFlowerRecovery(WarriorAttackDecision candidate, MagicWindowEntry bloodyFlower, double percent)
    {
        var level = bloodyFlower.Learned!.Value.Level;
        var elemental = candidate.Magic is MagicType.Mir3FullBloom or MagicType.Mir3WhiteLotus
            or MagicType.Mir3RedLotus or MagicType.Mir3SweetBrier;
        var maximum = bloodyFlower.Definition.GetParameter(elemental ? MagicParameterType.SecondaryRecoveryAmount : MagicParameterType.MaximumRecoveryAmount, level);
        var damage = candidate.PrimaryExpectedDamage
            + (candidate.Magic == MagicType.Mir3FlameSplash ? candidate.CollateralExpectedReturn : 0d);
        return Math.Min(_user.MaxHealth - _user.Health, Math.Min(maximum, damage * percent / 100d));
    }

    /// <summary>
    /// Direction is set toward the target before any check, so callers receive it even on false;
    /// entry is default when the skill is not usable. Adjacent targets must be pushable (no
    /// CannotMove or SpecialAffix flag), not frozen, and the dash must speed up the fight; at
    /// distance 2 the skill needs level 2 or higher, the target must sit exactly two steps along
    /// that direction, and the middle cell must be a safe landing.
    /// </summary>
    public bool CanUseFlashDash(MonsterObject retainedTarget, Func<Point, bool> isSafeLanding, out MagicWindowEntry entry, out MapDirection direction)
    {
        direction = MovementRules.GetDirection(retainedTarget.FinalLocation.X - _user.Location.X, retainedTarget.FinalLocation.Y - _user.Location.Y);
        if (!TryGetUsable(MagicType.Mir2FlashDash, out entry) || retainedTarget.RequiresPushDamage)
        {
            return false;
        }

        var distance = GetCellDistance(_user.Location, retainedTarget.FinalLocation);
        var pushable = retainedTarget.Definition.Basic is { } basic
            && (basic.Flags & (MonsterFlags.CannotMove | MonsterFlags.SpecialAffix)) == 0;
        if (distance == 1)
        {
            return pushable
                && !retainedTarget.TryGetStatus(MonsterStatusKind.Frozen, _timestamp, out _)
                && FlashDashImprovesCombat(retainedTarget, entry, direction);
        }

        if (entry.Learned!.Value.Level < 2 || distance != 2)
        {
            return false;
        }

        var offset = MovementRules.GetOffset(direction);
        return retainedTarget.FinalLocation == new Point(_user.Location.X + offset.X * 2, _user.Location.Y + offset.Y * 2)
            && isSafeLanding(new Point(_user.Location.X + offset.X, _user.Location.Y + offset.Y));
    }

    /// <summary>
    /// Compares time to kill with and without Flash Dash. The dash opens a window whose length is
    /// the StatusDurationMilliseconds parameter held in damagePercentage, and hits inside it have
    /// their expected damage scaled by 1 + hitChance. A target needs finite health or must be a
    /// trainer.
    /// </summary>
    private bool FlashDashImprovesCombat(MonsterObject target, MagicWindowEntry entry, MapDirection direction)
    {
        if (!target.TryGetFiniteCombatHealth(out var health, out _) && !target.IsTrainer)
        {
            return false;
        }

        // Re-runs physical selection for this target, so the PhysicalCandidates read next belong
        // to it.
        var selected = SelectPhysical(direction, target);
        var primary = PhysicalCandidates.Single(static candidate => candidate.Magic == MagicType.None);
        if (selected.PrimaryExpectedDamage <= Epsilon || primary.PrimaryExpectedDamage <= Epsilon)
        {
            return false;
        }

        var remainingCooldown = _user.GetRemainingAttackCooldownMilliseconds(_timestamp);
        var attackInterval = _user.GetCurrentAttackIntervalMilliseconds(_timestamp);
        var level = entry.Learned!.Value.Level;
        var flashActionTime = MagicTimingRules.GetActionMilliseconds(MagicType.Mir2FlashDash, level);
        var damagePercentage = entry.Definition.GetParameter(MagicParameterType.StatusDurationMilliseconds, level);
        // Accuracy-against-agility chance times the status chance numerator over denominator,
        // halved: 1.0 × 1/2 × 0.5 gives 0.25.
        var hitChance = WarriorAutoPlaySelector.GetHitChance(
            _user.Stats[StatType.Accuracy],
            target.Definition.Basic!.Value.Stats[StatType.Agility])
            * entry.Definition.GetParameter(MagicParameterType.StatusChanceNumerator, level)
            / entry.Definition.GetParameter(MagicParameterType.StatusChanceDenominator, level)
            * 50d / 100d;
        // On the dash path the first hit waits for the longer of the remaining cooldown and the
        // dash action; attacks that still fit in the window afterwards count as boosted.
        var dashWindow = Math.Max(remainingCooldown, flashActionTime);
        var dashDamage = selected.PrimaryExpectedDamage * (1d + hitChance);
        var dashAttacks = Math.Max(0d, Math.Ceiling((damagePercentage - dashWindow) / (double)attackInterval));
        var primaryDamage = primary.PrimaryExpectedDamage * (1d + hitChance);

        // For a trainer the comparison is damage within the window: one boosted plain hit plus
        // boosted hits after the dash, against unboosted selected hits from the cooldown onward.
        if (target.IsTrainer)
        {
            var primaryTrainingAttacks = Math.Max(0d, Math.Ceiling((damagePercentage - remainingCooldown) / (double)attackInterval));
            return primaryDamage + dashAttacks * dashDamage > primaryTrainingAttacks * selected.PrimaryExpectedDamage + Epsilon;
        }

        // Worked case: health 300, selected 100, plain 80, hitChance 0.25, cooldown 0, interval
        // 1000, dash action 500, window 3000. Without the dash: 3 hits, the last at 2000. With it:
        // start 500, dashDamage 125, 3 boosted attacks, primaryDamage 100, then 2 more hits, the
        // last at 1500, so the dash wins.
        var primaryAttacks = Math.Ceiling(health / selected.PrimaryExpectedDamage);
        var primaryTime = remainingCooldown + (primaryAttacks - 1) * attackInterval;
        // If the boosted first hit alone kills, the dash wins whenever the plain route has any
        // wait at all.
        if (primaryDamage + Epsilon >= health)
        {
            return primaryTime > 0d;
        }

        var dashAttacksToKill = Math.Ceiling((health - primaryDamage) / dashDamage);
        // When the boosted attacks in the window run out, the remaining health is finished with
        // unboosted selected hits.
        if (dashAttacksToKill > dashAttacks)
        {
            dashAttacksToKill = dashAttacks + Math.Ceiling((health - primaryDamage - dashAttacks * dashDamage) / selected.PrimaryExpectedDamage);
        }

        return dashWindow + (dashAttacksToKill - 1) * attackInterval < primaryTime;
    }

    /// <summary>
    /// Trap is considered only when at least three eligible monsters are targeting the user.
    /// Candidates exclude the retained target and must be targeting the user, 2 to 10 cells away,
    /// not paralysed, and within the level limit; the best has the highest expected incoming damage
    /// per second, then is nearest, then has the lowest ObjectId.
    /// </summary>
    public AssassinTrapDecision? SelectTrap(MonsterObject retainedTarget)
    {
        if (!TryGetUsable(MagicType.Mir2Trap, out var entry)
            || _eligibleTargets.Count(target => target.TargetObjectId == _user.ObjectId) < 3)
        {
            return null;
        }

        var learned = entry.Learned!.Value;
        // Level limit is user level plus the LevelTolerance and DistanceVariance parameters minus
        // one, e.g. 30 + 5 + 2 − 1 = 36; checked makes an overflow throw.
        var maximumLevel = checked(_user.Level
            + entry.Definition.GetParameter(MagicParameterType.LevelTolerance, learned.Level)
            + entry.Definition.GetParameter(MagicParameterType.DistanceVariance, learned.Level)
            - 1);
        AssassinTrapDecision? selected = null;
        foreach (var target in _eligibleTargets.Where(target =>
            target.ObjectId != retainedTarget.ObjectId
            && target.TargetObjectId == _user.ObjectId
            && GetCellDistance(_user.Location, target.FinalLocation) is >= 2 and <= 10
            && target.Definition.Basic is { } basic && basic.Level <= maximumLevel
            && !target.TryGetStatus(MonsterStatusKind.Paralysis, _timestamp, out _)))
        {
            var basic = target.Definition.Basic!.Value;
            var expectedDamage = GetExpectedIncomingDamage(target, basic);
            // Per-hit damage becomes a rate through attack delay: 20 per hit every 1500 ms is
            // about 13.3 per second; a delay of zero or less gives 0.
            var rate = basic.AttackDelayMilliseconds <= 0 ? 0d : expectedDamage * 1000d / basic.AttackDelayMilliseconds;
            var candidate = new AssassinTrapDecision(target, expectedDamage, rate);
            if (selected is { } current && !IsBetterTrap(candidate, current))
            {
                continue;
            }

            selected = candidate;
        }

        return selected;
    }

    /// <summary>
    /// Needs at least three focused threats. Other monsters attacking the user, 2 to 10 cells away,
    /// within user level plus LevelTolerance and not already gripped by this user qualify; unless
    /// Touch of the Departed is learned, a target must also stand farther away than its own attack
    /// range (at least 1). The highest incoming damage per second wins, then the nearer, then the
    /// lower ObjectId.
    /// </summary>
    public AssassinControlDecision? SelectWraithGrip(MonsterObject retainedTarget)
    {
        if (!TryGetUsable(MagicType.Mir3WraithGrip, out var entry) || GetFocusedThreats().Length < 3)
        {
            return null;
        }

        var maximumLevel = checked(_user.Level + entry.Definition.GetParameter(MagicParameterType.LevelTolerance, entry.Learned!.Value.Level));
        var blocksActions = _entries.ContainsKey(MagicType.Mir3TouchOfTheDeparted);
        return _eligibleTargets.Where(target =>
            target.ObjectId != retainedTarget.ObjectId
            && target.TargetObjectId == _user.ObjectId
            && GetCellDistance(_user.Location, target.FinalLocation) is >= 2 and <= 10
            && target.Definition.Basic is { } basic && basic.Level <= maximumLevel
            && (blocksActions || GetCellDistance(_user.Location, target.FinalLocation) > Math.Max(1, target.AttackRange))
            && !HasOwnedMagicEffect(target, MagicType.Mir3WraithGrip))
            .Select(target => new AssassinControlDecision(entry, target, GetExpectedIncomingDamagePerSecond(target)))
            .OrderByDescending(static decision => decision.ExpectedDamagePerSecond)
            .ThenBy(decision => GetCellDistance(_user.Location, decision.Target.FinalLocation))
            .ThenBy(static decision => decision.Target.ObjectId)
            .Cast<AssassinControlDecision?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// Skipped when fewer than two focused threats exist and their two expected hits stay below the
    /// user's health; two or more threats always allow it. Candidates are focused threats within 10
    /// cells, without SpecialAffix and not already under this user's Abyss, ranked by incoming
    /// damage per second and then ObjectId.
    /// </summary>
    public AssassinControlDecision? SelectAbyss()
    {
        if (!TryGetUsable(MagicType.Mir3Abyss, out var entry))
        {
            return null;
        }

        var focusedThreats = GetFocusedThreats();
        var direct = focusedThreats.Sum(target => GetExpectedIncomingDamagePerHit(target) * 2d);
        if (focusedThreats.Length < 2 && direct + Epsilon < _user.Health)
        {
            return null;
        }

        return focusedThreats.Where(target =>
            GetCellDistance(_user.Location, target.FinalLocation) <= 10
            && target.Definition.Basic is { } basic && (basic.Flags & MonsterFlags.SpecialAffix) == 0
            && !HasOwnedMagicEffect(target, MagicType.Mir3Abyss))
            .Select(target => new AssassinControlDecision(entry, target, GetExpectedIncomingDamagePerSecond(target)))
            .OrderByDescending(static decision => decision.ExpectedDamagePerSecond)
            .ThenBy(static decision => decision.Target.ObjectId)
            .Cast<AssassinControlDecision?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// When both are available, Wraith Grip wins only if its target's damage rate beats half of
    /// Abyss's: grip 12 against Abyss 20 (half 10) picks the grip, grip 9 picks Abyss.
    /// </summary>
    public AssassinControlDecision? SelectMir3Control(MonsterObject retainedTarget)
    {
        if (SelectWraithGrip(retainedTarget) is not { } grip)
        {
            return SelectAbyss();
        }

        if (SelectAbyss() is not { } abyss)
        {
            return grip;
        }

        var groupedAbyssRate = abyss.ExpectedDamagePerSecond / 2d;
        return grip.ExpectedDamagePerSecond > groupedAbyssRate + Epsilon ? grip : abyss;
    }

    /// <summary>
    /// Scores each usable Mir3 damage cast against the retained target and returns the best, or
    /// null. With autoMelee only Rake and Dance of Swallow are tried, and a cast must either kill
    /// sooner than continuing physical attacks or have another reason: faster trainer damage,
    /// repositioning, extra targets or survival. Without autoMelee the physical window is infinite
    /// and no cast is dropped on timing.
    /// </summary>
    public AssassinCastDecision? SelectMir3Damage(MonsterObject retainedTarget, bool autoMelee, Func<Point,bool> isOpenDanceLanding, Func<Point,bool> isSafeDanceLanding)
    {
        var direction = MovementRules.GetDirection(retainedTarget.FinalLocation.X - _user.Location.X, retainedTarget.FinalLocation.Y - _user.Location.Y);
        var distance = GetCellDistance(_user.Location, retainedTarget.FinalLocation);
        // Calls SelectPhysical, which also refreshes PhysicalCandidates and may apply the Bloody
        // Flower change.
        var primary = SelectPhysical(direction, retainedTarget);
        // Floored at Epsilon so the follow-up hit count below never divides by zero.
        var primaryDamage = Math.Max(Epsilon, primary.PrimaryExpectedDamage);
        var attackInterval = _user.GetCurrentAttackIntervalMilliseconds(_timestamp);
        // Expected attack count times interval, e.g. 4 × 900 = 3600 ms; this is also the horizon
        // handed to the damage estimates.
        var primaryWindow = autoMelee ? primary.PrimaryExpectedAttacks * attackInterval : double.PositiveInfinity;
        var targetHasFiniteHealth = retainedTarget.TryGetFiniteCombatHealth(out var retainedHealth, out _);
        AssassinCastDecision? selected = null;
        foreach (var type in new[] { MagicType.Mir3HellFire, MagicType.Mir3Rake, MagicType.Mir3FlashOfLight, MagicType.Mir3DanceOfSwallow, MagicType.Mir3SummonPuppet })
        {
            if (!TryGetUsable(type, out var entry)
                || autoMelee && type is not MagicType.Mir3Rake and not MagicType.Mir3DanceOfSwallow)
            {
                continue;
            }

            var footprint = GetMir3CastFootprint(type, _user.Location, direction, retainedTarget.FinalLocation);
            // Placement rules: Rake needs an adjacent target, Flash of Light and Summon Puppet
            // need the target inside their footprint, Dance of Swallow needs an open and safe cell
            // next to the target, and Hell Fire and Dance need the target within 10 cells.
            if (type == MagicType.Mir3Rake && distance != 1
                || type == MagicType.Mir3FlashOfLight && !footprint.Contains(retainedTarget.FinalLocation)
                || type == MagicType.Mir3SummonPuppet && !footprint.Contains(retainedTarget.FinalLocation)
                || type == MagicType.Mir3DanceOfSwallow && (!TryGetDanceLanding(retainedTarget, isOpenDanceLanding, out var landing) || !isSafeDanceLanding(landing))
                || type is MagicType.Mir3HellFire or MagicType.Mir3DanceOfSwallow && distance > 10)
            {
                continue;
            }

            var action = GetMir3CastOutcomeDelayMilliseconds(entry);
            var directDamage = EstimateMir3CastDamage(entry, retainedTarget, primaryWindow);
            // Hell Fire is not recast while this user's Hell Fire effect on the target already has
            // at least the potency a new cast would apply.
            if (type == MagicType.Mir3HellFire
                && retainedTarget.GetStatuses(_timestamp).Any(status =>
                    status.Kind == MonsterStatusKind.MagicEffect
                    && status.SourceObjectId == _user.ObjectId
                    && status.SourceMagic == MagicType.Mir3HellFire
                    && status.Potency >= GetHellFirePotency()))
            {
                continue;
            }

            // Only eligible monsters standing in the footprint count as affected.
            var affected = _eligibleTargets.Where(target => footprint.Contains(target.FinalLocation)).ToArray();
            var usefulTotal = 0d;
            var expectedKills = 0d;
            foreach (var target in affected)
            {
                // The retained target reuses its estimate; others are estimated with the same
                // horizon. Finite health caps useful damage and gives a kill fraction: 150 against
                // 300 health is 0.5 kills.
                var targetDamage = target.ObjectId == retainedTarget.ObjectId ? directDamage : EstimateMir3CastDamage(entry, target, primaryWindow);
                if (target.TryGetFiniteCombatHealth(out var health, out _))
                {
                    usefulTotal += Math.Min(health, targetDamage);
                    expectedKills += Math.Min(1d, targetDamage / Math.Max(1, health));
                }
                else
                {
                    usefulTotal += targetDamage;
                }
            }

            // Follow-up actions after the cast: under autoMelee, physical hits; otherwise,
            // repeated casts. Health 500 and a 200 cast leave 300, so ceil(300/200) = 2 casts. No
            // finite health or no cast damage gives infinity.
            var attacksAfterCast = targetHasFiniteHealth && directDamage > Epsilon
                ? autoMelee
                    ? Math.Ceiling(Math.Max(0d, retainedHealth - directDamage) / primaryDamage)
                    : Math.Ceiling(Math.Max(0d, retainedHealth - directDamage) / directDamage)
                : double.PositiveInfinity;
            // Without autoMelee each action is spaced by the larger of 1800 ms and the cooldown:
            // in that example 1 + 2 actions at 1800 give 5400 ms plus the outcome delay.
            var finiteKillTime = autoMelee
                ? 1800 + action + attacksAfterCast * attackInterval
                : (1d + attacksAfterCast) * Math.Max(1800, entry.Definition.CooldownMilliseconds) + action;
            // For trainers a cast counts as faster only when its damage per 1800 ms exceeds
            // physical damage per attack interval.
            var outpacesTraining = retainedTarget.IsTrainer
                && directDamage / 1800d > primaryDamage / attackInterval + Epsilon;
            var tactical = type == MagicType.Mir3DanceOfSwallow && distance > 1;
            var collateral = affected.Any(candidate => candidate.ObjectId != retainedTarget.ObjectId) && usefulTotal > directDamage + Epsilon;
            var preventedDamage = GetMir3CastPreventedDamage(entry, retainedTarget);
            // Survival holds when the cast would prevent some damage and health is at or below two
            // expected hits from every focused threat.
            var survivalRequired = preventedDamage > Epsilon
                && _user.Health <= GetFocusedThreats().Sum(target => GetExpectedIncomingDamagePerHit(target) * 2d) + Epsilon;
            // Under autoMelee a cast that does not beat the physical window is dropped unless
            // another reason holds.
            if (autoMelee && finiteKillTime + Epsilon >= primaryWindow
                && !outpacesTraining && !tactical && !collateral && !survivalRequired)
            {
                continue;
            }

            // Only Hell Fire and Dance of Swallow name a target object; the rest send 0. Summon
            // Puppet centres on the user, the others on the target's cell. The reason label is
            // picked in the order survival, route, collateral, kill-time.
            var decision = new AssassinCastDecision(entry, type is MagicType.Mir3HellFire or MagicType.Mir3DanceOfSwallow ? retainedTarget.ObjectId : 0L,
                type == MagicType.Mir3SummonPuppet ? _user.Location : retainedTarget.FinalLocation,
                direction, usefulTotal, expectedKills, affected.Length, preventedDamage,
                finiteKillTime, survivalRequired ? "survival" : tactical ? "route" : collateral ? "collateral" : "kill-time",
                AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level));
            if (selected is not { } current || IsBetterMir3Cast(decision, current))
            {
                selected = decision;
            }
        }

        return selected;
    }

    /// <summary>
    /// Survival casts come first, then more prevented damage among them, then shorter outcome time,
    /// more expected kills, more useful damage, trainable over not, and finally the lower magic
    /// type value. Two infinite outcome times give NaN as their difference, so they count as equal
    /// and later keys decide.
    /// </summary>
    private static bool IsBetterMir3Cast(AssassinCastDecision candidate, AssassinCastDecision selected)
    {
        var candidateSurvival = candidate.Reason == "survival";
        var selectedSurvival = selected.Reason == "survival";
        if (candidateSurvival != selectedSurvival)
        {
            return candidateSurvival;
        }

        if (candidateSurvival && Math.Abs(candidate.PreventedDamage - selected.PreventedDamage) > Epsilon)
        {
            return candidate.PreventedDamage > selected.PreventedDamage;
        }

        if (Math.Abs(candidate.OutcomeMilliseconds - selected.OutcomeMilliseconds) > Epsilon)
        {
            return candidate.OutcomeMilliseconds < selected.OutcomeMilliseconds;
        }

        if (candidate.ExpectedKills > selected.ExpectedKills + Epsilon)
        {
            return true;
        }

        if (candidate.ExpectedKills + Epsilon < selected.ExpectedKills)
        {
            return false;
        }

        if (candidate.UsefulDamage > selected.UsefulDamage + Epsilon)
        {
            return true;
        }

        if (candidate.UsefulDamage + Epsilon < selected.UsefulDamage)
        {
            return false;
        }

        return candidate.CanTrain == selected.CanTrain
            ? candidate.Entry.Definition.Type < selected.Entry.Definition.Type
            : candidate.CanTrain;
    }

    /// <summary>
    /// Tries Mir2HeavenlySword, Mir2CresentSlash and Mir2PoisonSword, each only if usable and its
    /// footprint in the given direction covers the retained target, and returns the best by
    /// IsBetterSupplemental, or null. A retained target that needs push damage gets nothing.
    /// </summary>
    public AssassinSupplementalDecision? SelectSupplemental(MapDirection direction, MonsterObject retainedTarget)
    {
        if (retainedTarget.RequiresPushDamage)
        {
            return null;
        }

        AssassinSupplementalDecision? selected = null;
        foreach (var type in new[] { MagicType.Mir2HeavenlySword, MagicType.Mir2CresentSlash, MagicType.Mir2PoisonSword })
        {
            if (!TryGetUsable(type, out var entry))
            {
                continue;
            }

            var footprint = GetFootprint(_user.Location, direction, type);
            if (!footprint.Contains(retainedTarget.FinalLocation))
            {
                continue;
            }

            // Poison Sword is judged by poison total and fight length; the other two by summed
            // magic damage.
            var considered = type == MagicType.Mir2PoisonSword
                ? EvaluatePoisonSword(entry, footprint, retainedTarget)
                : EvaluateAreaMagic(entry, footprint);
            if (considered is not { } candidate)
            {
                continue;
            }

            if (selected is { } current && !IsBetterSupplemental(candidate, current))
            {
                continue;
            }

            selected = candidate;
        }

        return selected;
    }

    public bool TryGetAutoUse(MagicType type, out MagicWindowEntry entry) => TryGetUsable(type, out entry);

    /// <summary>
    /// Zero when the monster has no basic definition.
    /// </summary>
    public double GetExpectedIncomingDamagePerHit(MonsterObject target)
        => target.Definition.Basic is not { } basic
            ? 0d
            : GetExpectedIncomingDamage(target, basic);

    /// <summary>
    /// Zero without a basic definition or when attack delay is not positive.
    /// </summary>
    public double GetExpectedIncomingDamagePerSecond(MonsterObject target)
        => target.Definition.Basic is not { AttackDelayMilliseconds: > 0 } basic
            ? 0d
            : GetExpectedIncomingDamage(target, basic) * 1000d / basic.AttackDelayMilliseconds;

    /// <summary>
    /// Builds a new ObjectId-ordered array on each read.
    /// </summary>
    public IReadOnlyList<MonsterObject> FocusedThreats => GetFocusedThreats();

    /// <summary>
    /// True when any focused threat's attack flags share a bit with channel.
    /// </summary>
    public bool HasFocusedAttackChannel(MonsterAttackDefences channel)
        => GetFocusedThreats().Any(target => (target.AttackDefences & channel) != 0);

    /// <summary>
    /// Damage per second a defence bonus would prevent across focused threats: per threat, the drop
    /// in expected hit damage with the bonus, times 1000 over attack delay. Monster attack 50
    /// against AC 10..20 gives 35 per hit at full hit chance; a bonus of 10 lifts defence to 20,
    /// leaving 30, so at 1000 ms delay 5 per second is saved. A bonus of zero or less gives 0.
    /// </summary>
    public double GetExpectedRagingWindPrevention(int statBonus)
        => statBonus <= 0
            ? 0d
            : GetFocusedThreats().Sum(target => target.Definition.Basic is not { AttackDelayMilliseconds: > 0 } basic
                ? 0d
                : Math.Max(0d, GetExpectedIncomingDamage(target, basic)
                    - GetExpectedIncomingDamage(target, basic, statBonus)) * 1000d / basic.AttackDelayMilliseconds);

    /// <summary>
    /// Scores a repulse at centre against eligible non-push-damage targets exactly one cell away;
    /// fewer than three gives null. Power is the mean of MaxMC and MaxSC times the midpoint percent
    /// plus user level, e.g. 60 × 150/100 + 40 = 130, reduced per target by mean AMC in
    /// EstimateMagic; no hit chance is applied. Also null when total damage is within Epsilon of
    /// zero.
    /// </summary>
    public AssassinSupplementalDecision? SelectDragonRepulseDamage(Point centre, MagicWindowEntry entry)
    {
        var adjacent = _eligibleTargets
            .Where(target => !target.RequiresPushDamage && GetCellDistance(centre, target.FinalLocation) == 1)
            .ToArray();
        if (adjacent.Length < 3)
        {
            return null;
        }

        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        var powerRange = entry.Definition.GetPowerRange(level);
        var powerPercent = (powerRange.Minimum + powerRange.Maximum) / 2d;
        var casterStat = (_user.Stats[StatType.MaxMC] + _user.Stats[StatType.MaxSC]) / 2d;
        var basePower = casterStat * powerPercent / 100d + _user.Level;
        var damage = 0d;
        var expectedKills = 0d;
        foreach (var target in adjacent)
        {
            var resistance = target.Definition.Basic?.Stats;
            var targetResistance = resistance is null
                ? 0d
                : (resistance[StatType.MinAMC] + resistance[StatType.MaxAMC]) / 2d;
            var estimate = AutoPlayElementalDamage.EstimateMagic(
                basePower,
                targetResistance,
                entry.Definition.Affinity,
                _statsAffinity,
                _user.Stats,
                resistance);
            if (target.TryGetFiniteCombatHealth(out var health, out _))
            {
                damage += Math.Min(health, estimate);
                expectedKills += Math.Min(1d, estimate / Math.Max(1, health));
            }
            else
            {
                damage += estimate;
            }
        }

        return damage <= Epsilon
            ? null
            : new AssassinSupplementalDecision(entry, damage, expectedKills, adjacent.Length, AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level));
    }

    /// <summary>
    /// Any eligible target one cell from centre whose basic definition lacks CannotPush.
    /// </summary>
    public bool HasPushableEligibleAdjacentTarget(Point centre)
        => _eligibleTargets.Any(target => GetCellDistance(centre, target.FinalLocation) == 1
            && target.Definition.Basic is { } basic && (basic.Flags & MonsterFlags.CannotPush) == 0);

    /// <summary>
    /// Only targets with an estimate above Epsilon count; Mir2HeavenlySword needs 2 of them and
    /// Mir2CresentSlash 3, and other types throw. Damage is capped per target at finite health.
    /// </summary>
    private AssassinSupplementalDecision? EvaluateAreaMagic(MagicWindowEntry entry, IReadOnlySet<Point> footprint)
    {
        var requiredTargets = entry.Definition.Type switch
        {
            MagicType.Mir2HeavenlySword => 2,
            MagicType.Mir2CresentSlash => 3,
            _ => throw new ArgumentOutOfRangeException(nameof(entry)),
        };
        var damage = 0d;
        var expectedKills = 0d;
        var affected = 0;
        foreach (var target in _eligibleTargets.Where(target => footprint.Contains(target.FinalLocation)))
        {
            var estimate = GetExpectedMagicDamage(entry, target);
            if (estimate <= Epsilon)
            {
                continue;
            }

            affected++;
            if (target.TryGetFiniteCombatHealth(out var health, out _))
            {
                damage += Math.Min(health, estimate);
                expectedKills += Math.Min(1d, estimate / Math.Max(1, health));
            }
            else
            {
                damage += estimate;
            }
        }

        return affected >= requiredTargets
            ? new AssassinSupplementalDecision(entry, damage, expectedKills, affected, AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level))
            : null;
    }

    /// <summary>
    /// Potency and ticks come from the evaluation level, but the already-poisoned threshold uses
    /// the learned level; a retained target already carrying this user's green poison at or above
    /// it ends the evaluation. For trainers the poison total must beat the physical damage lost
    /// during the cast action; otherwise PoisonShortensFight must show an earlier kill. Then each
    /// eligible non-push target in the footprint not already poisoned takes potency × ticks, capped
    /// by health.
    /// </summary>
    private AssassinSupplementalDecision? EvaluatePoisonSword(
        MagicWindowEntry entry,
        IReadOnlySet<Point> footprint,
        MonsterObject retainedTarget)
    {
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        var potency = entry.Definition.GetParameter(MagicParameterType.PoisonStrength, level);
        var minimumPotency = entry.Definition.GetParameter(MagicParameterType.PoisonStrength, entry.Learned!.Value.Level);
        var interval = entry.Definition.GetParameter(MagicParameterType.TickIntervalMilliseconds, level);
        var ticks = entry.Definition.GetParameter(MagicParameterType.PoisonTicks, level);
        if (retainedTarget.TryGetStatus(MonsterStatusKind.GreenPoison, _timestamp, out var existing)
            && existing.SourceObjectId == _user.ObjectId
            && existing.Potency >= minimumPotency)
        {
            return null;
        }

        var direction = MovementRules.GetDirection(
            retainedTarget.FinalLocation.X - _user.Location.X,
            retainedTarget.FinalLocation.Y - _user.Location.Y);
        var primary = SelectPhysical(direction, retainedTarget);
        var attackInterval = _user.GetCurrentAttackIntervalMilliseconds(_timestamp);
        var remainingCooldown = _user.GetRemainingAttackCooldownMilliseconds(_timestamp);
        var actionMilliseconds = MagicTimingRules.GetActionMilliseconds(MagicType.Mir2PoisonSword, entry.Learned.Value.Level);
        var poisonTotal = (double)potency * ticks;
        // Trainer case: action 800, cooldown 200 and interval 1000 give ceil(0.6) = 1 lost attack,
        // so 20 potency × 5 ticks = 100 must exceed one plain hit.
        var relevant = retainedTarget.IsTrainer
            ? poisonTotal > primary.PrimaryExpectedDamage * Math.Max(0d, Math.Ceiling((actionMilliseconds - remainingCooldown) / (double)attackInterval)) + Epsilon
            : retainedTarget.TryGetFiniteCombatHealth(out var retainedHealth, out _)
                && primary.PrimaryExpectedDamage > Epsilon
                && PoisonShortensFight(
                    retainedHealth,
                    primary.PrimaryExpectedDamage,
                    remainingCooldown,
                    attackInterval,
                    potency,
                    ticks,
                    interval,
                    actionMilliseconds);
        if (!relevant)
        {
            return null;
        }

        var damage = 0d;
        var expectedKills = 0d;
        var affected = 0;
        foreach (var target in _eligibleTargets.Where(target =>
            !target.RequiresPushDamage && footprint.Contains(target.FinalLocation)))
        {
            if (target.TryGetStatus(MonsterStatusKind.GreenPoison, _timestamp, out var status)
                && status.SourceObjectId == _user.ObjectId && status.Potency >= minimumPotency)
            {
                continue;
            }

            affected++;
            if (target.TryGetFiniteCombatHealth(out var health, out _))
            {
                damage += Math.Min(health, poisonTotal);
                expectedKills += Math.Min(1d, poisonTotal / Math.Max(1, health));
            }
            else
            {
                damage += poisonTotal;
            }
        }

        return affected == 0 ? null
            : new AssassinSupplementalDecision(entry, damage, expectedKills, affected, AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level));
    }

    /// <summary>
    /// Here power adds the midpoint percent to the caster stat instead of taking a percent of it.
    /// Push-damage targets give 0; without a basic definition, half power against no resistance is
    /// halved again. Otherwise EstimateMagic against mean AMC is scaled by hit chance, and trees
    /// take exactly 1 whenever any damage lands.
    /// </summary>
    private double GetExpectedMagicDamage(MagicWindowEntry entry, MonsterObject target)
    {
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        var powerRange = entry.Definition.GetPowerRange(level);
        var powerPercent = (powerRange.Minimum + powerRange.Maximum) / 2d;
        var casterStat = (_user.Stats[StatType.MaxMC] + _user.Stats[StatType.MaxSC]) / 2d;
        var basePower = powerPercent + casterStat;
        if (target.RequiresPushDamage)
        {
            return 0d;
        }

        if (target.Definition.Basic is not { } basic)
        {
            return AutoPlayElementalDamage.EstimateMagic(basePower * 0.5, 0d, entry.Definition.Affinity, _statsAffinity, _user.Stats, null) * 0.5;
        }

        var hitChance = GetHitChance(_user.Stats[StatType.Accuracy], basic.Stats[StatType.Agility]);
        var targetResistance = (basic.Stats[StatType.MinAMC] + basic.Stats[StatType.MaxAMC]) / 2d;
        var damage = AutoPlayElementalDamage.EstimateMagic(basePower, targetResistance, entry.Definition.Affinity, _statsAffinity, _user.Stats, basic.Stats) * hitChance;
        return MonsterAIRules.IsTree(target.Definition.Profile, target.Definition.AI) && damage > 0d ? 1d : damage;
    }

    /// <summary>
    /// Monster attack is the mean of its MaxMC and MaxSC. For each channel flagged in
    /// AttackDefences (AC, AMC) the user's mean defence, with the bonus added once before halving,
    /// is subtracted and the rest scaled by hit chance; the larger channel wins, and no flag gives
    /// 0.
    /// </summary>
    private double GetExpectedIncomingDamage(MonsterObject target, MonsterBasicDefinition basic, int ragingWindBonus = 0)
    {
        var monsterAttack = (basic.Stats[StatType.MaxMC] + basic.Stats[StatType.MaxSC]) / 2d;
        var assassinAgility = _user.Stats[StatType.Agility];
        var hitChance = GetHitChance(basic.Stats[StatType.Accuracy], assassinAgility);
        var damage = 0d;
        if ((target.AttackDefences & MonsterAttackDefences.AC) != 0)
        {
            var defence = (_user.Stats[StatType.MinAC] + _user.Stats[StatType.MaxAC] + ragingWindBonus) / 2d;
            damage = Math.Max(damage, Math.Max(0d, monsterAttack - defence) * hitChance);
        }

        if ((target.AttackDefences & MonsterAttackDefences.AMC) != 0)
        {
            var resistance = (_user.Stats[StatType.MinAMC] + _user.Stats[StatType.MaxAMC] + ragingWindBonus) / 2d;
            damage = Math.Max(damage, Math.Max(0d, monsterAttack - resistance) * hitChance);
        }

        return damage;
    }

    /// <summary>
    /// Usable means learned, AutoUse on, mana at least the cost at the learned level, not on
    /// cooldown at the stored timestamp, and materials present; on failure entry is reset to
    /// default, so callers must check the result before using it.
    /// </summary>
    private bool TryGetUsable(MagicType type, out MagicWindowEntry entry)
    {
        if (_entries.TryGetValue(type, out entry!)
            && entry.Learned is { AutoUse: true } learned
            && _user.Mana >= entry.Definition.GetManaCost(learned.Level)
            && !_user.IsMagicOnCooldown(type, _timestamp, true)
            && _hasMaterials(type))
        {
            return true;
        }

        entry = default!;
        return false;
    }

    /// <summary>
    /// Eligible monsters whose target is the user, ordered by ObjectId.
    /// </summary>
    private MonsterObject[] GetFocusedThreats()
        => _eligibleTargets.Where(target => target.TargetObjectId == _user.ObjectId)
            .OrderBy(static target => target.ObjectId)
            .ToArray();

    /// <summary>
    /// True when the target has a MagicEffect status from this user and this magic.
    /// </summary>
    private bool HasOwnedMagicEffect(MonsterObject target, MagicType magic)
        => target.GetStatuses(_timestamp).Any(status => status.Kind == MonsterStatusKind.MagicEffect
            && status.SourceObjectId == _user.ObjectId
            && status.SourceMagic == magic);

    /// <summary>
    /// Integer math: the smaller of mean SC and mean MC, halved, not below 0; SC 10..20 and MC
    /// 30..40 give min(15, 35) / 2 = 7.
    /// </summary>
    private int GetHellFirePotency()
    {
        var minimum = (_user.Stats[StatType.MinSC] + _user.Stats[StatType.MaxSC]) / 2;
        var maximum = (_user.Stats[StatType.MinMC] + _user.Stats[StatType.MaxMC]) / 2;
        return Math.Max(0, Math.Min(minimum, maximum) / 2);
    }

    /// <summary>
    /// Expected damage of one Mir3 cast on target within the horizon. Summon Puppet gives 0 when
    /// its outcome delay reaches the horizon; Hell Fire adds the midpoint percent to the caster
    /// stat, the other casts take that percent of it.
    /// </summary>
    private double EstimateMir3CastDamage(MagicWindowEntry entry, MonsterObject target, double outcomeHorizonMilliseconds)
    {
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        var powerRange = entry.Definition.GetPowerRange(level);
        var powerPercent = (powerRange.Minimum + powerRange.Maximum) / 2d;
        var casterStat = (_user.Stats[StatType.MaxMC] + _user.Stats[StatType.MaxSC]) / 2d;
        if (entry.Definition.Type == MagicType.Mir3SummonPuppet
            && GetMir3CastOutcomeDelayMilliseconds(entry) >= outcomeHorizonMilliseconds)
        {
            return 0d;
        }

        var basePower = entry.Definition.Type switch
        {
            MagicType.Mir3HellFire => casterStat + powerPercent,
            MagicType.Mir3Rake => casterStat * powerPercent / 100d,
            MagicType.Mir3SummonPuppet => casterStat * powerPercent / 100d,
            MagicType.Mir3DanceOfSwallow => casterStat * powerPercent / 100d,
            MagicType.Mir3FlashOfLight => casterStat * powerPercent / 100d,
            _ => 0d,
        };
        var hellFirePotency = 0d;
        if (entry.Definition.Type == MagicType.Mir3HellFire
            && target.Definition.Basic is { } hellFireTarget
            && (hellFireTarget.Flags & MonsterFlags.SpecialAffix) == 0)
        {
            // Hell Fire ticks: half the truncated power percent, capped by how many
            // TickIntervalMilliseconds periods fit in a finite horizon; percent 20 gives 10, and a
            // 3600 ms horizon at 500 caps that to 7. Each tick adds GetHellFirePotency.
            var additional = entry.Definition.GetParameter(MagicParameterType.TickIntervalMilliseconds, level);
            var usefulTicks = additional <= 0 || !double.IsFinite(outcomeHorizonMilliseconds)
                ? Math.Max(0, (int)powerPercent / 2)
                : Math.Min(Math.Max(0, (int)powerPercent / 2), Math.Max(0, (int)(outcomeHorizonMilliseconds / additional)));
            hellFirePotency = GetHellFirePotency() * usefulTicks;
        }

        // Checked after the tick estimate, so push-damage targets get 0 even with Hell Fire ticks.
        if (target.RequiresPushDamage)
        {
            return 0d;
        }

        var stats = target.Definition.Basic?.Stats;
        if (entry.Definition.Type == MagicType.Mir3DanceOfSwallow)
        {
            // Dance of Swallow is physical: mean AC is subtracted, or half the power when the
            // target has no stats.
            var defence = stats is null ? basePower * 0.5 : (stats[StatType.MinAC] + stats[StatType.MaxAC]) / 2d;
            var usableBasePower = Math.Max(0d, basePower - defence);
            return AutoPlayElementalDamage.EstimatePhysical(usableBasePower, entry.Definition.Affinity, _statsAffinity, _user.Stats, stats);
        }

        var element = entry.Definition.Affinity;
        var multiplier = 1d;
        // Summon Puppet damage is scaled by min(8, the TargetCount parameter held in duration)
        // times the number of cells one step from the user within EffectRadius of the target, over
        // 8: 5 and 3 cells give 1.875.
        if (entry.Definition.Type == MagicType.Mir3SummonPuppet)
        {
            element = CombatElement.Fire;
            if (_entries.ContainsKey(MagicType.Mir3ElementalPuppet) && _darkStoneAffinity != CombatElement.None)
            {
                element = _darkStoneAffinity;
            }

            var duration = Math.Max(0, entry.Definition.GetParameter(MagicParameterType.TargetCount, level));
            var radius = Math.Max(0, entry.Definition.GetParameter(MagicParameterType.EffectRadius, level));
            var affected = Enum.GetValues<MapDirection>()
                .Select(MovementRules.GetOffset)
                .Count(offset => GetCellDistance(new Point(_user.Location.X + offset.X, _user.Location.Y + offset.Y), target.FinalLocation) <= radius);
            multiplier = Math.Min(8, duration) * affected / 8d;
        }

        var targetResistance = stats is null ? 0d : (stats[StatType.MinAMC] + stats[StatType.MaxAMC]) / 2d;
        return hellFirePotency + multiplier * AutoPlayElementalDamage.EstimateMagic(basePower, targetResistance, element, _statsAffinity, _user.Stats, stats);
    }

    /// <summary>
    /// Summon Puppet's outcome waits for LifetimeMilliseconds plus ImpactDelayMilliseconds at the
    /// learned level, checked against overflow; Dance of Swallow takes a fixed 400 ms, other casts
    /// 0.
    /// </summary>
    private int GetMir3CastOutcomeDelayMilliseconds(MagicWindowEntry entry)
        => entry.Definition.Type is MagicType.Mir3SummonPuppet
            ? checked(entry.Definition.GetParameter(MagicParameterType.LifetimeMilliseconds, entry.Learned!.Value.Level)
                + entry.Definition.GetParameter(MagicParameterType.ImpactDelayMilliseconds, entry.Learned.Value.Level))
            : entry.Definition.Type is MagicType.Mir3DanceOfSwallow ? 400 : 0;

    /// <summary>
    /// Damage a cast would stop from a monster that is targeting the user; 0 otherwise or without a
    /// basic definition.
    /// </summary>
    private double GetMir3CastPreventedDamage(MagicWindowEntry entry, MonsterObject target)
    {
        if (target.TargetObjectId != _user.ObjectId || target.Definition.Basic is not { } basic)
        {
            return 0d;
        }

        var level = entry.Learned!.Value.Level;
        var incomingPerSecond = GetExpectedIncomingDamagePerSecond(target);
        if (entry.Definition.Type == MagicType.Mir3Rake)
        {
            if ((basic.Flags & MonsterFlags.SpecialAffix) != 0)
            {
                return 0d;
            }

            // Rake duration is the base plus half of (steps − 1) variance periods; prevention is
            // incoming damage per second times half that duration in seconds. 10 per second, base
            // 2000, 3 steps of 500 give 2500 ms and 12.5. SpecialAffix monsters give 0.
            var duration = entry.Definition.GetParameter(MagicParameterType.StatusDurationMilliseconds, level)
                + Math.Max(0, entry.Definition.GetParameter(MagicParameterType.DurationVarianceSteps, level) - 1)
                    * entry.Definition.GetParameter(MagicParameterType.DurationVarianceMilliseconds, level) / 2d;
            return incomingPerSecond * duration / 2000d;
        }

        // Against a lower-level monster, Dance of Swallow prevents incoming per second times the
        // larger of 1 and power midpoint plus DamagePercent.
        if (entry.Definition.Type == MagicType.Mir3DanceOfSwallow && basic.Level < _user.Level)
        {
            var powerRange = entry.Definition.GetPowerRange(level);
            var base100 = Math.Max(
                1d,
                (powerRange.Minimum + powerRange.Maximum) / 2d
                    + entry.Definition.GetParameter(MagicParameterType.DamagePercent, level));
            return incomingPerSecond * base100;
        }

        // With Ice stats affinity and Elemental Puppet learned, Summon Puppet uses the Rake
        // formula over Elemental Puppet's parameters, times its activation chance clamped to 0..1,
        // or 0 when the denominator is not positive.
        if (entry.Definition.Type == MagicType.Mir3SummonPuppet
            && (basic.Flags & MonsterFlags.SpecialAffix) == 0
            && _statsAffinity == CombatElement.Ice
            && _entries.TryGetValue(MagicType.Mir3ElementalPuppet, out var advancedWeapon))
        {
            var advancedLevel = advancedWeapon.Learned!.Value.Level;
            var denominator = advancedWeapon.Definition.GetParameter(MagicParameterType.ActivationChanceDenominator, advancedLevel);
            var activationChance = denominator <= 0
                ? 0d
                : Math.Clamp((double)advancedWeapon.Definition.GetParameter(MagicParameterType.ActivationChanceNumerator, advancedLevel) / denominator, 0d, 1d);
            var duration = advancedWeapon.Definition.GetParameter(MagicParameterType.StatusDurationMilliseconds, advancedLevel)
                + Math.Max(0, advancedWeapon.Definition.GetParameter(MagicParameterType.DurationVarianceSteps, advancedLevel) - 1)
                    * advancedWeapon.Definition.GetParameter(MagicParameterType.DurationVarianceMilliseconds, advancedLevel) / 2d;
            return incomingPerSecond * duration / 2000d * activationChance;
        }

        return 0d;
    }

    /// <summary>
    /// Maps each element to its attack stat; any other value, None included, throws.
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
        _ => throw new ArgumentOutOfRangeException(nameof(element)),
    };

    /// <summary>
    /// Searches the cells around the target for an open one, first the cell beyond it on the user's
    /// line, then rotating one direction step per turn through eight turns; the first open cell is
    /// the landing.
    /// </summary>
    private bool TryGetDanceLanding(MonsterObject target, Func<Point,bool> isOpen, out Point landing)
    {
        var away = MovementRules.GetDirection(target.FinalLocation.X - _user.Location.X, target.FinalLocation.Y - _user.Location.Y);
        for (var turn = 0; turn < 8; turn++)
        {
            var direction = Rotate(away, turn);
            var offset = MovementRules.GetOffset(direction);
            var candidate = new Point(target.FinalLocation.X + offset.X, target.FinalLocation.Y + offset.Y);
            if (isOpen(candidate))
            {
                landing = candidate;
                return true;
            }
        }

        landing = default;
        return false;
    }

    /// <summary>
    /// Rake, Hell Fire and Dance cover only the target's cell; Flash of Light the two cells ahead
    /// of origin; Summon Puppet the 7 × 7 square centred on origin (offsets −3..3); other types
    /// nothing.
    /// </summary>
    private static IReadOnlySet<Point> GetMir3CastFootprint(MagicType type, Point origin, MapDirection direction, Point retainedTarget)
    {
        var offset = MovementRules.GetOffset(direction);
        return type switch
        {
            MagicType.Mir3Rake => new HashSet<Point> { retainedTarget },
            MagicType.Mir3HellFire or MagicType.Mir3DanceOfSwallow => new HashSet<Point> { retainedTarget },
            MagicType.Mir3FlashOfLight => new HashSet<Point>
            {
                new(origin.X + offset.X, origin.Y + offset.Y),
                new(origin.X + offset.X * 2, origin.Y + offset.Y * 2),
            },
            MagicType.Mir3SummonPuppet => Enumerable.Range(-3, 7)
                .SelectMany(y => Enumerable.Range(-3, 7).Select(x => new Point(origin.X + x, origin.Y + y)))
                .ToHashSet(),
            _ => new HashSet<Point>(),
        };
    }

    /// <summary>
    /// Simulates a timeline to see whether casting poison first and then attacking kills sooner
    /// than attacking alone. firstPrimaryTime holds the number of plain hits needed; a one-hit kill
    /// or any invalid timing input returns false.
    /// </summary>
    private static bool PoisonShortensFight(
        int health,
        double physicalDamage,
        int remainingAttackCooldown,
        int attackInterval,
        int potency,
        int ticks,
        int tickInterval,
        int magicActionMilliseconds)
    {
        var firstPrimaryTime = checked((int)Math.Ceiling(health / physicalDamage));
        if (firstPrimaryTime <= 1
            || remainingAttackCooldown < 0
            || attackInterval <= 0
            || potency <= 0
            || ticks <= 0
            || tickInterval <= 0
            || magicActionMilliseconds < 0)
        {
            return false;
        }

        // The plain route's killing blow lands at cooldown + 300 + (hits − 1) × interval. On the
        // poison route the first hit waits for the longer of cooldown and cast action plus 300,
        // and ticks start at 500 + tickInterval.
        var retainedLethalTime = checked(remainingAttackCooldown + 300L + (firstPrimaryTime - 1L) * attackInterval);
        var delivered = 0d;
        var nextPrimary = checked(Math.Max(remainingAttackCooldown, magicActionMilliseconds) + 300L);
        var nextPoison = checked(500L + tickInterval);
        var poisonTicksDelivered = 0;
        // Each pass handles the earliest pending event; a hit and a tick at the same moment both
        // apply. Health 300, hit 100 (3 hits), cooldown 0, interval 1000, action 600, potency 20,
        // 5 ticks every 1000: plain kill at 2300; poison route hits at 900, 1900, 2900 and ticks
        // at 1500, 2500, reaching 340 at 2900, which is not earlier, so false.
        for (var eventIndex = 0; eventIndex < firstPrimaryTime + ticks; eventIndex++)
        {
            var nextEvent = poisonTicksDelivered < ticks ? Math.Min(nextPrimary, nextPoison) : nextPrimary;
            if (nextPrimary == nextEvent)
            {
                delivered += physicalDamage;
                nextPrimary = checked(nextPrimary + attackInterval);
            }

            if (poisonTicksDelivered < ticks && nextPoison == nextEvent)
            {
                delivered += potency;
                poisonTicksDelivered++;
                nextPoison = checked(nextPoison + tickInterval);
            }

            if (delivered + Epsilon >= health)
            {
                return nextEvent < retainedLethalTime;
            }
        }

        throw new InvalidOperationException("The Poison Sword timeline did not reach lethal damage.");
    }

    /// <summary>
    /// Order: more useful damage, more expected kills, trainable first, lower mana cost at the
    /// learned level, then lower magic type value.
    /// </summary>
    private static bool IsBetterSupplemental(AssassinSupplementalDecision candidate, AssassinSupplementalDecision selected)
    {
        if (candidate.UsefulDamage > selected.UsefulDamage + Epsilon)
        {
            return true;
        }

        if (candidate.UsefulDamage + Epsilon < selected.UsefulDamage)
        {
            return false;
        }

        if (candidate.ExpectedKills > selected.ExpectedKills + Epsilon)
        {
            return true;
        }

        if (candidate.ExpectedKills + Epsilon < selected.ExpectedKills)
        {
            return false;
        }

        if (candidate.CanTrain != selected.CanTrain)
        {
            return candidate.CanTrain;
        }

        var candidateMana = candidate.Entry.Definition.GetManaCost(candidate.Entry.Learned!.Value.Level);
        var selectedMana = selected.Entry.Definition.GetManaCost(selected.Entry.Learned!.Value.Level);
        return candidateMana != selectedMana ? candidateMana < selectedMana : candidate.Entry.Definition.Type < selected.Entry.Definition.Type;
    }

    /// <summary>
    /// Tie-breaks equal damage rates by the nearer target, then the lower ObjectId.
    /// </summary>
    private bool IsBetterTrap(AssassinTrapDecision candidate, AssassinTrapDecision selected)
    {
        if (candidate.ExpectedDamagePerSecond > selected.ExpectedDamagePerSecond + Epsilon)
        {
            return true;
        }

        if (candidate.ExpectedDamagePerSecond + Epsilon < selected.ExpectedDamagePerSecond)
        {
            return false;
        }

        var candidateDistance = GetCellDistance(_user.Location, candidate.Target.FinalLocation);
        var selectedDistance = GetCellDistance(_user.Location, selected.Target.FinalLocation);
        return candidateDistance < selectedDistance
            || (candidateDistance == selectedDistance && candidate.Target.ObjectId < selected.Target.ObjectId);
    }

    /// <summary>
    /// Absolute cells a Mir2 supplemental covers from origin facing direction: Heavenly Sword the
    /// three cells straight ahead, Poison Sword the five neighbours rotated −2 to +2 direction
    /// steps from facing, Mir2CresentSlash three 3 × 3 blocks centred two steps out along facing
    /// and its two neighbours, with overlaps merged by the set. Other types throw.
    /// </summary>
    internal static IReadOnlySet<Point> GetFootprint(Point origin, MapDirection direction, MagicType type)
    {
        var coordinates = type switch
        {
            MagicType.Mir2HeavenlySword => Enumerable.Range(1, 3).Select(distance =>
            {
                var offset = MovementRules.GetOffset(direction);
                return new Point(offset.X * distance, offset.Y * distance);
            }),
            MagicType.Mir2PoisonSword => Enumerable.Range(-2, 5).Select(shift => MovementRules.GetOffset(Rotate(direction, shift))),
            MagicType.Mir2CresentSlash => GetCresentSlashOffsets(direction),
            _ => throw new ArgumentOutOfRangeException(nameof(type)),
        };

        return coordinates.Select(offset => new Point(origin.X + offset.X, origin.Y + offset.Y)).ToHashSet();
    }

    private static IEnumerable<Point> GetCresentSlashOffsets(MapDirection direction)
    {
        for (var shift = -1; shift <= 1; shift++)
        {
            var centreOffset = MovementRules.GetOffset(Rotate(direction, shift));
            var centre = new Point(centreOffset.X * 2, centreOffset.Y * 2);
            for (var y = centre.Y - 1; y <= centre.Y + 1; y++)
            {
                for (var x = centre.X - 1; x <= centre.X + 1; x++)
                {
                    yield return new Point(x, y);
                }
            }
        }
    }

    /// <summary>
    /// Chebyshev distance: diagonal steps count 1, so (0,0) to (2,1) is 2.
    /// </summary>
    private static int GetCellDistance(Point left, Point right) => Math.Max(Math.Abs(left.X - right.X), Math.Abs(left.Y - right.Y));

    /// <summary>
    /// Negative agility counts as 0; zero agility gives 1 with positive accuracy and 0 otherwise;
    /// else accuracy over agility clamped to 0..1, so 30 against 60 is 0.5.
    /// </summary>
    private static double GetHitChance(int accuracy, int agility)
    {
        agility = Math.Max(0, agility);
        return agility == 0 ? accuracy > 0 ? 1 : 0 : Math.Clamp((double)accuracy / agility, 0d, 1d);
    }

    /// <summary>
    /// Adding 8 before the modulo lets negative amounts down to −8 wrap: direction 0 rotated by −2
    /// gives 6.
    /// </summary>
    private static MapDirection Rotate(MapDirection direction, int amount) => (MapDirection)(((int)direction + amount + 8) % 8);
}
