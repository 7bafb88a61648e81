/*
 * Ranks a wizard's damage spells against nearby monsters and proposes a cast (magic, aim point,
 * direction) for an automatic play loop. The constructor takes one snapshot of the user, the map
 * callbacks and the nearest eligible monsters. SelectBestDamage walks each supported spell,
 * CreateCandidates builds aim options per spell kind, and EvaluateCandidate sums per-target
 * results. Those results come from discrete damage distributions (damage value to probability)
 * built by roll, convolution, armour and occupancy helpers, and IsBetter orders the resulting
 * decisions. SelectHazard separately projects monster movement to score ground hazards, and
 * SelectCloseAreaSwarmCast reads the per-type bests left by the last SelectBestDamage call.
 * Instance caches keyed by magic id and target id are shared across all these calls for the life
 * of one selector.
 */
using System.Drawing;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed class WizardAutoPlaySelector
{
    /// <summary>
    /// Caps the stored target list; GetTargetsIncluding keeps the retained target plus at most 31
    /// others, so every candidate sees at most 32 monsters.
    /// </summary>
    private const int MaximumTargets = 32;
    /// <summary>
    /// Caps how many hazard centres SelectHazard tries per call, taken nearest to the user first.
    /// </summary>
    private const int MaximumCentres = 32;
    /// <summary>
    /// Caps the area centres tried for immediate area spells in CreateCandidates; the staged Mir2
    /// area spells use 96 / 3 = 32 instead.
    /// </summary>
    private const int MaximumDamageCentres = 96;
    /// <summary>
    /// Compress merges distributions with more entries than this down to at most this many, which
    /// bounds the cost of every later Convolve.
    /// </summary>
    private const int MaximumDistributionSupport = 96;
    /// <summary>
    /// Upper bound on the buckets CreateRollDistribution uses for the uniform part of a roll, so a
    /// wide power range still yields at most 32 values.
    /// </summary>
    private const int MaximumRollSupport = 32;
    /// <summary>
    /// Above this health CalculateExpectedCastsToKill switches from its per-health-point table to a
    /// mean-based estimate, so the table never exceeds 20001 entries.
    /// </summary>
    private const int MaximumExactTimeToKillHealth = 20000;
    /// <summary>
    /// Used well beyond fire walls: it is the first hazard tick time, the base of projectile impact
    /// times, the default impact time and the first-cast time of both undead spells.
    /// </summary>
    private const int FireWallEffectDelayMilliseconds = 500;
    /// <summary>
    /// A hazard only counts for a monster whose first projected tick inside the footprint falls at
    /// or before this time.
    /// </summary>
    private const int MaximumFireWallFirstReturnMilliseconds = 3000;
    /// <summary>
    /// CreateApproach projects at most this many movement steps toward the user before it stops.
    /// </summary>
    private const int MaximumProjectedApproachSteps = 6;

    /// <summary>
    /// Mir2 spells aimed at a single object: they get one candidate on the retained target and use
    /// GetObjectTargetRetentionProbability for occupancy.
    /// </summary>
    private static readonly MagicType[] Mir2ObjectDamageMagics =
    [
        MagicType.Mir2FireBall,
        MagicType.Mir2GreatFireBall,
        MagicType.Mir2ThunderBolt,
        MagicType.Mir2FrostCrunch,
        MagicType.Mir2FlameDisruptor
    ];

    /// <summary>
    /// Besides single-object aiming, this list decides which Mir3 spells EstimateBestTimeToKill and
    /// CanGuaranteeOneCastKill consider at all.
    /// </summary>
    private static readonly MagicType[] Mir3ObjectDamageMagics =
    [
        MagicType.Mir3FireBall,
        MagicType.Mir3LightningBall,
        MagicType.Mir3IceBolt,
        MagicType.Mir3GustBlast,
        MagicType.Mir3AdamantineFireBall,
        MagicType.Mir3ThunderBolt,
        MagicType.Mir3IceBlades,
        MagicType.Mir3Cyclone
    ];

    /// <summary>
    /// Line spells cast from the user's own cell; their cells come from GetMir3DirectionalCells,
    /// and a target must be aligned and 1 to 8 cells away.
    /// </summary>
    private static readonly MagicType[] Mir3DirectionalDamageMagics =
    [
        MagicType.Mir3ScortchedEarth,
        MagicType.Mir3LightningBeam,
        MagicType.Mir3FrozenEarth,
        MagicType.Mir3BlowEarth,
        MagicType.Mir3GreaterFrozenEarth
    ];

    /// <summary>
    /// Spells aimed at a ground cell with radius 1; ChainLightning (radius 4) and MeteorShower
    /// (radius 3) share the same centre search in CreateCandidates.
    /// </summary>
    private static readonly MagicType[] Mir3TargetAreaDamageMagics =
    [
        MagicType.Mir3LightningWave,
        MagicType.Mir3FireStorm,
        MagicType.Mir3IceStorm,
        MagicType.Mir3DragonTornado
    ];

    /// <summary>
    /// Union of both single-object lists; membership means a 10-cell range and object-style
    /// retention in GetTargetEvaluation.
    /// </summary>
    private static readonly HashSet<MagicType> ObjectDamageMagics = new(
        Mir2ObjectDamageMagics.Concat(Mir3ObjectDamageMagics));

    /// <summary>
    /// Whitelist of damage spells this selector can score; IsSupportedDamageMagic also checks the
    /// spell's profile, so a spell from the other profile is ignored even if listed. Mir2FireWall
    /// and Mir3Tempest are not in it and are scored only through SelectHazard.
    /// </summary>
    private static readonly HashSet<MagicType> SupportedDamageMagics = new(
        Mir2ObjectDamageMagics
            .Concat([MagicType.Mir2HellFire, MagicType.Mir2Lightning, MagicType.Mir2FireBang, MagicType.Mir2IceStorm, MagicType.Mir2ThunderStorm, MagicType.Mir2FlameField, MagicType.Mir2Blizzard, MagicType.Mir2MeteorStrike, MagicType.Mir2TurnUndead])
            .Concat(Mir3ObjectDamageMagics)
            .Concat(Mir3DirectionalDamageMagics)
            .Concat(Mir3TargetAreaDamageMagics)
            .Concat([MagicType.Mir3ExpelUndead, MagicType.Mir3ChainLightning, MagicType.Mir3MeteorShower, MagicType.Mir3ThunderStrike]));

    private readonly UserObject _user;
    private readonly MirProfile _profile;
    private readonly CombatElement _statsAffinity;
    /// <summary>
    /// Reference time for all monster timing queries (cold time, regeneration block); every
    /// millisecond figure below is an offset from this snapshot.
    /// </summary>
    private readonly long _timestamp;
    /// <summary>
    /// Filtered, distance-ordered targets built once in the constructor; the retained target may be
    /// absent and is added back by GetTargetsIncluding.
    /// </summary>
    private readonly MonsterObject[] _targets;
    /// <summary>
    /// Percentage bonus that GetMagicControl adds on top of the MinMC and MaxMC stats before any
    /// roll is built.
    /// </summary>
    private readonly int _magicControlPercent;
    /// <summary>
    /// Keyed by magic definition id only, which holds because the user, level and stats are fixed
    /// for the selector's lifetime.
    /// </summary>
    private readonly Dictionary<long, IReadOnlyDictionary<int, double>> _powerDistributions = [];
    /// <summary>
    /// Base damage per magic and target; only the 100 percent, zero chain distance case is stored,
    /// since scaled or falloff variants differ per call.
    /// </summary>
    private readonly Dictionary<(long Magic, long Target), IReadOnlyDictionary<int, double>> _damageDistributions = [];
    /// <summary>
    /// Expected casts per magic and target, filled by GetExpectedCastsToKill and keyed only by
    /// magic id and target id.
    /// </summary>
    private readonly Dictionary<(long Magic, long Target), double> _expectedCastCounts = [];
    /// <summary>
    /// Staged results also depend on the aim centre, so the key carries the four per-impact
    /// occupancy probabilities quantized to thousandths; similar probabilities from different
    /// centres share an entry.
    /// </summary>
    private readonly Dictionary<(long Magic, long Target, int Primary, int Primary2, int Primary3, int Primary4), TargetEvaluation> _stagedTargetEvaluations = [];
    /// <summary>
    /// Per-object evaluations that do not depend on an aim point, reused by EvaluateCandidate,
    /// EstimateBestTimeToKill and CanGuaranteeOneCastKill.
    /// </summary>
    private readonly Dictionary<(long Magic, long Target), TargetEvaluation> _targetEvaluations = [];
    private readonly IMapCellSource _map;
    private readonly Func<Point, bool> _isPortal;
    private readonly Func<MonsterObject, Point, bool> _isProjectionCellAvailable;
    private readonly TryGetPursuitTargetLocation _tryGetPursuitTargetLocation;
    /// <summary>
    /// Best decision per magic type from the last SelectBestDamage, including candidates that were
    /// not eligible; SelectCloseAreaSwarmCast reads it.
    /// </summary>
    private readonly Dictionary<MagicType, WizardCastDecision> _bestDiagnosticCandidates = [];

    /// <summary>
    /// Both counters are reset at the start of each SelectBestDamage call and only describe that
    /// call.
    /// </summary>
    public int EvaluatedCandidateCount { get; private set; }
    public int EligibleCandidateCount { get; private set; }
    /// <summary>
    /// Builds a new array on each access, ordered by magic type so the output is stable across
    /// dictionary order.
    /// </summary>
    public IReadOnlyList<WizardCastDecision> BestDiagnosticCandidates
        => _bestDiagnosticCandidates.OrderBy(static entry => entry.Key).Select(static entry => entry.Value).ToArray();

    /// <summary>
    /// Targets are filtered here once: dead, push-damage-only and ineligible monsters are dropped,
    /// then the rest is ordered by Chebyshev distance from the user with object id breaking ties,
    /// so equal-distance monsters always come out in the same order before the 32-target cap.
    /// </summary>
    public WizardAutoPlaySelector(
        UserObject user,
        CombatElement statsAffinity,
        long timestamp,
        IEnumerable<MonsterObject> targets,
        Func<MonsterObject, bool> isEligible,
        TryGetPursuitTargetLocation tryGetPursuitTargetLocation,
        IMapCellSource map,
        Func<Point, bool> isPortal,
        Func<MonsterObject, Point, bool> isProjectionCellAvailable,
        int magicControlPercent = 0)
    {
        _user = user;
        _profile = user.Appearance.Profile;
        _statsAffinity = statsAffinity;
        _timestamp = timestamp;
        _magicControlPercent = magicControlPercent;
        _targets = targets
            .Where(target => !target.IsDead && !target.RequiresPushDamage && isEligible(target))
            .OrderBy(target => GetDistance(user.Location, target.FinalLocation))
            .ThenBy(target => target.ObjectId)
            .Take(MaximumTargets)
            .ToArray();
        _map = map;
        _isPortal = isPortal;
        _isProjectionCellAvailable = isProjectionCellAvailable;
        _tryGetPursuitTargetLocation = tryGetPursuitTargetLocation;
    }

    /// <summary>
    /// Returns true only when at least one auto-use ThunderStorm or FlameField is learned and no
    /// other auto-use Mir2 supported damage spell is. Unlearned or non-auto entries are skipped,
    /// Mir3 entries fail the Mir2 check and are ignored, and an empty list gives false.
    /// </summary>
    public static bool HasOnlyCloseRangeAutoDamage(IReadOnlyList<MagicWindowEntry> entries)
    {
        var hasCloseRangeDamage = false;
        foreach (var entry in entries)
        {
            if (entry.Learned is not { AutoUse: true })
                continue;

            if (entry.Definition.Type is MagicType.Mir2ThunderStorm or MagicType.Mir2FlameField)
                hasCloseRangeDamage = true;
            else if (IsSupportedDamageMagic(MirProfile.Mir2, entry.Definition.Type))
                return false;
        }

        return hasCloseRangeDamage;
    }

    /// <summary>
    /// Range test from an arbitrary origin using the same per-spell rules as CanAffectTarget.
    /// Undead spells also need a positive success chance. Only Mir2Lightning and Mir2HellFire among
    /// supported spells reach the final line test: for origin (10,10), target (13,13) is distance 3
    /// and diagonal, so both pass, while (13,12) is not aligned and fails.
    /// </summary>
    public static bool CanAcquireTargetFrom(MagicWindowEntry entry, UserObject user, MonsterObject target, Point origin)
    {
        if (target.RequiresPushDamage
            || entry.Learned is not { AutoUse: true }
            || !IsSupportedDamageMagic(user.Appearance.Profile, entry.Definition.Type))
            return false;

        var magic = entry.Definition.Type;
        if (magic == MagicType.Mir2TurnUndead
            && !TryGetTurnUndeadSuccessChance(entry, user, target, out _, out _))
            return false;
        if (magic == MagicType.Mir3ExpelUndead
            && !TryGetExpelUndeadSuccessChance(entry, user, target, out _, out _))
            return false;
        var distance = GetDistance(origin, target.FinalLocation);
        if (ObjectDamageMagics.Contains(magic)
            || magic is MagicType.Mir2FireBang or MagicType.Mir2TurnUndead or MagicType.Mir2IceStorm or MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike
                or MagicType.Mir3ExpelUndead or MagicType.Mir3LightningWave or MagicType.Mir3FireStorm or MagicType.Mir3IceStorm or MagicType.Mir3DragonTornado
                or MagicType.Mir3ChainLightning or MagicType.Mir3MeteorShower)
            return distance <= 10;

        if (magic is MagicType.Mir2ThunderStorm or MagicType.Mir2FlameField)
            return distance <= 2;

        if (magic == MagicType.Mir3ThunderStrike)
            return distance <= 6;

        if (Mir3DirectionalDamageMagics.Contains(magic))
            return distance > 0 && distance <= 8 && IsAligned(origin, target.FinalLocation);

        var maximumDistance = magic switch
        {
            MagicType.Mir2Lightning => 7,
            MagicType.Mir2HellFire => 4,
            _ => 0
        };
        var xOffset = Math.Abs(target.FinalLocation.X - origin.X);
        var yOffset = Math.Abs(target.FinalLocation.Y - origin.Y);
        return distance > 0 && distance <= maximumDistance && (xOffset == 0 || yOffset == 0 || xOffset == yOffset);
    }

    /// <summary>
    /// Both conditions must hold, so a listed spell from the other client profile is rejected.
    /// </summary>
    private static bool IsSupportedDamageMagic(MirProfile profile, MagicType magic)
        => SupportedDamageMagics.Contains(magic) && MagicTypeRules.GetProfile(magic) == profile;

    /// <summary>
    /// Candidates are generated per supported entry in magic type order. Every candidate updates
    /// the per-type diagnostic best, but only candidates that include the retained target with
    /// positive primary expected damage are eligible. bestImmediate skips Blizzard and
    /// MeteorStrike, whose damage arrives in delayed stages. The return is null when nothing is
    /// eligible; each entry must have Learned set, because cycle time and IsBetter read it.
    /// </summary>
    public WizardCastDecision? SelectBestDamage(
        IReadOnlyList<MagicWindowEntry> available,
        MonsterObject retainedTarget,
        out WizardCastDecision? bestImmediate)
    {
        EvaluatedCandidateCount = 0;
        EligibleCandidateCount = 0;
        // Cleared so diagnostics and SelectCloseAreaSwarmCast reflect only this call's candidates.
        _bestDiagnosticCandidates.Clear();
        var orderedEntries = available
            .Where(entry => IsSupportedDamageMagic(_profile, entry.Definition.Type))
            .OrderBy(entry => entry.Definition.Type)
            .ToArray();

        WizardCastDecision? best = null;
        bestImmediate = null;
        foreach (var entry in orderedEntries)
        {
            foreach (var decision in CreateCandidates(entry, retainedTarget))
            {
                EvaluatedCandidateCount++;
                if (!_bestDiagnosticCandidates.TryGetValue(entry.Definition.Type, out var bestForType)
                    || IsBetter(decision, bestForType))
                {
                    _bestDiagnosticCandidates[entry.Definition.Type] = decision;
                }
                if (!decision.IncludesRetainedTarget || decision.PrimaryExpectedDamage <= 0)
                    continue;

                EligibleCandidateCount++;
                if (entry.Definition.Type is not (MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike)
                    && (!bestImmediate.HasValue || IsBetter(decision, bestImmediate.Value)))
                    bestImmediate = decision;
                if (best is null || IsBetter(decision, best.Value))
                    best = decision;
            }
        }

        return best;
    }

    /// <summary>
    /// Must follow SelectBestDamage, since it only looks at the per-type bests that call stored; at
    /// most the ThunderStorm and FlameField entries can qualify, and each must include the retained
    /// target, have positive return and reach the minimum affected count.
    /// </summary>
    public WizardCastDecision? SelectCloseAreaSwarmCast(int minimumAffectedTargets)
    {
        WizardCastDecision? best = null;
        foreach (var decision in _bestDiagnosticCandidates.Values)
        {
            if (decision.Entry.Definition.Type is not (MagicType.Mir2ThunderStorm or MagicType.Mir2FlameField)
                || !decision.IncludesRetainedTarget
                || decision.ExpectedReturn <= 0
                || decision.AffectedTargetCount < minimumAffectedTargets)
                continue;

            if (best is null || IsBetter(decision, best.Value))
                best = decision;
        }

        return best;
    }

    /// <summary>
    /// Scores one ground hazard spell against projected monster paths. Each target gets a
    /// ProjectedApproach, and the retained target must have one. Every candidate centre is then
    /// simulated tick by tick for each approach. The result must give the retained target positive
    /// value and not fall more than 0.001 below the best immediate cast's return.
    /// </summary>
    public WizardCastDecision? SelectHazard(
        MagicWindowEntry hazard,
        IReadOnlyList<MagicWindowEntry> availableDamage,
        WizardCastDecision? bestImmediate,
        MonsterObject retainedTarget,
        IReadOnlyList<ActiveOwnedFireWall> activeOwnedFireWalls,
        Func<Point, bool> hasActiveHazard)
    {
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(hazard, _user.Level);
        var tickInterval = hazard.Definition.GetParameter(MagicParameterType.TickIntervalMilliseconds, level);
        var hazardDurationMilliseconds = GetExpectedHazardDurationMilliseconds(hazard);
        // Approach projection never looks further ahead than 12500 ms even when the hazard lasts
        // longer.
        var approachHorizonMilliseconds = Math.Min(hazardDurationMilliseconds, 12500);
        var approaches = GetTargetsIncluding(retainedTarget)
            .Select(target => CreateApproach(target, approachHorizonMilliseconds))
            .OfType<ProjectedApproach>()
            .ToArray();
        if (approaches.Length == 0)
            return null;
        // Without a projection for the retained target no centre could give it value, so the
        // method returns early.
        if (!approaches.Any(approach => approach.Target == retainedTarget))
            return null;
        // Fastest direct-spell kill time per target; a hazard whose first tick would come no
        // sooner than this adds nothing for that target.
        var singleKillTimes = approaches.ToDictionary(
            approach => approach.Target.ObjectId,
            approach => EstimateBestTimeToKill(approach.Target, availableDamage));
        // Hazard shapes are symmetric, so the shape laid around a projected position lists exactly
        // the centres whose hazard would cover it. Centres are kept within 10 cells of the user,
        // nearest first, then by Y and X, capped at 32.
        var centres = approaches
            .SelectMany(approach => approach.Positions.SelectMany(position => GetHazardCentres(position.Location, hazard.Definition.Type)))
            .Where(centre => GetDistance(_user.Location, centre) <= 10)
            .Distinct()
            .OrderBy(centre => GetDistance(_user.Location, centre))
            .ThenBy(centre => centre.Y)
            .ThenBy(centre => centre.X)
            .Take(MaximumCentres)
            .ToArray();
        // Only Mir2FireWall pays a penalty for the value its already active walls would still
        // deliver.
        var recastPenalty = hazard.Definition.Type == MagicType.Mir2FireWall
            ? GetFireWallRecastPenalty(GetPowerDistribution(hazard), activeOwnedFireWalls, tickInterval)
            : 0d;
        WizardCastDecision? best = null;
        foreach (var centre in centres)
        {
            var rawHitLocations = GetHazardCells(centre, hazard.Definition.Type).ToArray();

            // Off-map cells and cells already holding an active hazard are dropped; the raw count
            // is still passed into the decision next to the usable count.
            var hitLocations = rawHitLocations.Where(location => IsInMap(location) && !hasActiveHazard(location)).ToArray();
            if (hitLocations.Length == 0)
                continue;

            var footprint = hitLocations.ToHashSet();
            double value = 0;
            double retainedValue = 0;
            var firstReturnMilliseconds = int.MaxValue;
            foreach (var approach in approaches)
            {
                var impactLocations = new List<Point>();
                var firstImpactMilliseconds = int.MaxValue;
                var lastImpactMilliseconds = 0;

                // Ticks are sampled at 500 ms, then every tick interval, while earlier than 500 ms
                // plus the duration. A 2000 ms duration with a 500 ms interval gives ticks at 500,
                // 1000, 1500 and 2000.
                for (var impact = FireWallEffectDelayMilliseconds; impact < FireWallEffectDelayMilliseconds + hazardDurationMilliseconds; impact += tickInterval)
                {
                    if (approach.TryGetPosition(impact, out var location) && footprint.Contains(location))
                    {
                        impactLocations.Add(location);
                        firstImpactMilliseconds = Math.Min(firstImpactMilliseconds, impact);
                        lastImpactMilliseconds = impact;
                    }
                }

                // A target is skipped when it never stands in the footprint, first enters after
                // 3000 ms, or would already be dead by direct spells before the first tick.
                if (impactLocations.Count == 0 || firstImpactMilliseconds > MaximumFireWallFirstReturnMilliseconds
                    || firstImpactMilliseconds >= singleKillTimes[approach.Target.ObjectId])
                    continue;

                var totalDamage = GetHazardTotalDamage(hazard, approach.Target, impactLocations, footprint);
                var targetValue = EvaluateDamageValue(approach.Target, totalDamage, firstImpactMilliseconds, lastImpactMilliseconds, hazardDurationMilliseconds);
                value += targetValue.ExpectedReturn;
                if (approach.Target == retainedTarget)
                    retainedValue = targetValue.ExpectedReturn;
                firstReturnMilliseconds = Math.Min(firstReturnMilliseconds, firstImpactMilliseconds);
            }

            // The recast penalty is taken from the summed value and floored at zero, so a lost
            // wall never counts as negative.
            value = Math.Max(0d, value - recastPenalty);
            var immediateValue = bestImmediate?.ExpectedReturn ?? 0;
            if (retainedValue <= 0 || value <= 0 || value + 0.001 < immediateValue)
                continue;

            // Hazard decisions carry no target object id and aim at the centre; the collateral
            // value is everything beyond the retained target's share.
            var decision = new WizardCastDecision(
                hazard,
                0L,
                centre,
                GetDirection(_user.Location, centre, _user.Direction),
                value,
                1d,
                0,
                Math.Max(0d, value - retainedValue),
                0d,
                0d,
                0,
                firstReturnMilliseconds,
                true,
                double.PositiveInfinity,
                AutoPlayMagicTrainingRules.CanTrain(hazard, _user.Level),
                rawHitLocations.Length,
                hitLocations.Length,
                0d,
                false,
                false);
            // A higher return wins only by more than 0.001; within that tolerance the earlier
            // first impact wins, and on a full tie the earlier (nearer) centre stays.
            if (best is null
                || decision.ExpectedReturn > best.Value.ExpectedReturn + 0.001
                || (Math.Abs(decision.ExpectedReturn - best.Value.ExpectedReturn) <= 0.001
                    && decision.FirstImpactMilliseconds < best.Value.FirstImpactMilliseconds))
            {
                best = decision;
            }
        }

        return best;
    }

    /// <summary>
    /// Dispatches on spell kind and yields zero or more aim options. The order of checks matters:
    /// Mir3 object spells are caught before the shared ObjectDamageMagics branch, and only
    /// Mir2HellFire and Mir2Lightning remain for the final line branch.
    /// </summary>
    private IEnumerable<WizardCastDecision> CreateCandidates(MagicWindowEntry entry, MonsterObject retainedTarget)
    {
        var availableTargets = GetTargetsIncluding(retainedTarget);
        var magic = entry.Definition.Type;
        if (magic == MagicType.Mir3ExpelUndead)
        {
            // ExpelUndead only ever aims at the retained target and yields nothing outside 10
            // cells or when its success chance is zero.
            if (GetDistance(_user.Location, retainedTarget.FinalLocation) <= 10
                && CreateExpelUndeadDecision(entry, retainedTarget, retainedTarget) is { } undeadCandidate)
                yield return undeadCandidate;
            yield break;
        }

        if (Mir3ObjectDamageMagics.Contains(magic))
        {
            if (GetDistance(_user.Location, retainedTarget.FinalLocation) <= 10)
            {
                var location = retainedTarget.FinalLocation;
                yield return EvaluateCandidate(
                    entry,
                    retainedTarget.ObjectId,
                    location,
                    GetDirection(_user.Location, location, _user.Direction),
                    [retainedTarget],
                    retainedTarget);
            }
            yield break;
        }

        if (Mir3DirectionalDamageMagics.Contains(magic))
        {
            // One candidate per map direction, and only directions whose cells hold at least one
            // target.
            foreach (var direction in Enum.GetValues<MapDirection>())
            {
                if (CreateMir3DirectionalDecision(entry, direction, availableTargets, retainedTarget) is { } candidate)
                    yield return candidate;
            }
            yield break;
        }

        if (Mir3TargetAreaDamageMagics.Contains(magic) || magic is MagicType.Mir3ChainLightning or MagicType.Mir3MeteorShower)
        {
            // ChainLightning and MeteorShower use their own radius; the other target area spells
            // use 1.
            var radius = magic switch
            {
                MagicType.Mir3ChainLightning => 4,
                MagicType.Mir3MeteorShower => 3,
                _ => 1
            };
            // Candidate centres are cells within the radius of targets that are themselves within
            // 10 cells. They must be on the map and within 10 cells of the user. Centres covering
            // the retained target sort first, then those covering more targets, then nearer ones,
            // then by Y and X.
            var centres = availableTargets
                .Where(target => GetDistance(_user.Location, target.FinalLocation) <= 10)
                .SelectMany(target => GetArea(target.FinalLocation, radius))
                .Where(centre => IsInMap(centre) && GetDistance(_user.Location, centre) <= 10)
                .Distinct()
                .OrderByDescending(centre => GetDistance(centre, retainedTarget.FinalLocation) <= radius)
                .ThenByDescending(centre => availableTargets.Count(target => GetDistance(centre, target.FinalLocation) <= radius))
                .ThenBy(centre => GetDistance(_user.Location, centre))
                .ThenBy(centre => centre.Y)
                .ThenBy(centre => centre.X)
                .Take(MaximumDamageCentres)
                .ToArray();
            foreach (var centre in centres)
            {
                // MeteorShower additionally requires each target to be within 10 cells of the
                // user, not just of the centre.
                var targets = availableTargets
                    .Where(target => GetDistance(centre, target.FinalLocation) <= radius
                        && (magic != MagicType.Mir3MeteorShower || GetDistance(_user.Location, target.FinalLocation) <= 10))
                    .ToArray();
                if (targets.Length == 0)
                    continue;
                // MeteorShower only strikes TargetCount of the targets present, so each target's
                // chance is scaled by that share: 5 targets with TargetCount 3 gives each a 0.6
                // weight.
                var meteorTargetCount = magic == MagicType.Mir3MeteorShower
                    ? Math.Min(targets.Length, entry.Definition.GetParameter(MagicParameterType.TargetCount, AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level)))
                    : targets.Length;

                yield return EvaluateCandidate(
                    entry,
                    0,
                    centre,
                    GetDirection(_user.Location, centre, _user.Direction),
                    targets,
                    retainedTarget,
                    target => GetMir3AreaTargetEvaluation(entry, target, centre, radius, magic == MagicType.Mir3MeteorShower ? meteorTargetCount / (double)targets.Length : 1d));
            }
            yield break;
        }

        // ThunderStrike is centred on the user with radius 6 and weighted by its activation
        // chance.
        if (magic == MagicType.Mir3ThunderStrike)
        {
            var targets = availableTargets.Where(target => GetDistance(_user.Location, target.FinalLocation) <= 6).ToArray();
            var activationChance = GetActivationChance(entry);
            yield return EvaluateCandidate(
                entry,
                0,
                _user.Location,
                _user.Direction,
                targets,
                retainedTarget,
                target => GetMir3AreaTargetEvaluation(entry, target, _user.Location, 6, activationChance));
            yield break;
        }

        if (magic == MagicType.Mir2TurnUndead)
        {
            if (GetDistance(_user.Location, retainedTarget.FinalLocation) <= 10
                && CreateTurnUndeadDecision(entry, retainedTarget, retainedTarget) is { } undeadCandidate)
                yield return undeadCandidate;
            yield break;
        }

        // Only Mir2 single-object spells reach this branch, since the Mir3 ones returned earlier.
        if (ObjectDamageMagics.Contains(magic))
        {
            if (GetDistance(_user.Location, retainedTarget.FinalLocation) <= 10)
            {
                var location = retainedTarget.FinalLocation;
                yield return EvaluateCandidate(
                    entry,
                    retainedTarget.ObjectId,
                    location,
                    GetDirection(_user.Location, location, _user.Direction),
                    [retainedTarget],
                    retainedTarget);
            }
            yield break;
        }

        if (magic is MagicType.Mir2FireBang or MagicType.Mir2IceStorm or MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike)
        {
            // Staged spells evaluate every available target because GetStagedOccupancyProbability
            // lets monsters walk into the area before the later impacts; immediate ones only keep
            // targets already inside.
            var staged = magic is MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike;
            var radius = magic is MagicType.Mir2FireBang or MagicType.Mir2IceStorm ? 1 : 2;
            var centres = availableTargets
                .Where(target => GetDistance(_user.Location, target.FinalLocation) <= 10)
                .SelectMany(target => GetArea(target.FinalLocation, radius))
                .Where(centre => IsInMap(centre) && GetDistance(_user.Location, centre) <= 10)
                .Distinct()
                .OrderByDescending(centre => GetDistance(centre, retainedTarget.FinalLocation) <= radius)
                .ThenByDescending(centre => availableTargets.Count(target => GetDistance(centre, target.FinalLocation) <= radius))
                .ThenBy(centre => GetDistance(_user.Location, centre))
                .ThenBy(centre => centre.Y)
                .ThenBy(centre => centre.X)
                .Take(staged ? MaximumDistributionSupport / 3 : MaximumDamageCentres)
                .ToArray();

            foreach (var centre in centres)
            {
                var targets = staged
                    ? availableTargets
                    : availableTargets.Where(target => GetDistance(centre, target.FinalLocation) <= radius).ToArray();

                yield return EvaluateCandidate(
                    entry,
                    0,
                    centre,
                    GetDirection(_user.Location, centre, _user.Direction),
                    targets,
                    retainedTarget);
            }
            yield break;
        }

        if (magic is MagicType.Mir2ThunderStorm or MagicType.Mir2FlameField)
        {
            // Close-area spells get a single candidate around the user with a radius of 2.
            var targets = availableTargets.Where(target => GetDistance(_user.Location, target.FinalLocation) <= 2).ToArray();
            yield return EvaluateCandidate(entry, 0L, _user.Location, _user.Direction, targets, retainedTarget);
            yield break;
        }

        // Line spells: HellFire reaches 4 cells and Lightning 7. Each of the eight directions
        // yields a candidate even with no targets on its line, which then counts as evaluated but
        // never as eligible.
        var distance = magic == MagicType.Mir2HellFire ? 4 : 7;
        foreach (var direction in Enum.GetValues<MapDirection>())
        {
            var offset = MovementRules.GetOffset(direction);
            var line = new HashSet<Point>();
            for (var step = 1; step <= distance; step++)
                line.Add(new(_user.Location.X + offset.X * step, _user.Location.Y + offset.Y * step));

            var targets = availableTargets.Where(target => line.Contains(target.FinalLocation)).ToArray();
            yield return EvaluateCandidate(entry, 0L, _user.Location, direction, targets, retainedTarget);
        }
    }

    /// <summary>
    /// When the retained target was filtered out or fell beyond the cap, it is placed first and
    /// joined by the 31 nearest stored targets, so every candidate still considers it.
    /// </summary>
    private MonsterObject[] GetTargetsIncluding(MonsterObject retainedTarget)
    {
        if (_targets.Any(target => target == retainedTarget))
            return _targets;

        var targets = new List<MonsterObject>([retainedTarget]);
        targets.AddRange(_targets.Take(MaximumTargets - 1));
        return targets.ToArray();
    }

    /// <summary>
    /// Sums per-target evaluations into one decision. The evaluator is the supplied one, else the
    /// staged one with radius 2, the immediate area one with radius 1, or the per-object one. The
    /// retained target's result fills the primary fields only when it has expected occupancy; other
    /// targets add to the collateral return.
    /// </summary>
    private WizardCastDecision EvaluateCandidate(
        MagicWindowEntry entry,
        long targetObjectId,
        Point target,
        MapDirection direction,
        IReadOnlyList<MonsterObject> targets,
        MonsterObject retainedTarget,
        Func<MonsterObject, TargetEvaluation>? evaluateTarget = null)
    {
        var impacts = GetImpactMilliseconds(entry, target);
        var cycleMilliseconds = GetCycleMilliseconds(entry);
        var isStagedObjectMagic = entry.Definition.Type is MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike;
        var isImmediateAreaMagic = entry.Definition.Type is MagicType.Mir2FireBang or MagicType.Mir2IceStorm;
        var total = 0.0;
        var collateralReturn = 0.0;
        var bestOneCastKillChance = 0.0;
        var firstKillMilliseconds = double.PositiveInfinity;
        var retainedKillChance = 0.0;
        var minimumDamage = 0;
        var retainedTotalDamage = 0.0;
        var retainedExpectedCasts = double.PositiveInfinity;
        var retainedHealthKnown = false;
        var retainedHasExpectedOccupancy = false;
        var affectedTargetCount = 0;

        foreach (var possibleTarget in targets)
        {
            var value =
                evaluateTarget?.Invoke(possibleTarget)
                ?? (isStagedObjectMagic
                    ? GetStagedTargetEvaluation(entry, possibleTarget, target, 2)
                    : isImmediateAreaMagic
                        ? GetImmediateAreaTargetEvaluation(entry, possibleTarget, target, 1)
                        : GetTargetEvaluation(entry, possibleTarget));
            total += value.ExpectedReturn;
            if (value.ExpectedReturn > 0)
                affectedTargetCount++;

            var hasKnownHealth = possibleTarget.TryGetFiniteCombatHealth(out var health, out _);
            var oneCastDamageChance = value.OneCastKillChance;
            // Kill chances are summed over all targets, so this total can exceed 1 when several
            // monsters may die.
            bestOneCastKillChance += oneCastDamageChance;
            if (possibleTarget == retainedTarget && value.HasExpectedOccupancy)
            {
                retainedHasExpectedOccupancy = true;
                retainedKillChance = oneCastDamageChance;
                minimumDamage = value.MinimumDamage;
                retainedTotalDamage = GetExpectedValue(value.TotalDamage);
                retainedHealthKnown = possibleTarget.TryGetKnownHealth(out _, out _);
                if (hasKnownHealth && value.ExpectedReturn > 0)
                {
                    // Staged spells estimate casts as health over expected return, at least 1.
                    // Per-object and immediate area results use the cached calculation, and custom
                    // evaluators use the uncached one because their distribution depends on the
                    // aim point.
                    var castCount = isStagedObjectMagic
                        ? Math.Max(1d, health / value.ExpectedReturn)
                        : evaluateTarget is null ? GetExpectedCastsToKill(entry, possibleTarget, value.TotalDamage) : CalculateExpectedCastsToKill(entry, possibleTarget, value.TotalDamage);
                    retainedExpectedCasts = castCount;
                    // The first kill lands at the lethal impact of the last needed cast: 3 casts
                    // with a 600 ms impact and a 1800 ms cycle give 600 + 2 × 1800 = 4200 ms.
                    firstKillMilliseconds = castCount == 1
                        ? value.ExpectedLethalImpactMilliseconds
                        : value.ExpectedLethalImpactMilliseconds + (castCount - 1) * cycleMilliseconds;
                }
            }
            else
            {
                collateralReturn += value.ExpectedReturn;
            }
        }
        // The retained target's expected casts and kill time stay infinite when its health is
        // unknown or its expected return is zero.
        return new(
            entry,
            targetObjectId,
            target,
            direction,
            total,
            retainedExpectedCasts,
            minimumDamage,
            collateralReturn,
            retainedKillChance,
            bestOneCastKillChance,
            affectedTargetCount,
            impacts[0],
            retainedHasExpectedOccupancy,
            firstKillMilliseconds,
            AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level),
            0,
            0,
            retainedTotalDamage,
            retainedHealthKnown,
            retainedTarget.IsTrainer);
    }

    /// <summary>
    /// Turn undead either destroys the target outright or does nothing. With success chance p the
    /// expected casts are 1 / p: p = 0.25 gives 4 casts, a kill at 500 + 3 × cycle ms and an
    /// expected damage of health × 0.25. Casts and kill time are finite only when the target is the
    /// retained one.
    /// </summary>
    private WizardCastDecision? CreateTurnUndeadDecision(MagicWindowEntry entry, MonsterObject target, MonsterObject retainedTarget)
    {
        if (!TryGetTurnUndeadSuccessChance(entry, _user, target, out var health, out var successChance))
            return null;

        var cycleMilliseconds = GetCycleMilliseconds(entry);
        var expectedCasts = 1 / successChance;
        var expectedKillMilliseconds = FireWallEffectDelayMilliseconds + (expectedCasts - 1) * cycleMilliseconds;
        var totalExpectedDamage = health * successChance;
        return new WizardCastDecision(
            entry,
            target.ObjectId,
            target.FinalLocation,
            GetDirection(_user.Location, target.FinalLocation, _user.Direction),
            totalExpectedDamage,
            target == retainedTarget ? expectedCasts : double.PositiveInfinity,
            0,
            0d,
            successChance,
            successChance,
            1,
            FireWallEffectDelayMilliseconds,
            target == retainedTarget,
            target == retainedTarget ? expectedKillMilliseconds : double.PositiveInfinity,
            AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level),
            0,
            0,
            totalExpectedDamage,
            true,
            false);
    }

    /// <summary>
    /// Same geometric model as CreateTurnUndeadDecision, with the success chance from the expel
    /// rules.
    /// </summary>
    private WizardCastDecision? CreateExpelUndeadDecision(MagicWindowEntry entry, MonsterObject target, MonsterObject retainedTarget)
    {
        if (!TryGetExpelUndeadSuccessChance(entry, _user, target, out var health, out var successChance))
            return null;

        var cycleMilliseconds = GetCycleMilliseconds(entry);
        var expectedCasts = 1 / successChance;
        var expectedKillMilliseconds = FireWallEffectDelayMilliseconds + (expectedCasts - 1) * cycleMilliseconds;
        var totalExpectedDamage = health * successChance;
        var isRetainedTarget = target == retainedTarget;
        return new WizardCastDecision(
            entry, target.ObjectId, target.FinalLocation,
            GetDirection(_user.Location, target.FinalLocation, _user.Direction),
            totalExpectedDamage,
            isRetainedTarget ? expectedCasts : double.PositiveInfinity,
            0, 0d, successChance, successChance,
            1, FireWallEffectDelayMilliseconds,
            isRetainedTarget,
            isRetainedTarget ? expectedKillMilliseconds : double.PositiveInfinity,
            AutoPlayMagicTrainingRules.CanTrain(entry, _user.Level),
            0, 0, totalExpectedDamage, true, false);
    }

    /// <summary>
    /// Requires a learned entry and a monster with a basic definition that is undead, not a boss
    /// and of finite health. It must also be below the level cap. The level factor is 1 or 0 when
    /// DistanceVariance is not positive; otherwise it is (max − max(0, gap + 1)) / max clamped to
    /// [0, 1]. For example, max 4 and gap 2 give 1 / 4.
    /// </summary>
    private static bool TryGetExpelUndeadSuccessChance(
        MagicWindowEntry entry, UserObject user, MonsterObject target,
        out int health, out double successChance)
    {
        health = 0;
        successChance = 0;
        if (entry.Learned is null
            || target.Definition.Basic is not { } basic
            || ((basic.Flags & MonsterFlags.Undead) == 0)
            || (basic.Flags & MonsterFlags.Boss) != 0
            || !target.TryGetFiniteCombatHealth(out health, out _))
            return false;

        var definition = entry.Definition;
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, user.Level);
        if (basic.Level >= definition.GetParameter(MagicParameterType.TargetLevelCap, level))
            return false;
        var maximum = definition.GetParameter(MagicParameterType.DistanceVariance, level);
        var levelDifference = basic.Level - user.Level - definition.GetParameter(MagicParameterType.LevelTolerance, level);
        var levelRangeProbability = maximum <= 0
            ? levelDifference < 0 ? 1d : 0d
            : Math.Clamp(maximum - Math.Max(0, levelDifference + 1), 0, maximum) / (double)maximum;
        var capability = definition.GetParameter(MagicParameterType.SuccessChanceDenominator, level);
        // Luck contributes half its value with integer division, and the level gap is scaled by
        // LevelGapMultiplier before the total is clamped to the denominator.
        var success = definition.GetParameter(MagicParameterType.SuccessChanceNumerator, level)
            + (user.Level - basic.Level) * definition.GetParameter(MagicParameterType.LevelGapMultiplier, level)
            + user.Stats[StatType.Luck] / 2;
        successChance = levelRangeProbability * Math.Clamp(success, 0, capability) / capability;
        return successChance > 0;
    }

    /// <summary>
    /// Maps each directional cell to the target standing on it and builds one damage distribution
    /// per target. Every cell that hits a target adds an independent roll, so a target on two cells
    /// gets two convolved hits. Returns null when no target is on any cell.
    /// </summary>
    private WizardCastDecision? CreateMir3DirectionalDecision(
        MagicWindowEntry entry,
        MapDirection requestedDirection,
        IReadOnlyList<MonsterObject> availableTargets,
        MonsterObject retainedTarget)
    {
        var footprintByTarget = new Dictionary<MonsterObject, List<bool>>();
        foreach (var cell in GetMir3DirectionalCells(_user.Location, requestedDirection, entry.Definition.Type))
        {
            var target = availableTargets.FirstOrDefault(candidate => candidate.FinalLocation == cell.Location);
            if (target is null)
                continue;
            if (!footprintByTarget.TryGetValue(target, out var locations))
            {
                locations = [];
                footprintByTarget.Add(target, locations);
            }
            locations.Add(cell.Primary);
        }

        var evaluations = new Dictionary<MonsterObject, TargetEvaluation>();
        var impactMilliseconds = GetImpactMilliseconds(entry, _user.Location)[0];
        var cycleMilliseconds = GetCycleMilliseconds(entry);
        var tickInterval = entry.Definition.GetParameter(MagicParameterType.TickIntervalMilliseconds, AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level));
        foreach (var (target, hits) in footprintByTarget)
        {
            IReadOnlyDictionary<int, double> distribution = new Dictionary<int, double> { [0] = 1d };
            foreach (var primary in hits)
                distribution = Convolve(distribution, GetDamageDistribution(entry, target, primary ? 100 : tickInterval));
            var occupancyProbability = GetFootprintRetentionProbability(target, impactMilliseconds);
            distribution = WithHitProbability(distribution, occupancyProbability);
            // This value is the probability that the summed damage reaches the target's health,
            // not an amount of damage; unknown health gives 0.
            var totalDamage = target.TryGetFiniteCombatHealth(out var health, out _)
                ? distribution.Where(value => value.Key >= health).Sum(value => value.Value)
                : 0d;
            evaluations[target] = new TargetEvaluation(
                distribution,
                EvaluateDamageValue(target, distribution, impactMilliseconds, impactMilliseconds, cycleMilliseconds).ExpectedReturn,
                totalDamage,
                impactMilliseconds,
                cycleMilliseconds,
                occupancyProbability > 0,
                GetMinimumPositiveDamage(distribution));
        }

        if (evaluations.Count == 0)
            return null;

        return EvaluateCandidate(
            entry,
            0,
            _user.Location,
            requestedDirection,
            [.. evaluations.Keys],
            retainedTarget,
            target => evaluations[target]);
    }

    /// <summary>
    /// MeteorShower times each strike from the target's own cell, and the others from the aim
    /// centre. ChainLightning's damage falls off with distance from the centre. The hit chance
    /// combines occupancy with the activation chance, and when activation is below 1 the minimum
    /// damage is the floor of the expected return instead of the smallest positive roll.
    /// </summary>
    private TargetEvaluation GetMir3AreaTargetEvaluation(MagicWindowEntry entry, MonsterObject target, Point centre, int radius, double activationChance)
    {
        var impact = entry.Definition.Type == MagicType.Mir3MeteorShower
            ? GetImpactMilliseconds(entry, target.FinalLocation)[0]
            : GetImpactMilliseconds(entry, centre)[0];
        var cycleMilliseconds = GetCycleMilliseconds(entry);
        var occupancyProbability = GetImmediateAreaOccupancyProbability(target, centre, radius, impact);
        var distance = entry.Definition.Type == MagicType.Mir3ChainLightning ? GetDistance(target.FinalLocation, centre) : 0;
        var distribution = WithHitProbability(GetDamageDistribution(entry, target, chainDistance: distance), occupancyProbability * activationChance);
        var totalDamage = target.TryGetFiniteCombatHealth(out var health, out _)
            ? distribution.Where(value => value.Key >= health).Sum(value => value.Value)
            : 0d;
        var expectedReturn = EvaluateDamageValue(target, distribution, impact, impact, cycleMilliseconds).ExpectedReturn;
        return new TargetEvaluation(distribution, expectedReturn, totalDamage, impact, cycleMilliseconds, occupancyProbability * activationChance > 0, activationChance < 0.999999 ? Math.Max(0, (int)Math.Floor(expectedReturn)) : GetMinimumPositiveDamage(distribution));
    }

    /// <summary>
    /// Integer parameters are turned into a fraction, so a numerator of 3 and a denominator of 10
    /// give 0.3.
    /// </summary>
    private double GetActivationChance(MagicWindowEntry entry)
    {
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        return entry.Definition.GetParameter(MagicParameterType.ActivationChanceNumerator, level) / (double)entry.Definition.GetParameter(MagicParameterType.ActivationChanceDenominator, level);
    }

    /// <summary>
    /// Differs from the expel rules: trees are excluded instead of bosses, the level factor is (max
    /// − gap − 1) / max clamped to [0, 1], and success is numerator + user level − monster level /
    /// 2, with only the monster level halved by integer division.
    /// </summary>
    private static bool TryGetTurnUndeadSuccessChance(
        MagicWindowEntry entry,
        UserObject user,
        MonsterObject target,
        out int health,
        out double successChance)
    {
        health = 0;
        successChance = 0;
        if (entry.Learned is null
            || target.Definition.Basic is not { } basic
            || (basic.Flags & MonsterFlags.Undead) == 0
            || !target.TryGetFiniteCombatHealth(out health, out _)
            || MonsterAIRules.IsTree(target.Definition.Profile, target.Definition.AI))
            return false;

        var definition = entry.Definition;
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, user.Level);
        if (basic.Level >= definition.GetParameter(MagicParameterType.TargetLevelCap, level))
            return false;

        var maximum = definition.GetParameter(MagicParameterType.DistanceVariance, level);
        var levelDifference = basic.Level - user.Level - definition.GetParameter(MagicParameterType.LevelTolerance, level);
        var levelRangeProbability = Math.Clamp(maximum - levelDifference - 1, 0, maximum) / (double)maximum;
        var capability = definition.GetParameter(MagicParameterType.SuccessChanceDenominator, level);
        var success = definition.GetParameter(MagicParameterType.SuccessChanceNumerator, level) + user.Level - basic.Level / 2;
        successChance = levelRangeProbability * Math.Clamp(success, 0, capability) / capability;
        return successChance > 0;
    }

    /// <summary>
    /// Fastest expected kill time by any usable direct spell, used by SelectHazard to discount late
    /// hazard ticks. Under the Mir3 profile only object spells and ExpelUndead count. Casts are
    /// estimated as health over expected return, at least 1: health 100, return 30, impact 600 and
    /// cycle 1000 give 600 + 2.33 × 1000 ≈ 2933 ms.
    /// </summary>
    private double EstimateBestTimeToKill(MonsterObject target, IReadOnlyList<MagicWindowEntry> available)
    {
        if (!target.TryGetFiniteCombatHealth(out var health, out _))
            return double.PositiveInfinity;

        var best = double.PositiveInfinity;
        foreach (var entry in available.Where(entry => IsSupportedDamageMagic(_profile, entry.Definition.Type)))
        {
            if (_profile == MirProfile.Mir3 && !Mir3ObjectDamageMagics.Contains(entry.Definition.Type)
                && entry.Definition.Type != MagicType.Mir3ExpelUndead)
                continue;
            if (!CanAffectTarget(entry.Definition.Type, target.FinalLocation))
                continue;
            if (entry.Definition.Type == MagicType.Mir2TurnUndead)
            {
                if (CreateTurnUndeadDecision(entry, target, target) is not { } turnUndead)
                    continue;
                best = Math.Min(best, turnUndead.PrimaryTimeToKillMilliseconds);
                continue;
            }
            if (entry.Definition.Type == MagicType.Mir3ExpelUndead)
            {
                if (CreateExpelUndeadDecision(entry, target, target) is not { } expelUndead)
                    continue;
                best = Math.Min(best, expelUndead.PrimaryTimeToKillMilliseconds);
                continue;
            }
            var evaluation = GetTargetEvaluation(entry, target);
            if (evaluation.ExpectedReturn <= 0)
                continue;

            var expectedCasts = Math.Max(1d, health / evaluation.ExpectedReturn);
            best = Math.Min(
                best,
                evaluation.ExpectedLethalImpactMilliseconds
                + (expectedCasts - 1d) * evaluation.CycleMilliseconds);
        }
        return best;
    }

    /// <summary>
    /// True when some direct spell able to reach the target has a kill chance of at least 1,
    /// meaning every outcome of its evaluated distribution reaches the target's health. Undead
    /// spells are skipped, and under Mir3 only object spells count. Unknown health returns false.
    /// </summary>
    public bool CanGuaranteeOneCastKill(IReadOnlyList<MagicWindowEntry> available, MonsterObject target)
    {
        if (!target.TryGetFiniteCombatHealth(out var health, out _))
            return false;
        foreach (var entry in available)
        {
            if (!IsSupportedDamageMagic(_profile, entry.Definition.Type)
                || entry.Definition.Type is MagicType.Mir2TurnUndead or MagicType.Mir3ExpelUndead)
                continue;
            if (_profile == MirProfile.Mir3 && !Mir3ObjectDamageMagics.Contains(entry.Definition.Type))
                continue;
            if (!CanAffectTarget(entry.Definition.Type, target.FinalLocation))
                continue;
            if (GetTargetEvaluation(entry, target).OneCastKillChance >= 1d)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Evaluation without an aim point, cached per magic and target. Each impact time adds a damage
    /// roll thinned by the chance the target is still there, and kill chance increments weight the
    /// impact times into the expected lethal time. Example: kill chances 0.2 after a 1500 ms impact
    /// and 0.5 after a 2000 ms impact give (0.2 × 1500 + 0.3 × 2000) / 0.5 = 1800 ms.
    /// </summary>
    private TargetEvaluation GetTargetEvaluation(MagicWindowEntry entry, MonsterObject target)
    {
        var key = (entry.Definition.Id, target.ObjectId);
        if (_targetEvaluations.TryGetValue(key, out var cached))
            return cached;

        var impactMilliseconds = GetImpactMilliseconds(entry, target.FinalLocation);
        var cycleMilliseconds = GetCycleMilliseconds(entry);
        var firstImpactDamage = GetDamageDistribution(entry, target);
        IReadOnlyDictionary<int, double> survived = new Dictionary<int, double> { [0] = 1d };
        var retainedWeightedImpact = 0d;
        double retainedTotalDamage = 0;
        foreach (var impact in impactMilliseconds)
        {
            var retention = ObjectDamageMagics.Contains(entry.Definition.Type)
                ? GetObjectTargetRetentionProbability(target, impact)
                : GetFootprintRetentionProbability(target, impact);
            survived = Convolve(survived, WithHitProbability(firstImpactDamage, retention));
            if (target.TryGetFiniteCombatHealth(out var health, out _))
            {
                var cumulativeDamage = survived.Where(value => value.Key >= health).Sum(value => value.Value);
                var impactDamage = Math.Max(0, cumulativeDamage - retainedTotalDamage);
                retainedWeightedImpact += impactDamage * impact;
                retainedTotalDamage = cumulativeDamage;
            }
        }

        var value = EvaluateDamageValue(target, survived, impactMilliseconds[0], impactMilliseconds[^1], cycleMilliseconds).ExpectedReturn;
        // With no meaningful kill chance the lethal time falls back to the last impact.
        var occupiedDamage = retainedTotalDamage > 0.000001 ? (int)Math.Round(retainedWeightedImpact / retainedTotalDamage) : impactMilliseconds[^1];
        var evaluation = new TargetEvaluation(survived, value, retainedTotalDamage, occupiedDamage, cycleMilliseconds, HasExpectedOccupancy: true, GetMinimumPositiveDamage(survived));
        _targetEvaluations.Add(key, evaluation);
        return evaluation;
    }

    /// <summary>
    /// Single impact at the aim centre; the occupancy chance puts the remaining probability on zero
    /// damage before the return is valued.
    /// </summary>
    private TargetEvaluation GetImmediateAreaTargetEvaluation(MagicWindowEntry entry, MonsterObject target, Point centre, int radius)
    {
        var impact = GetImpactMilliseconds(entry, centre)[0];
        var cycleMilliseconds = GetCycleMilliseconds(entry);
        var occupancyProbability = GetImmediateAreaOccupancyProbability(target, centre, radius, impact);
        var distribution = WithHitProbability(GetDamageDistribution(entry, target), occupancyProbability);
        var totalDamage = target.TryGetFiniteCombatHealth(out var health, out _)
            ? distribution.Where(value => value.Key >= health).Sum(value => value.Value)
            : 0d;
        var expectedReturn = EvaluateDamageValue(target, distribution, impact, impact, cycleMilliseconds).ExpectedReturn;
        return new TargetEvaluation(distribution, expectedReturn, totalDamage, impact, cycleMilliseconds, occupancyProbability > 0, GetMinimumPositiveDamage(distribution));
    }

    /// <summary>
    /// Staged evaluation for spells with four timed impacts: every impact's occupancy comes from
    /// GetStagedOccupancyProbability, so monsters outside the area can still be hit by later waves.
    /// The cache key reads indexes 0 to 3, which matches the four impacts listed for Blizzard and
    /// MeteorStrike.
    /// </summary>
    private TargetEvaluation GetStagedTargetEvaluation(MagicWindowEntry entry, MonsterObject target, Point centre, int radius)
    {
        var impacts = GetImpactMilliseconds(entry, centre);
        var probabilities = impacts.Select(impact => GetStagedOccupancyProbability(target, centre, radius, impact)).ToArray();
        var key = (entry.Definition.Id, target.ObjectId,
            QuantizeProbability(probabilities[0]), QuantizeProbability(probabilities[1]),
            QuantizeProbability(probabilities[2]), QuantizeProbability(probabilities[3]));
        if (_stagedTargetEvaluations.TryGetValue(key, out var cached))
            return cached;

        var cycleMilliseconds = GetCycleMilliseconds(entry);
        var firstImpactDamage = GetDamageDistribution(entry, target);
        IReadOnlyDictionary<int, double> survived = new Dictionary<int, double> { [0] = 1d };
        var anyOccupancy = false;
        var retainedTotalDamage = 0d;
        var retainedWeightedImpact = 0d;
        for (var index = 0; index < impacts.Length; index++)
        {
            var impact = impacts[index];
            var occupancyProbability = probabilities[index];
            // HasExpectedOccupancy is true when any wave could find the target, even if the first
            // cannot.
            anyOccupancy |= occupancyProbability > 0;
            survived = Convolve(survived, WithHitProbability(firstImpactDamage, occupancyProbability));
            if (target.TryGetFiniteCombatHealth(out var health, out _))
            {
                var cumulativeProbability = survived.Where(value => value.Key >= health).Sum(value => value.Value);
                var impactProbability = Math.Max(0, cumulativeProbability - retainedTotalDamage);
                retainedWeightedImpact += impactProbability * impact;
                retainedTotalDamage = cumulativeProbability;
            }
        }

        var expectedReturn = EvaluateDamageValue(target, survived, impacts[0], impacts[^1], cycleMilliseconds).ExpectedReturn;
        var occupiedDamage = retainedTotalDamage > 0.000001 ? (int)Math.Round(retainedWeightedImpact / retainedTotalDamage) : impacts[^1];
        var evaluation = new TargetEvaluation(survived, expectedReturn, retainedTotalDamage, occupiedDamage, cycleMilliseconds, anyOccupancy, GetMinimumPositiveDamage(survived));
        _stagedTargetEvaluations.Add(key, evaluation);
        return evaluation;
    }

    /// <summary>
    /// Values a damage distribution as expected useful damage minus expected regeneration. Unknown
    /// health returns the plain mean. Overkill is capped at the current health. Regeneration counts
    /// during the unblocked part of the impact window, then for the rest of the cycle weighted by
    /// the chance the target survives.
    /// </summary>
    private DamageValue EvaluateDamageValue(
        MonsterObject target,
        IReadOnlyDictionary<int, double> damage,
        int firstImpact,
        int lastImpact,
        int cycle)
    {
        if (!target.TryGetFiniteCombatHealth(out var health, out var maximumHealth))
            return new DamageValue(GetExpectedValue(damage));

        // Example: health 100 with {50: 0.5, 150: 0.5} gives 0.5 × 50 + 0.5 × 100 = 75 productive
        // damage and a kill chance of 0.5.
        var productiveDamage = damage.Sum(entry => entry.Value * Math.Min(health, entry.Key));
        var retainedDamage = damage.Where(entry => entry.Key >= health).Sum(entry => entry.Value);
        var perMilliseconds = CanRegenerate(target.Definition)
            ? CombatRules.GetNaturalHealthRegeneration(maximumHealth) / 8000d
            : 0d;
        var occupiedInterval = Math.Clamp(lastImpact - firstImpact, 0, cycle);
        var damageBlockedInterval = Math.Max(0, target.GetNaturalRegenerationBlockedMilliseconds(_timestamp) - firstImpact);
        // Continuing the example with 0.01 health per ms, impacts at 600 and 600, a 1000 ms cycle
        // and no block: the occupied window is 0, regeneration is 0.01 × 0.5 × 1000 = 5, and the
        // value is 70.
        var regenerationInterval = perMilliseconds * (
            Math.Max(0, occupiedInterval - damageBlockedInterval)
            + (1 - retainedDamage) * Math.Max(0, cycle - Math.Max(occupiedInterval, damageBlockedInterval)));
        return new DamageValue(Math.Max(0, productiveDamage - regenerationInterval));
    }

    /// <summary>
    /// Builds the per-hit damage distribution for one magic and target. Base power is scaled by a
    /// spell-specific percentage, then by any extra percent and the ChainLightning falloff. Armour
    /// or elemental rules follow, then tree clamping and compression. Only the unscaled,
    /// zero-distance case is cached.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetDamageDistribution(
        MagicWindowEntry entry,
        MonsterObject target,
        int damagePercent = 100,
        int chainDistance = 0)
    {
        var key = (entry.Definition.Id, target.ObjectId);
        var cacheable = damagePercent == 100 && chainDistance == 0;
        if (cacheable && _damageDistributions.TryGetValue(key, out var cached))
            return cached;

        var magic = entry.Definition.Type;
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        var power = GetPowerDistribution(entry);
        var monsterFlags = target.Definition.Basic?.Flags;
        // FlameDisruptor's percentage applies only to monsters known to be non-undead; other
        // monsters take raw power. ThunderStorm picks the undead or living percent from the flags,
        // and when the flags are unknown it uses the lower of the two.
        IReadOnlyDictionary<int, double> direct = magic switch
        {
            MagicType.Mir2ThunderBolt or MagicType.Mir3ThunderBolt
                => ApplyPercentage(power, ThunderBoltDamageRules.GetDamagePercent(entry.Definition, level, monsterFlags)),
            MagicType.Mir2FlameDisruptor when monsterFlags is { } flags && (flags & MonsterFlags.Undead) == 0
                => ApplyPercentage(power, entry.Definition.GetParameter(MagicParameterType.DamagePercent, level)),
            MagicType.Mir2Lightning
                => ApplyPercentage(power, entry.Definition.GetParameter(MagicParameterType.DamagePercent, level)),
            MagicType.Mir2ThunderStorm => ApplyPercentage(power, entry.Definition.GetParameter(
                monsterFlags is { } trapFlags && (trapFlags & MonsterFlags.Undead) != 0
                    ? MagicParameterType.UndeadDamagePercent
                    : monsterFlags.HasValue
                        ? MagicParameterType.LivingDamagePercent
                        : GetConservativeTargetParameter(entry.Definition, level),
                level)),
            MagicType.Mir3FireWall or MagicType.Mir3Tempest or MagicType.Mir3ThunderStrike
                => ApplyPercentage(power, entry.Definition.GetParameter(MagicParameterType.DamagePercent, level)),
            _ => power
        };

        if (damagePercent != 100)
            direct = ApplyPercentage(direct, damagePercent);
        if (magic == MagicType.Mir3ChainLightning)
        {
            var falloff = entry.Definition.GetParameter(MagicParameterType.DistanceFalloff, level);
            // Falloff is value × falloff / (distance + falloff): with falloff 4 at distance 2, a
            // roll of 100 becomes 66.
            direct = Transform(direct, value => checked((int)((long)value * falloff / (chainDistance + falloff))));
        }
        // Push-damage targets always take 0. MeteorStrike applies elemental rules with no armour
        // roll. Known monsters get the armour convolution, and monsters without a basic definition
        // get a single outcome from half the mean power.
        IReadOnlyDictionary<int, double> distribution = target.RequiresPushDamage
            ? new Dictionary<int, double> { [0] = 1d }
            : magic == MagicType.Mir2MeteorStrike
                ? Transform(direct, value => AutoPlayElementalDamage.ApplyMagic(value, 0, entry.Definition.Affinity, _statsAffinity, _user.Stats, target.Definition.Basic?.Stats))
                : target.Definition.Basic is { } basic
                    ? ApplyMagicArmour(direct, entry.Definition.Affinity, basic.Stats)
                    : new Dictionary<int, double> { [AutoPlayElementalDamage.ApplyMagic(Math.Max(0, (int)Math.Floor(GetExpectedValue(direct) * 0.5)), 0, entry.Definition.Affinity, _statsAffinity, _user.Stats, null)] = 1d };
        // Trees take 1 from any positive hit and 0 otherwise.
        if (MonsterAIRules.IsTree(target.Definition.Profile, target.Definition.AI))
            distribution = Transform(distribution, value => value > 0 ? 1 : 0);

        distribution = Compress(distribution);
        if (cacheable)
            _damageDistributions.Add(key, distribution);
        return distribution;
    }

    /// <summary>
    /// Caster power distribution per magic, cached by definition id. FlameField gives each value
    /// from 0 to RandomPowerFactor − 1 equal weight. Each such value v yields (v × MaxMC +
    /// MinimumPowerFactor × MinMC) / 10, with the MC stats including the control bonus. Other
    /// spells add a roll over the spell's power range to a magic control roll, both luck-adjusted;
    /// Blizzard halves the control roll first.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetPowerDistribution(MagicWindowEntry entry)
    {
        if (_powerDistributions.TryGetValue(entry.Definition.Id, out var cached))
            return cached;

        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        var definition = entry.Definition;
        var luck = _user.Stats[StatType.Luck];
        IReadOnlyDictionary<int, double> result;
        if (definition.Type == MagicType.Mir2FlameField)
        {
            var minimum = definition.GetParameter(MagicParameterType.RandomPowerFactor, level);
            var maximum = definition.GetParameter(MagicParameterType.MinimumPowerFactor, level);
            var counts = new Dictionary<int, double>();
            for (var value = 0; value < minimum; value++)
            {
                var actual = checked((int)Math.Min(int.MaxValue, ((long)value * GetMagicControl(StatType.MaxMC) + (long)maximum * GetMagicControl(StatType.MinMC)) / 10L));
                AddProbability(counts, actual, 1d / minimum);
            }

            result = Compress(counts);
        }
        else
        {
            var (minimum, maximum) = definition.GetPowerRange(level);
            var casterControlled = CreateRollDistribution(minimum, maximum, luck);
            var targetControlled = CreateRollDistribution(GetMagicControl(StatType.MinMC), GetMagicControl(StatType.MaxMC), luck);
            if (definition.Type == MagicType.Mir2Blizzard)
                targetControlled = Transform(targetControlled, value => value / 2);
            result = Convolve(casterControlled, targetControlled);
        }

        _powerDistributions.Add(entry.Definition.Id, result);
        return result;
    }

    /// <summary>
    /// Every power and defence pair is passed through the elemental damage rules with its joint
    /// probability; the defence roll ignores luck.
    /// </summary>
    private IReadOnlyDictionary<int, double> ApplyMagicArmour(
        IReadOnlyDictionary<int, double> power,
        CombatElement magicAffinity,
        Stats stats)
    {
        var defenseDistribution = CreateRollDistribution(stats[StatType.MinAMC], stats[StatType.MaxAMC], 0);
        var result = new Dictionary<int, double>();
        foreach (var (powerValue, powerProbability) in power)
        foreach (var (defenseValue, defenseProbability) in defenseDistribution)
            AddProbability(
                result,
                AutoPlayElementalDamage.ApplyMagic(powerValue, defenseValue, magicAffinity, _statsAffinity, _user.Stats, stats),
                powerProbability * defenseProbability);

        return Compress(result);
    }

    /// <summary>
    /// Projects where a monster will stand over time as it closes on the user. No projection is
    /// made when it lacks a basic definition, has no approach range and is not stationary, or faces
    /// more than one octant away from the user. Stationary or already-in-range monsters stay put
    /// and are marked settled.
    /// </summary>
    private ProjectedApproach? CreateApproach(MonsterObject target, int horizon)
    {
        if (target.Definition.Basic is not { } basic)
            return null;

        if (!TryGetApproachRange(target, out var range))
        {
            return IsStationary(target.Definition)
                ? new ProjectedApproach(target, [new(0, target.FinalLocation)], horizon, true)
                : null;
        }
        if (GetDistance(target.FinalLocation, _user.Location) <= range)
            return new ProjectedApproach(target, [new(0, target.FinalLocation)], horizon, true);

        var requestedDirection = GetDirection(target.FinalLocation, _user.Location, target.Direction);
        if (GetDirectionDifference(target.Direction, requestedDirection) > 1)
            return null;

        // Moves take at least 600 ms; step k arrives at the monster's remaining cold time plus k ×
        // delay, so a cold time of 200 and a delay of 800 give arrivals at 1000, 1800 and so on.
        var moveDelay = Math.Max(600, basic.MoveDelayMilliseconds);
        var nextActionTimestamp = target.GetColdRemainingMilliseconds(_timestamp);
        var positions = new List<ProjectedPosition> { new(0, target.FinalLocation) };
        var current = target.FinalLocation;
        var evaluateHorizon = false;
        var hasContact = false;
        var containedHorizon = horizon;
        for (var step = 1; step <= MaximumProjectedApproachSteps; step++)
        {
            var arrival = nextActionTimestamp + step * moveDelay;
            if (arrival > horizon)
                break;
            if (GetDistance(current, _user.Location) <= range)
            {
                hasContact = true;
                break;
            }

            var offset = MovementRules.GetOffset(GetDirection(current, _user.Location, requestedDirection));
            var next = new Point(current.X + offset.X, current.Y + offset.Y);
            // A blocked or portal cell ends the path, and the projection stays valid only until
            // just before that step would have arrived.
            if (!_isProjectionCellAvailable(target, next) || _isPortal(next))
            {
                evaluateHorizon = true;
                containedHorizon = arrival - 1;
                break;
            }

            current = next;
            positions.Add(new(arrival, current));
            if (GetDistance(current, _user.Location) <= range)
                hasContact = true;
        }

        // With neither contact nor a block, the last position is trusted until one move delay
        // after its arrival; if no step was taken, the remaining cold time is added as well.
        if (!hasContact && !evaluateHorizon && positions.Count > 0)
        {
            var terminalArrival = positions[^1].ArrivalMilliseconds;
            containedHorizon = Math.Min(
                horizon,
                terminalArrival + moveDelay - 1 + (positions.Count == 1 ? nextActionTimestamp : 0));
        }

        return new ProjectedApproach(target, positions, containedHorizon, hasContact);
    }

    /// <summary>
    /// Chance a monster stands within the radius of a centre at an impact time. A monster already
    /// inside counts as present for sure if still busy until then, otherwise retention is used. A
    /// monster outside must have enough whole moves after its cold time, face within one octant of
    /// the centre and find a clear path.
    /// </summary>
    private double GetStagedOccupancyProbability(MonsterObject target, Point centre, int radius, int impactMilliseconds)
    {
        var currentDistance = GetDistance(target.FinalLocation, centre);
        var cold = target.GetColdRemainingMilliseconds(_timestamp);
        if (currentDistance <= radius)
        {
            var wait = Math.Max(0, impactMilliseconds - cold);
            return wait == 0 ? 1d : GetFootprintRetentionProbability(target, wait);
        }
        if (IsStationary(target.Definition) || target.Definition.Basic is not { } basic || cold >= impactMilliseconds)
            return 0d;

        var moveDelay = Math.Max(600, basic.MoveDelayMilliseconds);
        var availableMoves = (impactMilliseconds - cold) / moveDelay;
        var requiredMoves = currentDistance - radius;
        if (requiredMoves > availableMoves)
            return 0d;

        var direction = GetDirection(target.FinalLocation, centre, target.Direction);
        if (GetDirectionDifference(target.Direction, direction) > 1)
        {
            return 0d;
        }

        var position = target.FinalLocation;
        for (var index = 0; index < requiredMoves; index++)
        {
            var offset = MovementRules.GetOffset(GetDirection(position, centre, direction));
            var next = new Point(position.X + offset.X, position.Y + offset.Y);
            if (!_isProjectionCellAvailable(target, next) || _isPortal(next))
                return 0d;
            position = next;
        }

        var spareMoves = availableMoves - requiredMoves;
        // Spare moves lower the estimate: 0 spare gives 0.7, 2 spare give 0.5, and 5 or more give
        // the 0.25 floor.
        return Math.Clamp(0.7d - spareMoves * 0.1d, 0.25d, 0.7d);
    }

    /// <summary>
    /// For each owned wall with more than 500 ms left, takes the best single-target return a tick
    /// just before it expires could still give, and sums these over the walls. SelectHazard
    /// subtracts that sum from a new fire wall's value.
    /// </summary>
    private double GetFireWallRecastPenalty(
        IReadOnlyDictionary<int, double> power,
        IReadOnlyList<ActiveOwnedFireWall> activeOwnedFireWalls,
        int tickInterval)
    {
        var penalty = 0d;
        foreach (var wall in activeOwnedFireWalls.Where(wall => wall.RemainingMilliseconds > FireWallEffectDelayMilliseconds))
        {
            var penaltyImpact = Math.Max(FireWallEffectDelayMilliseconds, wall.RemainingMilliseconds - tickInterval);
            var bestCurrentReturn = 0d;
            foreach (var target in _targets)
            {
                var occupancyProbability = GetStagedOccupancyProbability(target, wall.Location, 0, penaltyImpact);
                if (occupancyProbability <= 0)
                    continue;
                var value = EvaluateDamageValue(
                    target,
                    WithHitProbability(power, occupancyProbability),
                    penaltyImpact,
                    penaltyImpact,
                    tickInterval);
                bestCurrentReturn = Math.Max(bestCurrentReturn, value.ExpectedReturn);
            }

            penalty += bestCurrentReturn;
        }

        return penalty;
    }

    /// <summary>
    /// Chance a chasing monster is still on its cell after an impact delay. A stationary monster or
    /// one without a pursuit target stays for sure, and so does one with no open neighbour. A
    /// monster without a basic definition gets 0.4 within 600 ms and 0.1 after. Otherwise the
    /// chance is 1 − moves × 0.22 × open share, within [0.1, 0.95]: a 1000 ms delay, a 1500 ms
    /// impact and 4 open cells give 0.835.
    /// </summary>
    private double GetFootprintRetentionProbability(MonsterObject target, int impact)
    {
        if (IsStationary(target.Definition) || !_tryGetPursuitTargetLocation(target, out _))
            return 1d;
        if (target.Definition.Basic is not { } basic)
            return impact <= 600 ? 0.4d : 0.1d;

        var availableCells = Enum.GetValues<MapDirection>().Count(direction =>
        {
            var offset = MovementRules.GetOffset(direction);
            return _isProjectionCellAvailable(
                target,
                new Point(target.FinalLocation.X + offset.X, target.FinalLocation.Y + offset.Y));
        });
        if (availableCells == 0)
            return 1d;

        var movesBeforeImpact = impact / (double)Math.Max(600, basic.MoveDelayMilliseconds);
        var averageStepProbability = availableCells / 8d;
        return Math.Clamp(1d - movesBeforeImpact * 0.22d * averageStepProbability, 0.1d, 0.95d);
    }

    /// <summary>
    /// Outside the radius gives 0. A monster still busy at impact, stationary or without a pursuit
    /// target counts as present. Within one 600 ms step it also counts as present if its chase step
    /// stays in the area; otherwise retention applies.
    /// </summary>
    private double GetImmediateAreaOccupancyProbability(MonsterObject target, Point centre, int radius, int impact)
    {
        if (GetDistance(target.FinalLocation, centre) > radius)
            return 0d;

        var coldWait = target.GetColdRemainingMilliseconds(_timestamp);
        var wait = Math.Max(0, impact - coldWait);
        if (wait == 0 || IsStationary(target.Definition) || !_tryGetPursuitTargetLocation(target, out var pursuitTarget))
            return 1d;
        if (wait <= 600 && ProjectedChaseStepRemainsInArea(target, pursuitTarget, centre, radius))
            return 1d;

        return GetFootprintRetentionProbability(target, wait);
    }

    /// <summary>
    /// Searches outward from the chase direction, once turning each way, for the first open
    /// neighbouring cell. If either side's first open cell lies outside the area the result is
    /// false. A monster already on its pursuit target, or with no open cell, counts as staying.
    /// </summary>
    private bool ProjectedChaseStepRemainsInArea(MonsterObject target, Point pursuitTarget, Point centre, int radius)
    {
        if (target.FinalLocation == pursuitTarget)
            return true;

        var requestedDirection = GetDirection(target.FinalLocation, pursuitTarget, target.Direction);
        foreach (var firstSide in new[] { -1, 1 })
        {
            var direction = requestedDirection;
            for (var sideSteps = 0; sideSteps < 8; sideSteps++)
            {
                var offset = MovementRules.GetOffset(direction);
                var next = new Point(target.FinalLocation.X + offset.X, target.FinalLocation.Y + offset.Y);
                if (_isProjectionCellAvailable(target, next))
                {
                    if (GetDistance(next, centre) <= radius)
                        break;
                    return false;
                }
                direction = Rotate(direction, firstSide);
            }
        }
        return true;
    }

    /// <summary>
    /// Object spells are assumed to land for sure within 10 cells, on stationary monsters and on
    /// monsters facing the user; otherwise retention is used but never below 0.5.
    /// </summary>
    private double GetObjectTargetRetentionProbability(MonsterObject target, int impact)
    {
        if (GetDistance(_user.Location, target.FinalLocation) < 10 || IsStationary(target.Definition))
            return 1d;
        var direction = GetDirection(target.FinalLocation, _user.Location, target.Direction);
        if (GetDirectionDifference(target.Direction, direction) <= 1)
            return 1d;
        return Math.Max(0.5d, GetFootprintRetentionProbability(target, impact));
    }

    private int GetExpectedHazardDurationMilliseconds(MagicWindowEntry entry)
    {
        if (entry.Definition.Type == MagicType.Mir2FireWall)
            return GetExpectedMir2FireWallDurationMilliseconds(entry);

        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        // Non-fire-wall hazards last exactly TickCount ticks of TickIntervalMilliseconds each.
        return checked(entry.Definition.GetParameter(MagicParameterType.TickCount, level) * entry.Definition.GetParameter(MagicParameterType.TickIntervalMilliseconds, level));
    }

    /// <summary>
    /// Expected fire wall duration over the magic control roll. Each roll gives power × 1000 +
    /// bonus, clamped to the min and max and cut to whole seconds, then to whole ticks. The
    /// weighted mean is cut to whole ticks with at least one. Example: power 3, bonus 2000, bounds
    /// 1000 to 10000 and 1000 ms ticks give 5000 ms.
    /// </summary>
    private int GetExpectedMir2FireWallDurationMilliseconds(MagicWindowEntry entry)
    {
        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        var definition = entry.Definition;
        var powerDistribution = CreateRollDistribution(
            GetMagicControl(StatType.MinMC),
            GetMagicControl(StatType.MaxMC),
            _user.Stats[StatType.Luck]);
        var minimum = definition.GetParameter(MagicParameterType.MinimumEffectDurationMilliseconds, level);
        var maximum = definition.GetParameter(MagicParameterType.MaximumEffectDurationMilliseconds, level);
        var bonus = definition.GetParameter(MagicParameterType.DurationBonusMilliseconds, level);
        var tickInterval = definition.GetParameter(MagicParameterType.TickIntervalMilliseconds, level);
        var expectedCellDurationMilliseconds = powerDistribution.Sum(entry =>
        {
            var seconds = Math.Clamp(checked(entry.Key * 1000 + bonus), minimum, maximum) / 1000;
            return entry.Value * ((seconds * 1000 / tickInterval) * tickInterval);
        });
        return checked(Math.Max(1, (int)Math.Floor(expectedCellDurationMilliseconds / tickInterval)) * tickInterval);
    }

    /// <summary>
    /// Total hazard damage for a target hit by a number of ticks. Mir2FireWall scales one roll by
    /// the tick count, so the hits are fully correlated. Other hazards add independent rolls.
    /// Mir3Tempest stops after a repel: with 3 hits and a 0.5 repel chance, the outcomes of 1, 2
    /// and 3 hits weigh 0.5, 0.25 and 0.25.
    /// </summary>
    private IReadOnlyDictionary<int, double> GetHazardTotalDamage(
        MagicWindowEntry entry,
        MonsterObject target,
        IReadOnlyList<Point> hitLocations,
        IReadOnlySet<Point> footprint)
    {
        var hits = hitLocations.Count;
        var damage = GetDamageDistribution(entry, target);
        if (entry.Definition.Type == MagicType.Mir2FireWall)
            return Scale(damage, hits);
        if (entry.Definition.Type != MagicType.Mir3Tempest || hits <= 1)
            return RepeatConvolve(damage, hits);

        var repelChance = GetTempestRepelChance(entry, target) * GetProjectedRepelExitChance(target, hitLocations[0], footprint);
        IReadOnlyDictionary<int, double> cumulative = new Dictionary<int, double> { [0] = 1d };
        var stillInHazard = new Dictionary<int, double>();
        var remainingHazardChance = 1d;
        for (var hit = 1; hit <= hits; hit++)
        {
            cumulative = Convolve(cumulative, damage);
            var stayChance = hit == hits ? remainingHazardChance : remainingHazardChance * repelChance;
            foreach (var (total, probability) in cumulative)
                AddProbability(stillInHazard, total, probability * stayChance);
            remainingHazardChance *= 1 - repelChance;
        }

        return Compress(stillInHazard);
    }

    /// <summary>
    /// Zero hits yields certain zero damage.
    /// </summary>
    private static IReadOnlyDictionary<int, double> RepeatConvolve(IReadOnlyDictionary<int, double> damage, int hits)
    {
        IReadOnlyDictionary<int, double> total = new Dictionary<int, double> { [0] = 1d };
        for (var hit = 0; hit < hits; hit++)
            total = Convolve(total, damage);

        return total;
    }
    /// <summary>
    /// Repel needs a known monster below the user's level that can be pushed; the chance is the
    /// StatusChance fraction at the evaluated level.
    /// </summary>
    private double GetTempestRepelChance(MagicWindowEntry entry, MonsterObject target)
    {
        if (target.Definition.Basic is not { } basic || basic.Level >= _user.Level || (basic.Flags & MonsterFlags.CannotPush) != 0)
            return 0d;

        var level = AutoPlayMagicTrainingRules.GetEvaluationLevel(entry, _user.Level);
        return entry.Definition.GetParameter(MagicParameterType.StatusChanceNumerator, level) / (double)entry.Definition.GetParameter(MagicParameterType.StatusChanceDenominator, level);
    }

    /// <summary>
    /// Simulates a push away from the user twice, trying straight first and then each side in turn.
    /// The landing is the first open cell, or the same cell when none is open. The result is the
    /// share of the two landings outside the footprint: 0, 0.5 or 1.
    /// </summary>
    private double GetProjectedRepelExitChance(MonsterObject target, Point location, IReadOnlySet<Point> footprint)
    {
        var awayDirection = GetDirection(_user.Location, location, target.Direction);
        var exits = 0;
        foreach (var firstSide in new[] { -1, 1 })
        {
            var landing = location;
            foreach (var direction in new[] { awayDirection, Rotate(awayDirection, firstSide), Rotate(awayDirection, -firstSide) })
            {
                var offset = MovementRules.GetOffset(direction);
                var next = new Point(location.X + offset.X, location.Y + offset.Y);
                if (_isProjectionCellAvailable(target, next))
                {
                    landing = next;
                    break;
                }
            }

            if (!footprint.Contains(landing))
                exits++;
        }

        return exits / 2d;
    }
    /// <summary>
    /// Luck-weighted roll between minimum and maximum, with the minimum floored at 0 and a single
    /// point when the range is empty. Negative luck puts min(10, −luck) / 10 on the minimum, and
    /// positive luck puts 1 / (10 − luck) on the maximum (all of it from 9). The rest spreads
    /// evenly over at most 32 buckets.
    /// </summary>
    private static IReadOnlyDictionary<int, double> CreateRollDistribution(int minimum, int maximum, int luck)
    {
        minimum = Math.Max(0, minimum);
        if (minimum >= maximum)
            return new Dictionary<int, double> { [minimum] = 1d };

        var badLuckChance = luck < 0 ? Math.Min(10, -luck) / 10d : 0;
        var goodLuckChance = luck > 0 ? luck >= 9 ? 1d : 1d / (10 - luck) : 0;
        var normalChance = 1 - badLuckChance - goodLuckChance;
        var span = (long)maximum - minimum + 1;
        var bucketCount = (int)Math.Min(span, MaximumRollSupport);
        var result = new Dictionary<int, double>();
        if (normalChance > 0)
        {
            for (var bucket = 0; bucket < bucketCount; bucket++)
            {
                // Approximate a uniform positive span by the midpoint of an equal-probability quantile.
                var value = span == bucketCount
                    ? minimum + bucket
                    : checked(minimum + (int)Math.Min(span - 1, (bucket * 2L + 1L) * span / (bucketCount * 2L)));
                AddProbability(result, value, normalChance / bucketCount);
            }
        }
        if (badLuckChance > 0)
            AddProbability(result, minimum, badLuckChance);
        if (goodLuckChance > 0)
            AddProbability(result, maximum, goodLuckChance);
        return result;
    }
    /// <summary>
    /// A probability of 1 or more returns the input unchanged; otherwise the miss share is added at
    /// zero damage, so probability 0 gives certain zero.
    /// </summary>
    private static IReadOnlyDictionary<int, double> WithHitProbability(
        IReadOnlyDictionary<int, double> damage,
        double probability)
    {
        if (probability >= 1d)
            return damage;

        var result = new Dictionary<int, double> { [0] = 1d - probability };
        foreach (var (value, chance) in damage)
            AddProbability(result, value, chance * probability);

        return result;
    }

    /// <summary>
    /// Integer truncation: 150 at 33 percent gives 49.
    /// </summary>
    private static IReadOnlyDictionary<int, double> ApplyPercentage(IReadOnlyDictionary<int, double> source, int percent)
        => Transform(source, value => checked((int)((long)value * percent / 100L)));

    /// <summary>
    /// Multiplies each value, saturating at int.MaxValue instead of overflowing.
    /// </summary>
    private static IReadOnlyDictionary<int, double> Scale(IReadOnlyDictionary<int, double> source, int multiplier)
        => Transform(source, value => checked((int)Math.Min(int.MaxValue, (long)value * multiplier)));

    /// <summary>
    /// Outputs that collide are merged, and the result is compressed.
    /// </summary>
    private static IReadOnlyDictionary<int, double> Transform(IReadOnlyDictionary<int, double> source, Func<int, int> transform)
    {
        var result = new Dictionary<int, double>();
        foreach (var (value, probability) in source)
            AddProbability(result, transform(value), probability);

        return Compress(result);
    }

    /// <summary>
    /// Distribution of the sum of two independent values, saturating at int.MaxValue; the product
    /// of both sizes is reduced back by Compress.
    /// </summary>
    private static IReadOnlyDictionary<int, double> Convolve(
        IReadOnlyDictionary<int, double> left,
        IReadOnlyDictionary<int, double> right)
    {
        var result = new Dictionary<int, double>();
        foreach (var (leftValue, leftProbability) in left)
        {
            foreach (var (rightValue, rightProbability) in right)
                AddProbability(result, checked((int)Math.Min(int.MaxValue, (long)leftValue + rightValue)), leftProbability * rightProbability);
        }

        return Compress(result);
    }

    /// <summary>
    /// Sorted values are merged into consecutive groups sized to fill the remaining slots, each
    /// replaced by its probability-weighted mean. With 100 values the first four groups take two
    /// values each and the rest stay single, giving 96 entries; a merged mean can land on an
    /// existing key and combine with it.
    /// </summary>
    private static IReadOnlyDictionary<int, double> Compress(IReadOnlyDictionary<int, double> source)
    {
        if (source.Count <= MaximumDistributionSupport)
            return source;

        var values = source.OrderBy(static entry => entry.Key).ToArray();
        var output = new Dictionary<int, double>();
        for (var start = 0; start < values.Length;)
        {
            var end = Math.Min(values.Length, start + (int)Math.Ceiling((values.Length - start) / (double)(MaximumDistributionSupport - output.Count)));
            var probability = 0d;
            var weighted = 0d;
            for (var index = start; index < end; index++)
            {
                probability += values[index].Value;
                weighted += values[index].Key * values[index].Value;
            }

            var value = probability <= 0 ? values[start].Key : (int)Math.Round(weighted / probability);
            AddProbability(output, value, probability);
            start = end;
        }

        return output;
    }

    /// <summary>
    /// Cached per magic id and target id; unknown health returns infinity without caching.
    /// </summary>
    private double GetExpectedCastsToKill(
        MagicWindowEntry entry,
        MonsterObject target,
        IReadOnlyDictionary<int, double> damage)
    {
        var key = (entry.Definition.Id, target.ObjectId);
        if (_expectedCastCounts.TryGetValue(key, out var cached))
            return cached;
        if (!target.TryGetFiniteCombatHealth(out _, out _))
            return double.PositiveInfinity;

        var value = CalculateExpectedCastsToKill(entry, target, damage);
        _expectedCastCounts.Add(key, value);
        return value;
    }

    /// <summary>
    /// Adds a natural regeneration adjustment for targets that can regenerate, passing the
    /// regeneration over one cycle (max-health rate × cycle / 8000) and the remaining blocked time.
    /// </summary>
    private double CalculateExpectedCastsToKill(
        MagicWindowEntry entry,
        MonsterObject target,
        IReadOnlyDictionary<int, double> damage)
    {
        if (!target.TryGetFiniteCombatHealth(out var health, out var maximumHealth))
            return double.PositiveInfinity;

        var value = CalculateExpectedCastsToKill(health, damage);
        if (CanRegenerate(target.Definition))
        {
            var meanDamage = GetExpectedValue(damage);
            var regenerationPerMilliesecond = CombatRules.GetNaturalHealthRegeneration(maximumHealth) * GetCycleMilliseconds(entry) / 8000d;
            value = NaturalRegenerationEstimate.AdjustActionCount(
                value,
                meanDamage,
                regenerationPerMilliesecond,
                GetCycleMilliseconds(entry),
                target.GetNaturalRegenerationBlockedMilliseconds(_timestamp));
        }

        return value;
    }

    /// <summary>
    /// Expected casts when zero-damage rolls simply repeat the cast: E(r) = (1 + Σ p(d) · E(max(0,
    /// r − d))) / P(d &gt; 0). With {0: 0.5, 10: 0.5}, health 10 needs 2 casts and health 20 needs
    /// (1 + 0.5 × 2) / 0.5 = 4. No chance of positive damage gives infinity, and health above 20000
    /// uses health over the mean positive damage.
    /// </summary>
    private static double CalculateExpectedCastsToKill(int health, IReadOnlyDictionary<int, double> damage)
    {
        var zeroDamage = damage.Where(static entry => entry.Key <= 0).Sum(static entry => entry.Value);
        var positiveDamage = 1d - zeroDamage;
        if (positiveDamage <= 0.000001)
            return double.PositiveInfinity;
        if (health > MaximumExactTimeToKillHealth)
        {
            var positiveExpectedDamage = damage.Where(static entry => entry.Key > 0).Sum(static entry => entry.Key * entry.Value);
            return Math.Max(1d, health / Math.Max(0.000001, positiveExpectedDamage));
        }

        var casts = new double[health + 1];
        for (var remaining = 1; remaining <= health; remaining++)
        {
            var futureCastCost = 0d;
            foreach (var (delta, probability) in damage)
            {
                if (delta <= 0)
                    continue;
                futureCastCost += probability * casts[Math.Max(0, remaining - delta)];
            }

            casts[remaining] = (1d + futureCastCost) / positiveDamage;
        }

        return casts[health];
    }

    /// <summary>
    /// Mean of a distribution.
    /// </summary>
    private static double GetExpectedValue(IReadOnlyDictionary<int, double> values)
        => values.Sum(entry => entry.Key * entry.Value);

    /// <summary>
    /// Smallest damage value with more than a negligible probability, or 0 when there is none.
    /// </summary>
    private static int GetMinimumPositiveDamage(IReadOnlyDictionary<int, double> values)
        => values.Where(static entry => entry.Key > 0 && entry.Value > 0.000001).Select(static entry => entry.Key).DefaultIfEmpty().Min();

    /// <summary>
    /// Stores a probability in thousandths for cache keys: 0.4567 becomes 457.
    /// </summary>
    private static int QuantizeProbability(double value)
        => (int)Math.Round(Math.Clamp(value, 0d, 1d) * 1000);

    /// <summary>
    /// Zero or negative probabilities are dropped so they never create entries; repeated values
    /// accumulate.
    /// </summary>
    private static void AddProbability(IDictionary<int, double> values, int value, double probability)
    {
        if (probability <= 0)
            return;

        values.TryGetValue(value, out var existing);
        values[value] = existing + probability;
    }

    /// <summary>
    /// Decision ordering. First comes including the retained target, then fewer expected casts
    /// beyond 0.001. When both cast counts are infinite, higher damage wins: expected damage if
    /// health is known or the target is a trainer, else minimum damage. Mir3 candidates then prefer
    /// a higher kill chance; all then prefer more collateral. Mir3 candidates prefer earlier
    /// impact; then trainable spells win, and finally lower mana cost, then lower magic type.
    /// </summary>
    private static bool IsBetter(WizardCastDecision candidate, WizardCastDecision selected)
    {
        if (candidate.IncludesRetainedTarget != selected.IncludesRetainedTarget)
            return candidate.IncludesRetainedTarget;
        if (candidate.PrimaryExpectedCasts + 0.001 < selected.PrimaryExpectedCasts)
            return true;
        if (candidate.PrimaryExpectedCasts > selected.PrimaryExpectedCasts + 0.001)
            return false;

        if (!double.IsFinite(candidate.PrimaryExpectedCasts) && !double.IsFinite(selected.PrimaryExpectedCasts))
        {
            var oneKillExpectedDamage = candidate.PrimaryHealthKnown || candidate.PrimaryIsTrainer
                ? candidate.PrimaryExpectedDamage
                : candidate.PrimaryMinimumDamage;
            var selectedOneKillExpectedDamage = selected.PrimaryHealthKnown || selected.PrimaryIsTrainer
                ? selected.PrimaryExpectedDamage
                : selected.PrimaryMinimumDamage;
            if (oneKillExpectedDamage > selectedOneKillExpectedDamage + 0.001)
                return true;
            if (oneKillExpectedDamage + 0.001 < selectedOneKillExpectedDamage)
                return false;
        }

        var candidateMagic = candidate.Entry.Definition.Type;
        var candidateMir3 = MagicTypeRules.GetProfile(candidateMagic) == MirProfile.Mir3;
        if (candidateMir3 && candidate.PrimaryOneCastKillChance > selected.PrimaryOneCastKillChance + 0.001)
            return true;
        if (candidateMir3 && candidate.PrimaryOneCastKillChance + 0.001 < selected.PrimaryOneCastKillChance)
            return false;

        if (candidate.CollateralExpectedReturn > selected.CollateralExpectedReturn + 0.001)
            return true;
        if (candidate.CollateralExpectedReturn + 0.001 < selected.CollateralExpectedReturn)
            return false;

        if (candidateMir3 && candidate.FirstImpactMilliseconds != selected.FirstImpactMilliseconds)
            return candidate.FirstImpactMilliseconds < selected.FirstImpactMilliseconds;
        if (candidate.CanTrain != selected.CanTrain)
            return candidate.CanTrain;

        var candidateCost = candidate.Entry.Definition.GetManaCost(candidate.Entry.Learned!.Value.Level);
        var selectedCost = selected.Entry.Definition.GetManaCost(selected.Entry.Learned!.Value.Level);
        return candidateCost < selectedCost
            || (candidateCost == selectedCost && candidate.Entry.Definition.Type < selected.Entry.Definition.Type);
    }

    /// <summary>
    /// Impact times in ms after casting. Blizzard and MeteorStrike strike in four timed waves.
    /// Projectiles take 500 ms plus 50 ms (Mir2) or 48 ms (Mir3) per cell, so a Mir2 fire ball at 6
    /// cells lands at 800. Unlisted spells hit at 500.
    /// </summary>
    private int[] GetImpactMilliseconds(MagicWindowEntry entry, Point target)
        => entry.Definition.Type switch
        {
            MagicType.Mir2Blizzard => [1500, 2000, 2500, 3000],
            MagicType.Mir2MeteorStrike => [3500, 4000, 4500, 5000],
            MagicType.Mir2ThunderBolt or MagicType.Mir2FlameDisruptor => [600],
            MagicType.Mir2FireBall or MagicType.Mir2GreatFireBall or MagicType.Mir2FrostCrunch => [FireWallEffectDelayMilliseconds + 50 * GetDistance(_user.Location, target)],
            MagicType.Mir3FireBall or MagicType.Mir3LightningBall or MagicType.Mir3IceBolt or MagicType.Mir3GustBlast or MagicType.Mir3AdamantineFireBall or MagicType.Mir3IceBlades or MagicType.Mir3MeteorShower
                => [FireWallEffectDelayMilliseconds + 48 * GetDistance(_user.Location, target)],
            MagicType.Mir3ThunderBolt or MagicType.Mir3Cyclone => [600],
            MagicType.Mir3ScortchedEarth or MagicType.Mir3FrozenEarth or MagicType.Mir3BlowEarth or MagicType.Mir3GreaterFrozenEarth => [800],
            MagicType.Mir3DragonTornado => [1200],
            _ => [FireWallEffectDelayMilliseconds]
        };
    /// <summary>
    /// A cast cycle is the longer of the shared cast interval for the spell's action time and the
    /// spell's own cooldown.
    /// </summary>
    private static int GetCycleMilliseconds(MagicWindowEntry entry)
    {
        var learned = entry.Learned!.Value;
        var action = MagicTimingRules.GetActionMilliseconds(entry.Definition.Type, learned.Level);
        return Math.Max(MagicTimingRules.GetSharedCastIntervalMilliseconds(entry.Definition.Type, action), entry.Definition.CooldownMilliseconds);
    }

    /// <summary>
    /// Trees and trainers are treated as never regenerating, so their values have no regeneration
    /// deduction.
    /// </summary>
    private static bool CanRegenerate(SubscribedMonsterDefinition definition)
        => !MonsterAIRules.IsTree(definition.Profile, definition.AI) && !MonsterAIRules.IsTrainer(definition.Profile, definition.AI);

    /// <summary>
    /// These AI kinds never move, so the occupancy and approach models treat them as fixed in
    /// place.
    /// </summary>
    private static bool IsStationary(SubscribedMonsterDefinition definition)
        => definition.Mir2AI is Mir2MonsterAI.Statue or Mir2MonsterAI.Turret or Mir2MonsterAI.Totem or Mir2MonsterAI.Sentinel
            or Mir2MonsterAI.Bagcat
            || definition.Mir3AI is Mir3MonsterAI.Statue or Mir3MonsterAI.Turret or Mir3MonsterAI.Totem;

    /// <summary>
    /// Whether a spell cast from the user's cell can reach a target cell. It uses the same rules as
    /// CanAcquireTargetFrom. Area spells instead ask whether some on-map centre within the spell's
    /// radius of the target is within 10 cells of the user.
    /// </summary>
    private bool CanAffectTarget(MagicType magic, Point target)
    {
        var distance = GetDistance(_user.Location, target);
        if (ObjectDamageMagics.Contains(magic) || magic == MagicType.Mir2TurnUndead || magic == MagicType.Mir3ExpelUndead)
            return distance <= 10;

        if (magic is MagicType.Mir2FireBang or MagicType.Mir2IceStorm or MagicType.Mir2Blizzard or MagicType.Mir2MeteorStrike)
        {
            var radius = magic is MagicType.Mir2FireBang or MagicType.Mir2IceStorm ? 1 : 2;
            return GetArea(target, radius).Any(centre => IsInMap(centre) && GetDistance(_user.Location, centre) <= 10);
        }

        if (magic is MagicType.Mir2ThunderStorm or MagicType.Mir2FlameField)
            return distance <= 2;

        if (magic == MagicType.Mir3ThunderStrike)
            return distance <= 6;

        if (Mir3DirectionalDamageMagics.Contains(magic))
            return distance > 0 && distance <= 8 && IsAligned(_user.Location, target);

        if (Mir3TargetAreaDamageMagics.Contains(magic) || magic is MagicType.Mir3ChainLightning or MagicType.Mir3MeteorShower)
        {
            var radius = magic switch
            {
                MagicType.Mir3ChainLightning => 4,
                MagicType.Mir3MeteorShower => 3,
                _ => 1
            };
            return GetArea(target, radius).Any(centre => IsInMap(centre) && GetDistance(_user.Location, centre) <= 10);
        }

        var maximumDistance = magic switch
        {
            MagicType.Mir2Lightning => 7,
            MagicType.Mir2HellFire => 4,
            _ => 0
        };
        var xOffset = Math.Abs(target.X - _user.Location.X);
        var yOffset = Math.Abs(target.Y - _user.Location.Y);
        return distance > 0 && distance <= maximumDistance && (xOffset == 0 || yOffset == 0 || xOffset == yOffset);
    }

    /// <summary>
    /// Mir2 AI kinds are checked first and Mir3 only when none match. CastGuard reaches 2 cells
    /// when aligned and 1 otherwise, and Guard reaches 8. Any other AI gives 0 and false.
    /// </summary>
    private bool TryGetApproachRange(MonsterObject target, out int range)
    {
        range = target.Definition.Mir2AI switch
        {
            Mir2MonsterAI.Standing or Mir2MonsterAI.FixedRange => 1,
            Mir2MonsterAI.CastGuard => IsAligned(target.FinalLocation, _user.Location) ? 2 : 1,
            Mir2MonsterAI.Guard => 8,
            _ => target.Definition.Mir3AI switch
            {
                Mir3MonsterAI.Standing or Mir3MonsterAI.FixedRange => 1,
                Mir3MonsterAI.CastGuard or Mir3MonsterAI.Guard => IsAligned(target.FinalLocation, _user.Location) ? 2 : 1,
                _ => 0
            }
        };

        return range > 0;
    }

    /// <summary>
    /// Picks whichever of the undead and living percentages is lower, taking undead on a tie.
    /// </summary>
    private static MagicParameterType GetConservativeTargetParameter(MagicDefinition definition, int level)
        => definition.GetParameter(MagicParameterType.UndeadDamagePercent, level)
            <= definition.GetParameter(MagicParameterType.LivingDamagePercent, level)
            ? MagicParameterType.UndeadDamagePercent
            : MagicParameterType.LivingDamagePercent;

    private bool IsInMap(Point location)
        => location.X >= 0 && location.Y >= 0 && location.X < _map.Width && location.Y < _map.Height;

    /// <summary>
    /// Because both hazard shapes are symmetric, the cells around an affected cell are exactly the
    /// centres whose hazard would cover it.
    /// </summary>
    private static IEnumerable<Point> GetHazardCentres(Point affectedCell, MagicType magic)
        => GetHazardCells(affectedCell, magic);

    /// <summary>
    /// Mir3Tempest covers a 3 × 3 square; other hazards cover the centre and its four orthogonal
    /// neighbours.
    /// </summary>
    private static IEnumerable<Point> GetHazardCells(Point centre, MagicType magic)
        => magic == MagicType.Mir3Tempest ? GetArea(centre, 1) : GetCross(centre);

    internal readonly record struct WizardDirectionalCell(Point Location, bool Primary);

    /// <summary>
    /// Cells covered by a Mir3 line spell: one ray in the requested direction, or three rays (one
    /// octant either side) for GreaterFrozenEarth. Each ray yields a primary cell at distances 1 to
    /// 8 plus two side cells. Even direction values use sides two octants away and odd ones one
    /// octant away. Rays can overlap, so the same cell may appear more than once.
    /// </summary>
    internal static IEnumerable<WizardDirectionalCell> GetMir3DirectionalCells(
        Point origin,
        MapDirection requestedDirection,
        MagicType magic)
    {
        var firstDirectionShift = magic == MagicType.Mir3GreaterFrozenEarth ? -1 : 0;
        var lastDirectionShift = magic == MagicType.Mir3GreaterFrozenEarth ? 1 : 0;
        for (var shift = firstDirectionShift; shift <= lastDirectionShift; shift++)
        {
        var direction = Rotate(requestedDirection, shift);
        var forward = MovementRules.GetOffset(direction);
        var sideways = (byte)direction % 2 == 0 ? 2 : 1;
        var left = MovementRules.GetOffset(Rotate(direction, -sideways));
        var right = MovementRules.GetOffset(Rotate(direction, sideways));
        for (var distance = 1; distance <= 8; distance++)
        {
            var primary = new Point(origin.X + forward.X * distance, origin.Y + forward.Y * distance);
            yield return new(primary, true);
            yield return new(new(primary.X + left.X, primary.Y + left.Y), false);
            yield return new(new(primary.X + right.X, primary.Y + right.Y), false);
        }
        }
    }

    /// <summary>
    /// Centre first, then the four orthogonal neighbours.
    /// </summary>
    private static IEnumerable<Point> GetCross(Point centre)
    {
        yield return centre;
        yield return new(centre.X, centre.Y - 1);
        yield return new(centre.X + 1, centre.Y);
        yield return new(centre.X, centre.Y + 1);
        yield return new(centre.X - 1, centre.Y);
    }

    /// <summary>
    /// Square of side 2r + 1, row by row; radius 2 yields 25 cells.
    /// </summary>
    private static IEnumerable<Point> GetArea(Point centre, int radius)
    {
        for (var y = centre.Y - radius; y <= centre.Y + radius; y++)
        {
            for (var x = centre.X - radius; x <= centre.X + radius; x++)
                yield return new(x, y);
        }
    }

    /// <summary>
    /// Adds the control percentage with truncation: 40 at 25 percent gives 50.
    /// </summary>
    private int GetMagicControl(StatType type)
    {
        var stat = _user.Stats[type];
        return checked(stat + (int)((long)stat * _magicControlPercent / 100L));
    }

    /// <summary>
    /// Chebyshev distance, so diagonal steps count as one cell.
    /// </summary>
    private static int GetDistance(Point first, Point second)
        => Math.Max(Math.Abs(first.X - second.X), Math.Abs(first.Y - second.Y));

    /// <summary>
    /// The fallback covers equal points, where no direction can be derived.
    /// </summary>
    private static MapDirection GetDirection(Point origin, Point target, MapDirection fallback)
        => origin == target ? fallback : MovementRules.GetDirection(target.X - origin.X, target.Y - origin.Y);

    /// <summary>
    /// Octant gap from 0 to 4 with wrap-around: directions 7 and 0 differ by 1.
    /// </summary>
    private static int GetDirectionDifference(MapDirection first, MapDirection second)
    {
        var difference = Math.Abs((byte)first - (byte)second);
        return Math.Min(difference, 8 - difference);
    }

    /// <summary>
    /// Adding 8 before the modulo keeps a negative shift in range 0 to 7.
    /// </summary>
    private static MapDirection Rotate(MapDirection direction, int shift)
        => (MapDirection)(((byte)direction + shift + 8) % 8);

    /// <summary>
    /// True on the same row, column or diagonal.
    /// </summary>
    private static bool IsAligned(Point first, Point second)
    {
        var xOffset = Math.Abs(first.X - second.X);
        var yOffset = Math.Abs(first.Y - second.Y);
        return xOffset == 0 || yOffset == 0 || xOffset == yOffset;
    }

    /// <summary>
    /// OneCastKillChance holds a probability that total damage reaches health, and
    /// ExpectedLethalImpactMilliseconds holds the kill-weighted impact time.
    /// </summary>
    private readonly record struct TargetEvaluation(
        IReadOnlyDictionary<int, double> TotalDamage,
        double ExpectedReturn,
        double OneCastKillChance,
        int ExpectedLethalImpactMilliseconds,
        int CycleMilliseconds,
        bool HasExpectedOccupancy,
        int MinimumDamage = 0);

    private readonly record struct ProjectedPosition(int ArrivalMilliseconds, Point Location);

    private readonly record struct DamageValue(double ExpectedReturn);

    /// <summary>
    /// Projected path of one monster with arrival times. Settled paths stay valid forever at their
    /// last position; unsettled ones expire after ValidUntilMilliseconds.
    /// </summary>
    private sealed record ProjectedApproach(
        MonsterObject Target,
        IReadOnlyList<ProjectedPosition> Positions,
        int ValidUntilMilliseconds,
        bool Settled)
    {
        public bool TryGetPosition(int milliseconds, out Point location)
        {
            if (!Settled && milliseconds > ValidUntilMilliseconds)
            {
                location = default;
                return false;
            }

            // The start position has arrival 0, so any non-negative time finds at least one
            // position.
            location = Positions.Last(position => position.ArrivalMilliseconds <= milliseconds).Location;
            return true;
        }
    }
}
