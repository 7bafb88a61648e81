/*
 * Chooses the next warrior or assassin attack for auto-play by modelling each option's damage as a
 * discrete probability distribution over integer damage values. From that distribution it compares
 * expected attacks to kill, one-attack kill chance and collateral return. The constructor
 * snapshots the user, the filtered target list and the learned magic entries. The public Select
 * and Evaluate methods then build distributions through GetDamageDistribution, which chains roll
 * creation, skill scaling, assassin procs, armour, elements and hit chance, and pass them to
 * Evaluate. The IsBetter overloads rank the results, and every evaluated option is recorded in the
 * candidate lists; Select clears the attack list, so any method that calls it resets that list
 * too.
 */
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System.Drawing;

namespace PrivoRa.Client.World;

internal sealed class WarriorAutoPlaySelector
{
    /// <summary>
    /// Kill chance at or above this counts as a guaranteed kill in CanGuaranteePrimaryKill; being
    /// just under 1, it still accepts floating-point sums of probabilities that add up to slightly
    /// less than 1.
    /// </summary>
    private const double GuaranteedKillProbability = 0.999999;
    /// <summary>
    /// Compress merges neighbouring damage values once a distribution has more than this many
    /// distinct keys, which bounds the cost of the nested convolution loops that multiply key
    /// counts together.
    /// </summary>
    private const int MaximumDistributionSupport = 96;
    /// <summary>
    /// Cap on how many evenly spaced values CreateRollDistribution and the Blade Avalanche roll
    /// loop take from a range; ranges this size or smaller are enumerated exactly.
    /// </summary>
    private const int MaximumRollSupport = 32;
    /// <summary>
    /// Above this health, CalculateExpectedAttacksToKill divides health by expected damage instead
    /// of allocating and filling one table slot per health point.
    /// </summary>
    private const int MaximumExactTimeToKillHealth = 20000;
    /// <summary>
    /// Attack skills that Select weighs against a plain swing for the Mir2 profile; Slaying is not
    /// listed because Select handles it separately as a learned baseline.
    /// </summary>
    private static readonly MagicType[] Mir2SelectableAttackMagics =
    [
        MagicType.Mir2DoubleSlash,
        MagicType.Mir2Thrusting,
        MagicType.Mir2HalfMoon,
        MagicType.Mir2CrossHalfMoon
    ];

    /// <summary>
    /// Mir3 counterpart of the list above, ranked the same way in Select.
    /// </summary>
    private static readonly MagicType[] Mir3SelectableAttackMagics =
    [
        MagicType.Mir3Thrusting,
        MagicType.Mir3HalfMoon,
        MagicType.Mir3DestructiveSurge
    ];
    private readonly UserObject _user;
    private readonly MirProfile _profile;
    private readonly CombatElement _statsAffinity;
    /// <summary>
    /// Single moment used for every time-dependent query: cooldowns, statuses, attack interval and
    /// regeneration block. One instance therefore gives consistent answers within a decision.
    /// </summary>
    private readonly long _timestamp;
    /// <summary>
    /// Living, non-push-damage targets that passed the caller's predicate. Collateral and area
    /// counts come only from this set, while the retained target passed to each method is scored
    /// even if it was filtered out here.
    /// </summary>
    private readonly RemoteMapObject[] _eligibleTargets;
    /// <summary>
    /// Learned magics keyed by type; because unlearned entries are dropped in the constructor,
    /// later code can read Learned with the null-forgiving operator.
    /// </summary>
    private readonly IReadOnlyDictionary<MagicType, MagicWindowEntry> _entries;
    /// <summary>
    /// Magics currently switched on; the first of them found in MagicChargeRules.AttackPriority is
    /// treated as an already charged attack that overrides normal selection.
    /// </summary>
    private readonly IReadOnlySet<MagicType> _activeAttackMagics;
    private readonly double _slashingBurstChance;
    /// <summary>
    /// Filled by Select, SelectMir3Assassin and the area evaluators, which append their own skill
    /// after calling Select.
    /// </summary>
    private readonly List<WarriorAttackDecision> _evaluatedCandidates = [];
    /// <summary>
    /// SelectCharge appends one entry per charge magic it evaluates, and no method in this class
    /// clears it, so entries build up across calls on the same instance.
    /// </summary>
    private readonly List<WarriorChargeDecision> _evaluatedChargeCandidates = [];

    public IReadOnlyList<WarriorAttackDecision> EvaluatedCandidates => _evaluatedCandidates;
    public IReadOnlyList<WarriorChargeDecision> EvaluatedChargeCandidates => _evaluatedChargeCandidates;

    public WarriorAutoPlaySelector(
        UserObject user,
        CombatElement statsAffinity,
        long timestamp,
        IEnumerable<RemoteMapObject> targets,
        Func<RemoteMapObject, bool> isEligible,
        IReadOnlyList<MagicWindowEntry> entries,
        IReadOnlySet<MagicType> activeAttackMagics)
    {
        _user = user;
        _profile = user.Appearance.Profile;
        _statsAffinity = statsAffinity;
        _timestamp = timestamp;
        // Dead monsters, monsters that need push damage and dead players are removed before the
        // caller's predicate runs, so the predicate never sees them.
        _eligibleTargets = targets
            .Where(target => (target is not MonsterObject monster || monster is { IsDead: false, RequiresPushDamage: false })
                && (target is not RemotePlayerObject player || !player.IsDead)
                && isEligible(target))
            .ToArray();
        // Grouping by type and then calling Single means that two learned entries with the same
        // magic type make Single throw, and construction fails.
        _entries = entries
            .Where(entry => entry.Learned.HasValue)
            .GroupBy(entry => entry.Definition.Type)
            .ToDictionary(group => group.Key, group => group.Single());
        _activeAttackMagics = activeAttackMagics;
        // Computed last because GetSlashingBurstChance reads _entries, which must already be
        // filled.
        _slashingBurstChance = GetSlashingBurstChance();
    }

    public WarriorAttackDecision Select(MapDirection direction, RemoteMapObject retainedTarget)
    {
        // Cleared so EvaluatedCandidates lists only this call's options.
        _evaluatedCandidates.Clear();
        MagicType activeSecretMagic = MagicChargeRules.AttackPriority.FirstOrDefault(_activeAttackMagics.Contains);
        // An active, learned charged attack is evaluated alone and returned without comparison.
        // Its mana cost is recorded as 0, and no CanUse check is made.
        if (activeSecretMagic != MagicType.None && _entries.TryGetValue(activeSecretMagic, out MagicWindowEntry activeSecretEntry))
        {
            WarriorAttackDecision active = Evaluate(activeSecretMagic, activeSecretEntry, direction, retainedTarget, 0);
            _evaluatedCandidates.Add(active);
            return active;
        }

        // Plain weapon swing with no magic, used as the reference that every skill must beat in
        // IsBetter.
        WarriorAttackDecision baselineDecision = Evaluate(MagicType.None, null, direction, retainedTarget, 0);
        _evaluatedCandidates.Add(baselineDecision);

        // Slaying is considered only while it is switched on in the active set, on top of the
        // AutoUse, mana and cooldown checks that the other skills need.
        MagicType baselineSkill = _profile == MirProfile.Mir3
            ? MagicType.Mir3Slaying
            : MagicType.Mir2Slaying;
        // learnedBaseline does not enter the ranking below; it is returned only when no selectable
        // skill beats the plain swing.
        WarriorAttackDecision? learnedBaseline = _activeAttackMagics.Contains(baselineSkill)
            && _entries.TryGetValue(baselineSkill, out MagicWindowEntry baselineEntry)
            && baselineEntry.Learned is { AutoUse: true }
            && CanUse(baselineEntry)
            ? Evaluate(baselineSkill, baselineEntry, direction, retainedTarget, baselineEntry.Definition.GetManaCost(baselineEntry.Learned.Value.Level))
            : null;
        if (learnedBaseline is not null)
            _evaluatedCandidates.Add(learnedBaseline.Value);
        WarriorAttackDecision best = baselineDecision;
        MagicType[] profileMagics = _profile == MirProfile.Mir3
            ? Mir3SelectableAttackMagics
            : Mir2SelectableAttackMagics;
        // Every profile skill that is learned, set to AutoUse, affordable and off cooldown is
        // evaluated and recorded, including those that are later excluded from ranking.
        foreach (MagicType magic in profileMagics)
        {
            if (!_entries.TryGetValue(magic, out MagicWindowEntry entry)
                || entry.Learned is not { AutoUse: true }
                || !CanUse(entry))
            {
                continue;
            }

            WarriorAttackDecision candidate = Evaluate(magic, entry, direction, retainedTarget, entry.Definition.GetManaCost(entry.Learned.Value.Level));
            _evaluatedCandidates.Add(candidate);
            // Thrusting and Half Moon variants can win only when they also damage something
            // besides the retained target. With no collateral return they stay in the candidate
            // list but cannot become best, while Double Slash and Destructive Surge are ranked
            // regardless.
            if ((magic is MagicType.Mir2Thrusting or MagicType.Mir2HalfMoon or MagicType.Mir2CrossHalfMoon
                    or MagicType.Mir3Thrusting or MagicType.Mir3HalfMoon)
                && candidate.CollateralExpectedReturn <= 0d)
            {
                continue;
            }
            if (IsBetter(candidate, best))
                best = candidate;
        }

        // If the plain swing is still best, Slaying is returned when it was evaluated, so Slaying
        // replaces a plain attack rather than competing with the listed skills.
        return best.Magic == MagicType.None ? learnedBaseline ?? baselineDecision : best;
    }

    /// <summary>
    /// Ranks the assassin skills against a plain swing. Unlike Select, it has no Slaying fallback
    /// and no collateral filter, and it skips a skill outright when that skill's footprint does not
    /// contain the retained target.
    /// </summary>
    public WarriorAttackDecision SelectMir3Assassin(MapDirection direction, RemoteMapObject retainedTarget)
    {
        _evaluatedCandidates.Clear();
        WarriorAttackDecision baselineDecision = Evaluate(MagicType.None, null, direction, retainedTarget, 0);
        _evaluatedCandidates.Add(baselineDecision);
        MagicType[] assassinMagics = [
            MagicType.Mir3FullBloom,
            MagicType.Mir3WhiteLotus,
            MagicType.Mir3RedLotus,
            MagicType.Mir3SweetBrier,
            MagicType.Mir3FlameSplash
        ];
        WarriorAttackDecision best = baselineDecision;
        foreach (MagicType magic in assassinMagics)
        {
            // For the four lotus skills, GetFootprint falls through to its single front tile, so
            // they need the target directly ahead; Flame Splash accepts any of the eight adjacent
            // tiles.
            if (!_entries.TryGetValue(magic, out MagicWindowEntry entry) || entry.Learned is not { AutoUse: true } || !CanUse(entry)
                || !GetFootprint(_user.Location, direction, magic).Contains(retainedTarget.FinalLocation))
                continue;
            WarriorAttackDecision candidate = Evaluate(magic, entry, direction, retainedTarget, entry.Definition.GetManaCost(entry.Learned.Value.Level));
            _evaluatedCandidates.Add(candidate);
            if (IsBetter(candidate, best))
                best = candidate;
        }

        return best;
    }

    /// <summary>
    /// Reports whether one attack kills the target with chance of at least
    /// GuaranteedKillProbability. For Mir3 it runs the full Select toward the target, which also
    /// replaces EvaluatedCandidates; for Mir2 it tests the options in turn and returns true at the
    /// first that qualifies.
    /// </summary>
    public bool CanGuaranteePrimaryKill(RemoteMapObject target)
    {
        if (_profile == MirProfile.Mir3)
        {
            MapDirection direction = MovementRules.GetDirection(
                target.FinalLocation.X - _user.Location.X,
                target.FinalLocation.Y - _user.Location.Y);
            WarriorAttackDecision decision = Select(direction, target);
            return decision.PrimaryOneAttackKillChance >= GuaranteedKillProbability;
        }

        // An active charged attack decides the answer alone, without the mana and cooldown check
        // that the later options need.
        MagicType activeSecretMagic = MagicChargeRules.AttackPriority.FirstOrDefault(_activeAttackMagics.Contains);
        if (activeSecretMagic != MagicType.None && _entries.TryGetValue(activeSecretMagic, out MagicWindowEntry activeSecretEntry))
            return GetKillChance(target, GetDamageDistribution(activeSecretMagic, activeSecretEntry, target, true)) >= GuaranteedKillProbability;

        // A plain swing that already guarantees the kill ends the search before any skill is
        // examined.
        if (GetKillChance(target, GetDamageDistribution(MagicType.None, null, target, true)) >= GuaranteedKillProbability)
            return true;

        MagicType fallback = _profile == MirProfile.Mir3 ? MagicType.Mir3Slaying : MagicType.Mir2Slaying;
        if (_activeAttackMagics.Contains(fallback) && _entries.TryGetValue(fallback, out MagicWindowEntry fallbackEntry)
            && fallbackEntry.Learned is { AutoUse: true } && CanUse(fallbackEntry)
            && GetKillChance(target, GetDamageDistribution(fallback, fallbackEntry, target, true)) >= GuaranteedKillProbability)
            return true;

        // Last, a usable Double Slash counts. This Mir2 path never consults footprints or
        // direction, only each option's damage distribution against the target.
        return _profile == MirProfile.Mir2
            && _entries.TryGetValue(MagicType.Mir2DoubleSlash, out MagicWindowEntry slashEntry)
            && slashEntry.Learned is { AutoUse: true }
            && CanUse(slashEntry)
            && GetKillChance(target, GetDamageDistribution(MagicType.Mir2DoubleSlash, slashEntry, target, true))
                >= GuaranteedKillProbability;
    }

    /// <summary>
    /// Decides whether opening with a charge-type attack beats continuing with Select's normal
    /// choice. It returns null when a charge is already active or when no charge improves on that
    /// choice.
    /// </summary>
    public WarriorChargeDecision? SelectCharge(MapDirection direction, RemoteMapObject retainedTarget)
    {
        if (MagicChargeRules.AttackPriority.Any(_activeAttackMagics.Contains))
            return null;

        // Health is known only for monsters with finite combat health, so the MonsterObject casts
        // below hold whenever healthKnown is true.
        bool healthKnown = TryGetFiniteCombatHealth(retainedTarget, out int health, out int maximumHealth);
        WarriorAttackDecision baseline = Select(direction, retainedTarget);
        // baseline.Magic is None or a type taken from _entries, so the indexer always finds it.
        MagicWindowEntry? baselineEntry = baseline.Magic == MagicType.None ? null : _entries[baseline.Magic];
        IReadOnlyDictionary<int, double> baselineDamage = GetDamageDistribution(baseline.Magic, baselineEntry, retainedTarget, true);
        double baselineExpectedDamage = GetExpectedValue(baselineDamage);
        WarriorChargeDecision? best = null;
        // Only charge magics of the user's own profile are tried, in AttackPriority order.
        foreach (MagicType magic in MagicChargeRules.AttackPriority
            .Where(type => MagicTypeRules.GetProfile(type) == _profile))
        {
            if (!_entries.TryGetValue(magic, out MagicWindowEntry entry)
                || entry.Learned is not { AutoUse: true }
                || !CanUse(entry))
            {
                continue;
            }

            IReadOnlyDictionary<int, double> charged = GetDamageDistribution(magic, entry, retainedTarget, true);
            WarriorAttackDecision chargedDecision = Evaluate(magic, entry, direction, retainedTarget, entry.Definition.GetManaCost(entry.Learned.Value.Level));
            // Expected total attacks when the charge opens and the baseline attack repeats
            // afterwards. The value is infinite when health is unknown, which makes
            // ImprovesBaseline fall back to comparing damage.
            double baselineAttacks = healthKnown
                ? GetExpectedAttacksAfterInitialHit(health, maximumHealth, ((MonsterObject)retainedTarget).Definition, ((MonsterObject)retainedTarget).GetNaturalRegenerationBlockedMilliseconds(_timestamp), charged, baselineDamage)
                : double.PositiveInfinity;
            WarriorChargeDecision candidate = new(
                magic,
                baseline.PrimaryExpectedAttacks,
                baselineAttacks,
                GetExpectedValue(charged),
                GetKillChance(retainedTarget, charged),
                chargedDecision.CollateralExpectedReturn,
                entry.Definition.GetManaCost(entry.Learned.Value.Level),
                AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level));
            _evaluatedChargeCandidates.Add(candidate);
            // Both returns below are measured over the baseline's interval, so the Half Moon
            // comparison is like for like.
            int baselineInterval = GetOutcomeIntervalMilliseconds(baseline.Magic);
            // When the baseline is a Half Moon variant, the charge is skipped if the sweep's
            // useful return plus collateral, over one interval, exceeds the charge's.
            if ((baseline.Magic is MagicType.Mir2HalfMoon or MagicType.Mir2CrossHalfMoon or MagicType.Mir3HalfMoon)
                && GetExpectedUsefulReturn(retainedTarget, baselineDamage, baselineInterval)
                + baseline.CollateralExpectedReturn > GetExpectedUsefulReturn(retainedTarget, charged, baselineInterval)
                + chargedDecision.CollateralExpectedReturn)
                continue;
            // A charge must beat the baseline itself, not merely rank above the other charges.
            if (!ImprovesBaseline(candidate, healthKnown, baselineExpectedDamage))
                continue;
            if (best is null || IsBetter(candidate, best.Value))
                best = candidate;
        }

        return best;
    }

    /// <summary>
    /// Returns null when Blade Avalanche is unusable or its footprint misses the retained target.
    /// Otherwise it recommends the skill only when at least two footprint targets take useful
    /// damage and, if compareWithPhysical is set, when it also ranks above Select's choice.
    /// </summary>
    public WarriorAreaDecision? EvaluateBladeAvalanche(MapDirection direction, RemoteMapObject retainedTarget, bool compareWithPhysical = true)
    {
        IReadOnlySet<Point> footprint = GetFootprint(_user.Location, direction, MagicType.Mir2BladeAvalanche);
        if (!footprint.Contains(retainedTarget.FinalLocation) || !_entries.TryGetValue(MagicType.Mir2BladeAvalanche, out MagicWindowEntry entry)
            || entry.Learned is not { AutoUse: true } || !CanUse(entry))
            return null;

        // Select runs first because it clears EvaluatedCandidates; the blade decision is appended
        // afterwards, so both appear in the list.
        WarriorAttackDecision physical = Select(direction, retainedTarget);
        WarriorAttackDecision blade = Evaluate(MagicType.Mir2BladeAvalanche, entry, direction, retainedTarget, entry.Definition.GetManaCost(entry.Learned.Value.Level));
        _evaluatedCandidates.Add(blade);
        // A footprint target counts when its damage, capped at its health and reduced by
        // regeneration, is worth more than 0.001 over 1800 ms. The retained target counts too, so
        // one other such target reaches the threshold of two.
        int averageTargets = _eligibleTargets.Count(target => footprint.Contains(target.FinalLocation)
            && GetExpectedUsefulReturn(target, GetDamageDistribution(MagicType.Mir2BladeAvalanche, entry, target, target.ObjectId == retainedTarget.ObjectId), 1800) > 0.001);
        return new WarriorAreaDecision(averageTargets >= 2 && (!compareWithPhysical || IsBetter(blade, physical)), averageTargets, blade, physical);
    }

    /// <summary>
    /// Same pattern as EvaluateBladeAvalanche for Swift Blade, except that the footprint is centred
    /// on the retained target and no reach check is needed.
    /// </summary>
    public WarriorAreaDecision? EvaluateSwiftBlade(RemoteMapObject retainedTarget, bool compareWithPhysical = true)
    {
        if (!_entries.TryGetValue(MagicType.Mir3SwiftBlade, out MagicWindowEntry entry) || entry.Learned is not { AutoUse: true } || !CanUse(entry))
            return null;

        Point centre = retainedTarget.FinalLocation;
        // A 7 by 7 square of 49 tiles, with offsets from -3 to +3 on both axes around the target;
        // the user's position does not limit it.
        IReadOnlySet<Point> footprint = Enumerable.Range(-3, 7).SelectMany(y => Enumerable.Range(-3, 7)
            .Select(x => new Point(centre.X + x, centre.Y + y))).ToHashSet();
        // Facing is derived from the user toward the target, so Select and Evaluate share one
        // direction.
        MapDirection direction = MovementRules.GetDirection(centre.X - _user.Location.X, centre.Y - _user.Location.Y);
        WarriorAttackDecision physical = Select(direction, retainedTarget);
        WarriorAttackDecision skill = Evaluate(MagicType.Mir3SwiftBlade, entry, direction, retainedTarget, entry.Definition.GetManaCost(entry.Learned.Value.Level), footprint);
        _evaluatedCandidates.Add(skill);
        int averageTargets = _eligibleTargets.Count(target => footprint.Contains(target.FinalLocation)
            && GetExpectedUsefulReturn(target, GetDamageDistribution(MagicType.Mir3SwiftBlade, entry, target, target.ObjectId == retainedTarget.ObjectId), 1800) > 0.001);
        return new WarriorAreaDecision(averageTargets >= 2 && (!compareWithPhysical || IsBetter(skill, physical)), averageTargets, skill, physical);
    }

    /// <summary>
    /// Builds one WarriorAttackDecision. The retained target's distribution gives expected attacks,
    /// expected damage, smallest positive damage and one-attack kill chance. Every other eligible
    /// target in the footprint adds its useful return and kill chance as collateral. The retained
    /// target is scored even when it lies outside the footprint.
    /// </summary>
    private WarriorAttackDecision Evaluate(MagicType magic, MagicWindowEntry? entry, MapDirection direction, RemoteMapObject retainedTarget, int manaCost, IReadOnlySet<Point>? selectedFootprint = null)
    {
        IReadOnlySet<Point> footprint = selectedFootprint ?? GetFootprint(_user.Location, direction, magic);
        // Sorting puts the retained target first and then orders by id; the sums below do not
        // depend on this order apart from rounding, so it only fixes a repeatable sequence.
        RemoteMapObject[] possibleTargets = _eligibleTargets
            .Where(target => footprint.Contains(target.FinalLocation))
            .OrderBy(target => target.ObjectId != retainedTarget.ObjectId ? 1 : 0)
            .ThenBy(target => target.ObjectId)
            .ToArray();
        IReadOnlyDictionary<int, double> primaryDamage = GetDamageDistribution(magic, entry, retainedTarget, true);
        int intervalMilliseconds = GetOutcomeIntervalMilliseconds(magic);
        double expectedAttacks = GetExpectedAttacksToKill(retainedTarget, primaryDamage, intervalMilliseconds);
        double expectedDamage = GetExpectedValue(primaryDamage);
        // Smallest damage value above zero, or 0 when every outcome is a miss or zero damage.
        int minimumOnHit = primaryDamage.Where(value => value.Key > 0).Select(value => value.Key).DefaultIfEmpty(0).Min();
        double oneAttackKillChance = GetKillChance(retainedTarget, primaryDamage);
        double collateralReturn = 0d;
        // Starts from the primary kill chance and adds each collateral kill chance, so the total
        // is an expected number of kills and can exceed 1.
        double collateralKillChance = oneAttackKillChance;
        foreach (RemoteMapObject target in possibleTargets)
        {
            if (target.ObjectId == retainedTarget.ObjectId)
                continue;

            IReadOnlyDictionary<int, double> damage = GetDamageDistribution(magic, entry, target, false);
            // Flame Splash is modelled as reaching at most four secondary targets, so each
            // adjacent target is weighted by its chance of being picked; other skills weight every
            // collateral target fully.
            double collateralShare = magic == MagicType.Mir3FlameSplash
                ? GetFlameSplashSecondarySelectionChance(direction)
                : 1d;
            collateralReturn += collateralShare * GetExpectedUsefulReturn(target, damage, intervalMilliseconds);
            collateralKillChance += collateralShare * GetKillChance(target, damage);
        }

        return new WarriorAttackDecision(
            magic,
            expectedAttacks,
            expectedDamage,
            minimumOnHit,
            oneAttackKillChance,
            collateralReturn,
            collateralKillChance,
            possibleTargets.Length,
            manaCost,
            entry is { } learned && AutoPlayMagicTrainingRules.CanTrain(learned, _user.Level));
    }

    /// <summary>
    /// Produces the damage distribution of one use of magic against target, where primary marks the
    /// retained target. Area and lotus skills branch to dedicated builders. The rest start from the
    /// user's MinDC to MaxDC roll shaped by Luck, then apply skill scaling, procs on primary
    /// monster hits, armour, elements and hit chance, and compress the result.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetDamageDistribution(MagicType magic, MagicWindowEntry? entry, RemoteMapObject target, bool primary)
    {
        if (magic == MagicType.Mir2BladeAvalanche)
        {
            return GetBladeAvalancheDamageDistribution(entry.Value, target);
        }

        if (magic == MagicType.Mir3SwiftBlade)
        {
            return GetSwiftBladeDamageDistribution(entry.Value, target);
        }

        if (magic == MagicType.Mir3BladeStorm)
        {
            return GetBladeStormDamageDistribution(entry.Value, target);
        }

        if (magic is MagicType.Mir3FullBloom or MagicType.Mir3WhiteLotus or MagicType.Mir3RedLotus or MagicType.Mir3SweetBrier)
        {
            return GetLotusDamageDistribution(magic, entry.Value, target);
        }

        // Physical roll used by every remaining path; with magic None it passes on unchanged apart
        // from procs and defences.
        IReadOnlyDictionary<int, double> physicalRolls = CreateRollDistribution(_user.Stats[StatType.MinDC], _user.Stats[StatType.MaxDC], _user.Stats[StatType.Luck]);
        // Two-hit skills resolve each hit separately and add the hits, so they leave the shared
        // pipeline here.
        if (entry.HasValue && (magic == MagicType.Mir2TwinDrakeBlade || magic == MagicType.Mir2DoubleSlash))
            return GetMultiHitDamageDistribution(magic, entry.Value, target, physicalRolls);

        IReadOnlyDictionary<int, double> basePower = physicalRolls;
        if (entry.HasValue)
        {
            MagicWindowEntry learned = entry.Value;
            int evaluationLevel = AutoPlayMagicTrainingRules.GetEvaluationLevel(learned, _user.Level);
            // Slaying adds a second roll from the skill's power range to the weapon roll; for
            // example, a weapon roll of 10 to 12 and a fixed power of 5 give 15 to 17.
            if (magic == MagicType.Mir2Slaying || magic == MagicType.Mir3Slaying)
            {
                (int minimum, int maximum) = learned.Definition.GetPowerRange(evaluationLevel);
                IReadOnlyDictionary<int, double> bladeRolls = CreateRollDistribution(minimum, maximum, 0);
                Dictionary<int, double> doublePhysical = new();
                foreach (KeyValuePair<int, double> firstRoll in physicalRolls)
                    foreach (KeyValuePair<int, double> secondRoll in bladeRolls)
                        AddProbability(doublePhysical, checked(firstRoll.Key + secondRoll.Key), firstRoll.Value * secondRoll.Value);
                basePower = Compress(doublePhysical);
            }
            else if (magic == MagicType.Mir2FlamingSword || magic == MagicType.Mir3FlamingSword || magic == MagicType.Mir3DragonRise || (!primary && magic != MagicType.Mir3FlameSplash))
            {
                (int minimum, int maximum) = learned.Definition.GetPowerRange(evaluationLevel);
                // Flaming Sword, Dragon Rise and every secondary hit other than Flame Splash scale
                // the roll by a percentage drawn from the power range; for example, 40 at 150
                // percent gives 60.
                basePower = CombinePercentage(basePower, CreateRollDistribution(minimum, maximum, 0));
            }
        }

        // Flame Splash secondaries skip the branch above and are scaled only here, by the splash
        // power range.
        if (magic == MagicType.Mir3FlameSplash && !primary)
        {
            MagicWindowEntry splash = entry.Value;
            (int splashMinimum, int splashMaximum) = splash.Definition.GetPowerRange(AutoPlayMagicTrainingRules.GetEvaluationLevel(entry.Value, _user.Level));
            basePower = CombinePercentage(basePower, CreateRollDistribution(splashMinimum, splashMaximum, 0));
        }

        // Procs apply only to the retained target, and only when it is a monster.
        if (primary && target is MonsterObject)
            basePower = ApplyAssassinAttackProcs(basePower);

        CombatElement affinity = entry?.Definition.Affinity ?? CombatElement.None;
        // Push-damage monsters take a certain 0, which makes CalculateExpectedAttacksToKill return
        // infinity for them.
        if (target is MonsterObject { RequiresPushDamage: true })
            return new Dictionary<int, double> { [0] = 1d };

        double hitChance;
        IReadOnlyDictionary<int, double> attackPower;
        if (target is MonsterObject { Definition: { Basic: { } definition } })
        {
            hitChance = GetHitChance(_user.Stats[StatType.Accuracy], definition.Stats[StatType.Agility]);
            // Secondary hits of Thrusting and Half Moon skills skip armour; every other hit
            // against a monster has an armour roll subtracted.
            attackPower = !primary
                    && magic is MagicType.Mir2Thrusting or MagicType.Mir2HalfMoon or MagicType.Mir2CrossHalfMoon
                ? basePower
                : ApplyArmour(basePower, definition.Stats);
            attackPower = ApplyPhysicalElements(attackPower, affinity, definition.Stats);
        }
        else if (target is RemotePlayerObject)
        {
            // Players are modelled as always hit with no armour, with only the elemental
            // adjustment applied.
            hitChance = 1d;
            attackPower = ApplyPhysicalElements(basePower, affinity, null);
        }
        else
        {
            // Any other target type gets a 50 percent hit chance and one damage value, which is
            // half the expected power rounded down; for example, an expected 31 gives 15.
            hitChance = 0.5;
            int fallbackValue = Math.Max(0, (int)Math.Floor(GetExpectedValue(basePower) * 0.5));
            attackPower = ApplyPhysicalElements(new Dictionary<int, double> { [fallbackValue] = 1d }, affinity, null);
        }

        // Adds the miss outcome at 0 and, where Slashing Burst can trigger, an outright kill
        // outcome.
        IReadOnlyDictionary<int, double> damage = ApplyHitAndExecution(attackPower, hitChance, target);
        // Trees take 1 damage per successful hit regardless of power, so each outcome collapses to
        // 0 or 1.
        if (target is MonsterObject { Definition.Profile: var targetProfile, Definition.AI: var targetAI }
            && MonsterAIRules.IsTree(targetProfile, targetAI))
            damage = Transform(damage, value => value > 0 ? 1 : 0);
        return Compress(damage);
    }

    /// <summary>
    /// Models Twin Drake Blade and Double Slash as two hits that are added together. The first uses
    /// DamagePercent and gets procs against monsters, armour and Slashing Burst. The second uses
    /// SecondaryDamagePercent for Twin Drake, or the same percent for Double Slash.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetMultiHitDamageDistribution(
        MagicType magic,
        MagicWindowEntry entry,
        RemoteMapObject target,
        IReadOnlyDictionary<int, double> basePower)
    {
        int evaluationLevel = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        int firstPercent = entry.Definition.GetParameter(MagicParameterType.DamagePercent, evaluationLevel);
        int secondPercent = magic == MagicType.Mir2TwinDrakeBlade
            ? entry.Definition.GetParameter(MagicParameterType.SecondaryDamagePercent, evaluationLevel)
            : firstPercent;
        CombatElement affinity = entry.Definition.Affinity;
        IReadOnlyDictionary<int, double> firstRaw = ApplyPercentage(basePower, firstPercent);
        IReadOnlyDictionary<int, double> firstHit = ResolvePhysicalDamage(
            target is MonsterObject ? ApplyAssassinAttackProcs(firstRaw) : firstRaw,
            target,
            affinity,
            ignoreArmour: false,
            canTriggerSlashingBurst: true);
        // The second hit never has monster armour subtracted. ignoreArmour is false only for Twin
        // Drake against a player, and the player branch applies no armour anyway. Slashing Burst
        // can trigger on this hit only for Twin Drake.
        IReadOnlyDictionary<int, double> secondHit = ResolvePhysicalDamage(
            ApplyPercentage(basePower, secondPercent),
            target,
            affinity,
            ignoreArmour: magic != MagicType.Mir2TwinDrakeBlade || target is not RemotePlayerObject,
            canTriggerSlashingBurst: magic == MagicType.Mir2TwinDrakeBlade);
        // The hits are combined as independent draws, so the second hit rolls its own base power
        // rather than reusing the first hit's roll.
        return CombineDamage(firstHit, secondHit);
    }

    /// <summary>
    /// Mixes in the chance that learned proc skills fire. Each learned proc in turn replaces the
    /// distribution with (1 - p) of the current one plus p of the boosted one, so later procs act
    /// on the mixture left by earlier ones.
    /// </summary>
    private IReadOnlyDictionary<int, double> ApplyAssassinAttackProcs(IReadOnlyDictionary<int, double> power)
    {
        MagicType[] procTypes =
        [
            MagicType.Mir2FatalSword, MagicType.Mir2MPEater,
            MagicType.Mir2Hemorrhage, MagicType.Mir3CalamityOfFullMoon
        ];

        foreach (MagicType procType in procTypes)
        {
            if (!_entries.TryGetValue(procType, out MagicWindowEntry entry))
                continue;

            // Every entry in _entries has a learned value, so the null-forgiving read holds.
            LearnedMagic learned = entry.Learned!.Value;
            // Proc parameters are read at the learned level, not at the training evaluation level
            // that other skills use.
            int probabilityParameter = entry.Definition.GetParameter(MagicParameterType.ActivationChanceDenominator, learned.Level);
            int effectivenessParameter = entry.Definition.GetParameter(MagicParameterType.ActivationChanceNumerator, learned.Level);
            // Chance is the numerator over the denominator clamped to 0..1, and a non-positive
            // denominator disables the proc; for example, 1 over 8 gives 0.125.
            double probability = probabilityParameter <= 0 ? 0d : Math.Clamp((double)effectivenessParameter / probabilityParameter, 0d, 1d);
            if (probability <= 0d)
                continue;

            IReadOnlyDictionary<int, double> resolvedRolls;
            // MP Eater raises the whole attack by its DamagePercent; for example, 25 makes 125
            // percent, so 40 becomes 50.
            if (procType == MagicType.Mir2MPEater)
            {
                int percentage = checked(100 + entry.Definition.GetParameter(MagicParameterType.DamagePercent, learned.Level));
                resolvedRolls = ApplyPercentage(power, percentage);
            }
            else
            {
                (int minimum, int maximum) = entry.Definition.GetPowerRange(learned.Level);
                // Other procs add an independent roll from the skill's power range, shaped by
                // Luck, on top of the attack.
                IReadOnlyDictionary<int, double> magicPower = CreateRollDistribution(minimum, maximum, _user.Stats[StatType.Luck]);
                resolvedRolls = CombineDamage(power, magicPower);
            }

            // For example, p of 0.2 on a certain 40 whose resolved roll is a certain 50 gives 40
            // at 0.8 and 50 at 0.2.
            Dictionary<int, double> next = new();
            foreach ((int damage, double weaponProbability) in power)
                AddProbability(next, damage, weaponProbability * (1d - probability));
            foreach ((int resolvedDamage, double resolvedProbability) in resolvedRolls)
                AddProbability(next, resolvedDamage, resolvedProbability * probability);

            power = Compress(next);
        }
        return power;
    }

    /// <summary>
    /// Shared tail for power that is already scaled: push-damage check, hit chance, optional
    /// armour, elements, miss and Slashing Burst outcomes, tree clamp and compression. It matches
    /// the end of GetDamageDistribution but lets callers skip armour, accuracy or Slashing Burst.
    /// </summary>
    private IReadOnlyDictionary<int, double> ResolvePhysicalDamage(IReadOnlyDictionary<int, double> power, RemoteMapObject target, CombatElement magicAffinity, bool ignoreArmour, bool canTriggerSlashingBurst, bool ignoreAccuracy = false)
    {
        if (target is MonsterObject { RequiresPushDamage: true })
            return new Dictionary<int, double> { [0] = 1d };

        double hitChance;
        IReadOnlyDictionary<int, double> elemental;
        if (target is MonsterObject { Definition: { Basic: { } definition } })
        {
            // ignoreAccuracy forces hits on monsters and unknown targets; players always hit.
            hitChance = ignoreAccuracy ? 1d : GetHitChance(_user.Stats[StatType.Accuracy], definition.Stats[StatType.Agility]);
            IReadOnlyDictionary<int, double> armoured = ignoreArmour ? power : ApplyArmour(power, definition.Stats);
            elemental = ApplyPhysicalElements(armoured, magicAffinity, definition.Stats);
        }
        else if (target is RemotePlayerObject)
        {
            hitChance = 1d;
            elemental = ApplyPhysicalElements(power, magicAffinity, null);
        }
        else
        {
            hitChance = ignoreAccuracy ? 1d : 0.5;
            int reduced = Math.Max(0, (int)Math.Floor(GetExpectedValue(power) * 0.5));
            elemental = ApplyPhysicalElements(new Dictionary<int, double> { [reduced] = 1d }, magicAffinity, null);
        }

        IReadOnlyDictionary<int, double> damage = ApplyHitAndExecution(elemental, hitChance, target, canTriggerSlashingBurst);
        if (target is MonsterObject { Definition.Profile: var targetProfile, Definition.AI: var targetAI }
            && MonsterAIRules.IsTree(targetProfile, targetAI))
            damage = Transform(damage, value => value > 0 ? 1 : 0);
        return Compress(damage);
    }

    /// <summary>
    /// Lotus-chain skills use the plain physical roll, scaled by DamagePercent only when the chain
    /// rules class this cast as enhanced, given the active stage read from the user's statuses.
    /// Enhanced casts also ignore accuracy. Procs are applied here for every target type, not just
    /// monsters as on the general path.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetLotusDamageDistribution(MagicType magic, MagicWindowEntry entry, RemoteMapObject target)
    {
        int evaluationLevel = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        int damagePercent = entry.Definition.GetParameter(MagicParameterType.DamagePercent, evaluationLevel);
        IReadOnlyDictionary<int, double> basePower = CreateRollDistribution(_user.Stats[StatType.MinDC], _user.Stats[StatType.MaxDC], _user.Stats[StatType.Luck]);
        MagicType activeStage = LotusChainRules.GetActiveStage(_user.GetStatuses(_timestamp).Select(status => status.SourceMagic));
        LotusChainSelection stage = LotusChainRules.Classify(magic, activeStage);
        IReadOnlyDictionary<int, double> selectedPower = stage.IsEnhanced
            ? Transform(basePower, value => LotusChainRules.ScalePhysicalPower(value, damagePercent))
            : basePower;
        return ResolvePhysicalDamage(
            ApplyAssassinAttackProcs(selectedPower),
            target,
            entry.Definition.Affinity,
            ignoreArmour: false,
            canTriggerSlashingBurst: false,
            ignoreAccuracy: stage.IsEnhanced);
    }

    /// <summary>
    /// Counts eligible targets on the eight tiles around the user, excluding the tile in front. For
    /// example, six candidates give 4/6, about 0.667, and four or fewer give 1.
    /// </summary>
    private double GetFlameSplashSecondarySelectionChance(MapDirection direction)
    {
        Point front = MovementRules.GetOffset(direction);
        int candidateCount = _eligibleTargets.Count(target =>
        {
            int dx = target.FinalLocation.X - _user.Location.X;
            int dy = target.FinalLocation.Y - _user.Location.Y;
            return Math.Max(Math.Abs(dx), Math.Abs(dy)) == 1 && new Point(dx, dy) != front;
        });
        return candidateCount <= 4 ? 1d : 4d / candidateCount;
    }

    /// <summary>
    /// Two hits, each of half the percent-scaled power, against the target.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetBladeStormDamageDistribution(MagicWindowEntry entry, RemoteMapObject target)
    {
        int level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        IReadOnlyDictionary<int, double> physical = CreateRollDistribution(_user.Stats[StatType.MinDC], _user.Stats[StatType.MaxDC], _user.Stats[StatType.Luck]);
        (int minimum, int maximum) = entry.Definition.GetPowerRange(level);
        // Halving uses integer division; for example, 30 at 150 percent gives 45, which halves to
        // 22.
        IReadOnlyDictionary<int, double> halfPercent = Transform(CombinePercentage(physical, CreateRollDistribution(minimum, maximum, 0)), value => value / 2);
        Dictionary<int, double> total = new();
        foreach ((int percentPower, double percentProbability) in halfPercent)
        {
            // Each power value is resolved as a certain value, and that hit outcome is added to
            // itself, so both hits share one power roll but miss and roll armour independently;
            // the result is weighted by that power's probability.
            IReadOnlyDictionary<int, double> hit = ResolvePhysicalDamage(new Dictionary<int, double> { [percentPower] = 1d }, target, entry.Definition.Affinity, ignoreArmour: false, canTriggerSlashingBurst: false);
            foreach ((int damage, double conditionalProbability) in CombineDamage(hit, hit))
                AddProbability(total, damage, percentProbability * conditionalProbability);
        }
        return Compress(total);
    }

    /// <summary>
    /// Percent-scaled physical roll that always hits, with armour and elements applied but no
    /// Slashing Burst.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetSwiftBladeDamageDistribution(MagicWindowEntry entry, RemoteMapObject target)
    {
        int level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        IReadOnlyDictionary<int, double> physical = CreateRollDistribution(_user.Stats[StatType.MinDC], _user.Stats[StatType.MaxDC], _user.Stats[StatType.Luck]);
        (int minimum, int maximum) = entry.Definition.GetPowerRange(level);
        return ResolvePhysicalDamage(CombinePercentage(physical, CreateRollDistribution(minimum, maximum, 0)), target, entry.Definition.Affinity, false, false, ignoreAccuracy: true);
    }

    /// <summary>
    /// Distribution of the sum of two independent damages; for example, 0 or 10 at 0.5 each,
    /// combined with itself, gives 0 at 0.25, 10 at 0.5 and 20 at 0.25. An overflowing sum throws.
    /// </summary>
    private static IReadOnlyDictionary<int, double> CombineDamage(IReadOnlyDictionary<int, double> first, IReadOnlyDictionary<int, double> second)
    {
        Dictionary<int, double> result = new();
        foreach ((int firstDamage, double firstProbability) in first)
            foreach ((int secondDamage, double secondProbability) in second)
                AddProbability(result, checked(firstDamage + secondDamage), firstProbability * secondProbability);
        return Compress(result);
    }

    /// <summary>
    /// Builds the roll from skill coefficients. Targets within Chebyshev distance 2 use the close
    /// coefficient and level multiplier, and others use the far ones. A normal hit is (power +
    /// levelPower) × r / 30 + MinDC for a roll r below MaxDC. A critical uses r equal to MaxDC,
    /// scaled by CriticalDamagePercent.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetBladeAvalancheDamageDistribution(MagicWindowEntry entry, RemoteMapObject target)
    {
        int level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        int maximumDC = Math.Max(0, _user.Stats[StatType.MaxDC]);
        int distance = Math.Max(
            Math.Abs(target.FinalLocation.X - _user.Location.X),
            Math.Abs(target.FinalLocation.Y - _user.Location.Y));
        bool near = distance <= 2;
        int power = entry.Definition.GetParameter(near ? MagicParameterType.CloseDamageCoefficient : MagicParameterType.FarDamageCoefficient, level);
        // The division happens first; for example, level 45 with divisor 10 and multiplier 3 gives
        // 4 × 3 = 12.
        int levelPower = _user.Level / entry.Definition.GetParameter(MagicParameterType.PlayerLevelDivisor, level)
            * entry.Definition.GetParameter(near ? MagicParameterType.CloseLevelMultiplier : MagicParameterType.FarLevelMultiplier, level);
        int minimumDC = _user.Stats[StatType.MinDC];
        int criticalPercent = entry.Definition.GetParameter(MagicParameterType.CriticalDamagePercent, level);
        int criticalDivisor = entry.Definition.GetParameter(MagicParameterType.CriticalChanceDenominator, level);
        // Critical chance is (numerator + Luck) / denominator, clamped to 0..1; for example, (5 +
        // 2) / 100 gives 0.07.
        double criticalChance = Math.Clamp(
            (entry.Definition.GetParameter(MagicParameterType.CriticalChanceNumerator, level) + _user.Stats[StatType.Luck]) / (double)criticalDivisor,
            0d,
            1d);

        Dictionary<int, double> rolls = new();
        // For example, with power plus levelPower 42, MaxDC 60, MinDC 5 and CriticalDamagePercent
        // 150: 42 × 60 / 30 + 5 = 89, and 89 × 150 / 100 = 133.
        int criticalDamage = checked((int)((long)Math.Max(0, (power + levelPower) * maximumDC / 30 + minimumDC) * criticalPercent / 100L));
        AddProbability(rolls, criticalDamage, criticalChance);
        // With MaxDC 0, the only normal outcome is MinDC floored at 0.
        if (maximumDC == 0)
        {
            AddProbability(rolls, Math.Max(0, minimumDC), 1d - criticalChance);
        }
        else
        {
            int sampleCount = Math.Min(maximumDC, MaximumRollSupport);
            for (int sample = 0; sample < sampleCount; sample++)
            {
                // Up to 32 rolls enumerate 0 to MaxDC - 1 exactly. Beyond that the rolls are the
                // midpoints of equal slices; for example, MaxDC 64 gives rolls 1, 3, ..., 63.
                int roll = maximumDC == sampleCount
                    ? sample
                    : (int)Math.Min(maximumDC - 1L, (sample * 2L + 1L) * maximumDC / (sampleCount * 2L));
                AddProbability(rolls, Math.Max(0, (power + levelPower) * roll / 30 + minimumDC), (1d - criticalChance) / sampleCount);
            }
        }

        // The rolls then go through armour, elements, hit chance and Slashing Burst like a normal
        // attack.
        return ResolvePhysicalDamage(rolls, target, entry.Definition.Affinity, ignoreArmour: false, canTriggerSlashingBurst: true);
    }

    /// <summary>
    /// Applies the elemental rule to each value; targetStats is null for players and unknown
    /// targets.
    /// </summary>
    private IReadOnlyDictionary<int, double> ApplyPhysicalElements(IReadOnlyDictionary<int, double> damage, CombatElement magicAffinity, Stats? targetStats)
        => Transform(damage, value => AutoPlayElementalDamage.ApplyPhysical(value, magicAffinity, _statsAffinity, _user.Stats, targetStats));

    /// <summary>
    /// Turns attack values into outcomes. The miss chance 1 - hitChance goes to 0. For non-boss
    /// monsters with known health, Slashing Burst diverts part of each hit to a damage equal to
    /// current health, which counts as an outright kill.
    /// </summary>
    private IReadOnlyDictionary<int, double> ApplyHitAndExecution(IReadOnlyDictionary<int, double> damage, double hitChance, RemoteMapObject target, bool canTriggerSlashingBurst = true)
    {
        Dictionary<int, double> result = new();
        AddProbability(result, 0, 1d - hitChance);
        foreach ((int value, double probability) in damage)
        {
            int hittingDamage = value;
            double hittingProbability = probability * hitChance;
            // For example, with hitChance 0.8, burst 0.1 and a value of 30 at 0.5: 0.04 moves to
            // current health and 0.36 stays at 30.
            if (canTriggerSlashingBurst && _slashingBurstChance > 0d && target is MonsterObject { Definition: { Basic: { } definition }, } monster
                && (definition.Flags & MonsterFlags.Boss) == 0 && monster.TryGetKnownHealth(out int currentHealth, out _))
            {
                AddProbability(result, currentHealth, hittingProbability * _slashingBurstChance);
                hittingProbability *= 1d - _slashingBurstChance;
            }

            AddProbability(result, hittingDamage, hittingProbability);
        }
        // Not compressed here; each caller compresses after the tree clamp.
        return result;
    }

    private double GetExpectedAttacksToKill(RemoteMapObject target, IReadOnlyDictionary<int, double> damage, int intervalMilliseconds)
    {
        // Health is known only for monsters, so the casts below hold.
        if (!TryGetFiniteCombatHealth(target, out int health, out int maximumHealth))
            return double.PositiveInfinity;

        return GetExpectedAttacksToKill(health, maximumHealth, ((MonsterObject)target).Definition, ((MonsterObject)target).GetNaturalRegenerationBlockedMilliseconds(_timestamp), damage, intervalMilliseconds);
    }

    private double GetExpectedAttacksToKill(int health, int maximumHealth, SubscribedMonsterDefinition definition, int regenerationBlockedMilliseconds, IReadOnlyDictionary<int, double> damage, int intervalMilliseconds)
    {
        double expectedAttacks = CalculateExpectedAttacksToKill(health, damage);
        if (CanRegenerate(definition))
        {
            double expectedDamage = GetExpectedValue(damage);
            // The regeneration value for maximumHealth is scaled by interval / 8000; for example,
            // 10 over a 1000 ms interval gives 1.25. AdjustActionCount then adds the extra
            // attacks.
            double regenerationPerSecond = CombatRules.GetNaturalHealthRegeneration(maximumHealth) * intervalMilliseconds / 8_000d;
            expectedAttacks = NaturalRegenerationEstimate.AdjustActionCount(expectedAttacks, expectedDamage, regenerationPerSecond, intervalMilliseconds, regenerationBlockedMilliseconds);
        }
        return expectedAttacks;
    }

    /// <summary>
    /// Expected attacks when initialDamage opens and repeatedDamage follows: 1 for the opening
    /// plus, for each opening outcome below health, its probability times the repeated attacks
    /// needed on what remains. For example, with health 100 and an opening of 0 at 0.2, 60 at 0.5
    /// and 100 at 0.3, the total is 1 + 0.2·E(100) + 0.5·E(40). The regeneration block is shortened
    /// by one attack interval.
    /// </summary>
    private double GetExpectedAttacksAfterInitialHit(int health, int maximumHealth, SubscribedMonsterDefinition definition, int regenerationBlockedMilliseconds, IReadOnlyDictionary<int, double> initialDamage, IReadOnlyDictionary<int, double> repeatedDamage)
    {
        double remaining = 0d;
        foreach ((int initialHit, double probability) in initialDamage)
            if (initialHit < health)
                remaining += probability * GetExpectedAttacksToKill(Math.Max(1, health - Math.Max(0, initialHit)), maximumHealth, definition, Math.Max(0, regenerationBlockedMilliseconds - _user.GetCurrentAttackIntervalMilliseconds(_timestamp)), repeatedDamage, _user.GetCurrentAttackIntervalMilliseconds(_timestamp));
        return 1d + remaining;
    }

    /// <summary>
    /// Expected damage that actually counts, with each value capped at current health; 50 against
    /// 30 health counts as 30. For regenerating monsters it subtracts regeneration over the
    /// unblocked part of the interval, weighted by the chance of not killing, with a floor of 0.
    /// When health is unknown, it is the raw expected damage.
    /// </summary>
    private double GetExpectedUsefulReturn(RemoteMapObject target, IReadOnlyDictionary<int, double> damage, int intervalMilliseconds)
    {
        if (!TryGetFiniteCombatHealth(target, out int health, out int maximumHealth))
            return GetExpectedValue(damage);

        double raw = damage.Sum(value => value.Value * Math.Min(health, value.Key));
        if (!CanRegenerate(((MonsterObject)target).Definition))
            return raw;

        double killProbability = damage.Where(value => value.Key >= health).Sum(value => value.Value);
        double regenerationPerSecond = CombatRules.GetNaturalHealthRegeneration(maximumHealth) * Math.Max(0, intervalMilliseconds - ((MonsterObject)target).GetNaturalRegenerationBlockedMilliseconds(_timestamp)) / 8_000d;
        return Math.Max(0d, raw - (1d - killProbability) * regenerationPerSecond);
    }

    /// <summary>
    /// The two area skills are judged over a fixed 1800 ms; everything else uses the user's current
    /// attack interval.
    /// </summary>
    private int GetOutcomeIntervalMilliseconds(MagicType magic)
        => magic is MagicType.Mir2BladeAvalanche or MagicType.Mir3SwiftBlade ? 1800
            : _user.GetCurrentAttackIntervalMilliseconds(_timestamp);

    private static double GetKillChance(RemoteMapObject target, IReadOnlyDictionary<int, double> damage)
    {
        // Unknown health gives 0, so players and unknown targets never count as certain kills.
        if (!TryGetFiniteCombatHealth(target, out int health, out _))
            return 0d;

        return damage.Where(value => value.Key >= health).Sum(value => value.Value);
    }

    /// <summary>
    /// Usable when mana covers the cost at the learned level and the magic is not on cooldown.
    /// </summary>
    private bool CanUse(MagicWindowEntry entry)
    {
        LearnedMagic learned = entry.Learned!.Value;
        return _user.Mana >= entry.Definition.GetManaCost(learned.Level)
            && !_user.IsMagicOnCooldown(entry.Definition.Type, _timestamp, true);
    }

    /// <summary>
    /// Chance is taken at the learned level and is 0 when Slashing Burst is not learned or its
    /// denominator is non-positive; for example, 3 over 20 gives 0.15.
    /// </summary>
    private double GetSlashingBurstChance()
    {
        if (!_entries.TryGetValue(MagicType.Mir2SlashingBurst, out MagicWindowEntry entry))
            return 0d;

        int level = entry.Learned!.Value.Level;
        int denominator = entry.Definition.GetParameter(MagicParameterType.ActivationChanceDenominator, level);
        int numerator = entry.Definition.GetParameter(MagicParameterType.ActivationChanceNumerator, level);
        return denominator <= 0 ? 0d : Math.Clamp(numerator / (double)denominator, 0d, 1d);
    }

    /// <summary>
    /// Only monsters can report finite health; any other target reports false with both outputs set
    /// to 0.
    /// </summary>
    private static bool TryGetFiniteCombatHealth(RemoteMapObject target, out int health, out int maximumHealth)
    {
        if (target is MonsterObject monster)
        {
            return monster.TryGetFiniteCombatHealth(out health, out maximumHealth);
        }

        health = maximumHealth = 0;
        return false;
    }

    /// <summary>
    /// Tiles hit by magic from origin. Thrusting reaches the front tile and the tile two ahead.
    /// Half Moon variants and Dragon Rise cover the front tile and the neighbours at one turn
    /// either side plus two turns clockwise. Cross Half Moon, Destructive Surge and Flame Splash
    /// cover all eight neighbours. Every other magic covers only the front tile.
    /// </summary>
    private static IReadOnlySet<Point> GetFootprint(Point origin, MapDirection direction, MagicType magic)
    {
        Point front = MovementRules.GetOffset(direction);
        IEnumerable<Point> areaOffsets = magic switch
        {
            MagicType.Mir2BladeAvalanche => GetBladeAvalancheOffsets(direction),
            MagicType.Mir2Thrusting or MagicType.Mir3Thrusting =>
            [
                front,
                new(front.X * 2, front.Y * 2)
            ],
            MagicType.Mir2HalfMoon or MagicType.Mir3HalfMoon or MagicType.Mir3DragonRise =>
            [
                front,
                MovementRules.GetOffset(Rotate(direction, -1)),
                MovementRules.GetOffset(Rotate(direction, 1)),
                MovementRules.GetOffset(Rotate(direction, 2))
            ],
            MagicType.Mir2CrossHalfMoon or MagicType.Mir3DestructiveSurge =>
                Enum.GetValues<MapDirection>().Select(MovementRules.GetOffset),
            MagicType.Mir3FlameSplash =>
                Enum.GetValues<MapDirection>().Select(MovementRules.GetOffset),
            _ => [front]
        };
        return areaOffsets.Select(offset => new Point(origin.X + offset.X, origin.Y + offset.Y)).ToHashSet();
    }

    /// <summary>
    /// A 3 by 3 square centred two tiles ahead.
    /// </summary>
    private static IEnumerable<Point> GetBladeAvalancheOffsets(MapDirection direction)
    {
        Point front = MovementRules.GetOffset(direction);
        Point centre = new(front.X * 2, front.Y * 2);
        for (int y = centre.Y - 1; y <= centre.Y + 1; y++)
            for (int x = centre.X - 1; x <= centre.X + 1; x++)
                yield return new(x, y);

        // Directions with an odd byte value also get two-tile lines toward the neighbours one turn
        // either side.
        if ((byte)direction % 2 == 0)
            yield break;
        foreach (int turn in (int[])[-1, 1])
        {
            Point side = MovementRules.GetOffset(Rotate(direction, turn));
            for (int distance = 1; distance <= 2; distance++)
                yield return new(side.X * distance, side.Y * distance);
        }
    }

    /// <summary>
    /// Subtracts an independent armour roll with a floor of 0; for example, an attack of 20 against
    /// MinAC 5 and MaxAC 7 gives 15, 14 and 13 with a third each.
    /// </summary>
    private static IReadOnlyDictionary<int, double> ApplyArmour(IReadOnlyDictionary<int, double> power, Stats targetStats)
    {
        IReadOnlyDictionary<int, double> defenceRolls = CreateRollDistribution(targetStats[StatType.MinAC], targetStats[StatType.MaxAC], 0);
        Dictionary<int, double> result = new();
        foreach ((int attackValue, double attackProbability) in power)
            foreach ((int defence, double defenceProbability) in defenceRolls)
                AddProbability(result, Math.Max(0, attackValue - defence), attackProbability * defenceProbability);

        return Compress(result);
    }

    /// <summary>
    /// Truncating percentage through a long; for example, 57 at 130 percent gives 7410 / 100 = 74.
    /// A result that does not fit an int throws.
    /// </summary>
    private static IReadOnlyDictionary<int, double> ApplyPercentage(IReadOnlyDictionary<int, double> values, int percent)
        => Transform(values, value => checked((int)((long)value * percent / 100)));

    /// <summary>
    /// Every value is scaled by every percentage, weighted by the product of their probabilities.
    /// </summary>
    private static IReadOnlyDictionary<int, double> CombinePercentage(IReadOnlyDictionary<int, double> values, IReadOnlyDictionary<int, double> percentages)
    {
        Dictionary<int, double> result = new();
        foreach ((int value, double valueProbability) in values)
            foreach ((int percent, double percentProbability) in percentages)
                AddProbability(result, checked((int)((long)value * percent / 100)), valueProbability * percentProbability);
        return Compress(result);
    }

    /// <summary>
    /// Roll distribution over minimum..maximum, floored at 0; an empty or single-value range gives
    /// a certain minimum.
    /// </summary>
    private static IReadOnlyDictionary<int, double> CreateRollDistribution(int minimum, int maximum, int luck)
    {
        minimum = Math.Max(0, minimum);
        if (minimum >= maximum)
            return new Dictionary<int, double> { [minimum] = 1d };

        Dictionary<int, double> distribution = new();
        // Negative luck moves |luck| / 10, capped at 1, onto the minimum. Positive luck moves 1 /
        // (10 - luck) onto the maximum, or all of it at 10 or more. For example, luck 2 puts 0.125
        // on the maximum, and luck -3 puts 0.3 on the minimum.
        double negativeLuckProbability = luck < 0 ? Math.Min(10, -luck) / 10d : 0d;
        double positiveLuckProbability = luck > 0 ? (luck >= 10 ? 1d : 1d / (10 - luck)) : 0d;
        double sampledProbability = 1d - negativeLuckProbability - positiveLuckProbability;
        AddProbability(distribution, minimum, negativeLuckProbability);
        AddProbability(distribution, maximum, positiveLuckProbability);

        long range = (long)maximum - minimum + 1;
        int sampleCount = (int)Math.Min(range, MaximumRollSupport);
        for (int sample = 0; sample < sampleCount; sample++)
        {
            // Wide ranges take midpoints of equal slices; for example, a range of 0 to 99 gives 32
            // values at (2k + 1) × 100 / 64, namely 1, 4, ..., 98.
            int value = range == sampleCount
                ? minimum + sample
                : checked(minimum + (int)Math.Min(range - 1, ((sample * 2L + 1L) * range) / (sampleCount * 2L)));
            AddProbability(distribution, value, sampledProbability / sampleCount);
        }
        return distribution;
    }

    /// <summary>
    /// Maps each value and merges those that land on the same result, adding their probabilities.
    /// </summary>
    private static IReadOnlyDictionary<int, double> Transform(IReadOnlyDictionary<int, double> values, Func<int, int> transform)
    {
        Dictionary<int, double> result = new();
        foreach ((int value, double probability) in values)
            AddProbability(result, transform(value), probability);

        return result;
    }

    /// <summary>
    /// Leaves small distributions untouched. Larger ones are sorted and grouped into equal runs;
    /// for example, 200 keys give runs of 3 and 67 merged values.
    /// </summary>
    private static IReadOnlyDictionary<int, double> Compress(IReadOnlyDictionary<int, double> values)
    {
        if (values.Count <= MaximumDistributionSupport)
            return values;

        KeyValuePair<int, double>[] ordered = values.OrderBy(value => value.Key).ToArray();
        Dictionary<int, double> result = new();
        for (int start = 0; start < ordered.Length;)
        {
            int end = Math.Min(ordered.Length, start + (int)Math.Ceiling(ordered.Length / (double)MaximumDistributionSupport));
            double probability = 0;
            double weightedValue = 0;
            for (int index = start; index < end; index++)
            {
                probability += ordered[index].Value;
                weightedValue += ordered[index].Key * ordered[index].Value;
            }

            // Each run becomes its probability-weighted mean, rounded; a run with no probability
            // keeps its first key.
            int representative = probability <= 0 ? ordered[start].Key : (int)Math.Round(weightedValue / probability);
            AddProbability(result, representative, probability);
            start = end;
        }

        return result;
    }

    /// <summary>
    /// Solves E(r) = (1 + Σ p(d) E(max(0, r - d))) / (1 - pMiss) for r from 1 up to health, with
    /// E(0) = 0. For example, with health 10 and damage of 0 or 10 at 0.5 each, every E(r) equals
    /// 2.
    /// </summary>
    private static double CalculateExpectedAttacksToKill(int health, IReadOnlyDictionary<int, double> damage)
    {
        double missProbability = damage.Where(value => value.Key <= 0).Sum(value => value.Value);
        double continuationProbability = 1 - missProbability;
        // When nearly every outcome is zero damage, the target is treated as unkillable.
        if (continuationProbability <= 0.000_001)
            return double.PositiveInfinity;

        if (health > MaximumExactTimeToKillHealth)
        {
            double expectedDamage = GetExpectedValue(damage);
            return Math.Max(1d, health / Math.Max(0.000_001, expectedDamage));
        }
        double[] probabilities = new double[health + 1];
        for (int remaining = 1; remaining <= health; remaining++)
        {
            double future = 0;
            foreach ((int damageValue, double probability) in damage)
                if (damageValue > 0)
                    future += probability * probabilities[Math.Max(0, remaining - damageValue)];
            probabilities[remaining] = (1d + future) / continuationProbability;
        }

        return probabilities[health];
    }

    private static double GetExpectedValue(IReadOnlyDictionary<int, double> values)
        => values.Sum(value => value.Key * value.Value);

    /// <summary>
    /// Ratio of accuracy to agility clamped to 0..1; for example, 15 against 20 gives 0.75. Zero
    /// agility means a certain hit for positive accuracy, and otherwise none.
    /// </summary>
    internal static double GetHitChance(int accuracy, int agility)
    {
        agility = Math.Max(0, agility);
        if (agility == 0)
            return accuracy > 0 ? 1 : 0;

        return Math.Clamp(accuracy / (double)agility, 0d, 1d);
    }

    /// <summary>
    /// Orders attack decisions by fewer expected attacks, with a 0.001 tolerance. Infinite counts
    /// compare as equal because neither tolerance test holds for them. Ties go to higher collateral
    /// return, then to a decision that can train, then to lower mana, then to the lower enum value.
    /// </summary>
    private static bool IsBetter(WarriorAttackDecision candidate, WarriorAttackDecision selected)
    {
        if (candidate.PrimaryExpectedAttacks + 0.001 < selected.PrimaryExpectedAttacks)
            return true;
        if (candidate.PrimaryExpectedAttacks > selected.PrimaryExpectedAttacks + 0.001)
            return false;

        // Only when both counts are infinite do higher expected damage and then higher minimum
        // damage on a hit decide; finite ties skip straight to collateral.
        if (!double.IsFinite(candidate.PrimaryExpectedAttacks) && !double.IsFinite(selected.PrimaryExpectedAttacks))
        {
            if (Math.Abs(candidate.PrimaryExpectedDamage - selected.PrimaryExpectedDamage) > 0.001)
                return candidate.PrimaryExpectedDamage > selected.PrimaryExpectedDamage;
            if (candidate.PrimaryMinimumOnHitDamage != selected.PrimaryMinimumOnHitDamage)
                return candidate.PrimaryMinimumOnHitDamage > selected.PrimaryMinimumOnHitDamage;
        }
        if (candidate.CollateralExpectedReturn > selected.CollateralExpectedReturn + 0.001)
            return true;
        if (candidate.CollateralExpectedReturn + 0.001 < selected.CollateralExpectedReturn)
            return false;

        if (candidate.CanTrain != selected.CanTrain)
            return candidate.CanTrain;
        return candidate.ManaCost < selected.ManaCost
            || candidate.ManaCost == selected.ManaCost && candidate.Magic < selected.Magic;
    }

    /// <summary>
    /// With known health and at least one finite count, the charge must finish in at least 0.001
    /// fewer expected attacks. Otherwise its one-hit expected damage must exceed the baseline's by
    /// more than 0.001.
    /// </summary>
    private static bool ImprovesBaseline(WarriorChargeDecision candidate, bool healthKnown, double baselineExpectedDamage)
    {
        if (healthKnown && (double.IsFinite(candidate.BaselineExpectedAttacks) || double.IsFinite(candidate.ChargedExpectedAttacks)))
            return candidate.ChargedExpectedAttacks + 0.001 < candidate.BaselineExpectedAttacks;

        return candidate.PrimaryExpectedDamage > baselineExpectedDamage + 0.001;
    }

    private static bool IsBetter(WarriorChargeDecision candidate, WarriorChargeDecision selected)
    {
        // Prefer the lowest expected number of hits; when both counts are unknown, compare single-hit damage.
        if (candidate.ChargedExpectedAttacks + 0.001 < selected.ChargedExpectedAttacks)
            return true;
        if (candidate.ChargedExpectedAttacks > selected.ChargedExpectedAttacks + 0.001)
            return false;
        if (!double.IsFinite(candidate.ChargedExpectedAttacks)
            && !double.IsFinite(selected.ChargedExpectedAttacks)
            && Math.Abs(candidate.PrimaryExpectedDamage - selected.PrimaryExpectedDamage) > 0.001)
            return candidate.PrimaryExpectedDamage > selected.PrimaryExpectedDamage;
        if (candidate.CollateralExpectedReturn > selected.CollateralExpectedReturn + 0.001)
            return true;
        if (candidate.CollateralExpectedReturn + 0.001 < selected.CollateralExpectedReturn)
            return false;
        if (candidate.CanTrain != selected.CanTrain)
            return candidate.CanTrain;

        // After the collateral and training ties, Mir3 charges prefer the later entry in
        // AttackPriority, while Mir2 charges prefer lower mana and then the earlier entry.
        if (MagicTypeRules.GetProfile(candidate.Magic) == MirProfile.Mir3)
            return GetChargePriority(candidate.Magic) > GetChargePriority(selected.Magic);
        return candidate.ManaCost != selected.ManaCost
            ? candidate.ManaCost < selected.ManaCost
            : GetChargePriority(candidate.Magic) < GetChargePriority(selected.Magic);
    }

    /// <summary>
    /// Position in MagicChargeRules.AttackPriority, or int.MaxValue for a magic not listed there.
    /// </summary>
    private static int GetChargePriority(MagicType magic)
    {
        for (int index = 0; index < MagicChargeRules.AttackPriority.Count; index++)
            if (MagicChargeRules.AttackPriority[index] == magic)
                return index;

        return int.MaxValue;
    }

    /// <summary>
    /// Trees and trainers are treated as never regenerating.
    /// </summary>
    private static bool CanRegenerate(SubscribedMonsterDefinition definition)
        => !MonsterAIRules.IsTree(definition.Profile, definition.AI) && !MonsterAIRules.IsTrainer(definition.Profile, definition.AI);

    /// <summary>
    /// Wraps around eight directions; for example, direction 0 rotated by -1 gives 7.
    /// </summary>
    private static MapDirection Rotate(MapDirection direction, int amount)
        => (MapDirection)(((byte)direction + amount + 8) % 8);

    /// <summary>
    /// Non-positive probabilities create no key. Zero luck or a certain hit therefore leaves no
    /// zero-weight entries to inflate counts before Compress.
    /// </summary>
    private static void AddProbability(IDictionary<int, double> values, int value, double probability)
    {
        if (probability <= 0d)
            return;

        values.TryGetValue(value, out double current);
        values[value] = current + probability;
    }
}
