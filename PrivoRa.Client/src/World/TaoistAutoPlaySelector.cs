/*
 * Picks one Taoist auto-play action from scored candidates and sorts Mir3 magics into auto-play,
 * passive, manual and unsupported groups. Select walks the candidates once, records each one in
 * the list behind EvaluatedCandidates, and keeps a running best through IsBetter. IsBetter ranks
 * by CompareOutcome first and, only when outcomes fully tie, falls back to identity fields so
 * equal outcomes still resolve the same way. IsDemonExplosionSuperior is a separate check that
 * weighs one return against another with a required margin.
 */
using System.Collections.Generic;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed class TaoistAutoPlaySelector
{
    /// <summary>
    /// Factor that IsDemonExplosionSuperior multiplies the ordinary return by; 1.5 means the
    /// explosion must return at least half as much again.
    /// </summary>
    internal const double DemonExplosionRequiredAdvantage = 1.5;
    private readonly List<TaoistActionCandidate> _evaluated = new();

    /// <summary>
    /// Select and the comparers here don't read these magic sets.
    /// </summary>
    internal static readonly IReadOnlySet<MagicType> Mir3AutoPlayMagics = new HashSet<MagicType>
    {
        MagicType.Mir3Heal, MagicType.Mir3PoisonDust, MagicType.Mir3ExplosiveTalisman, MagicType.Mir3EvilSlayer, MagicType.Mir3Invisibility, MagicType.Mir3MagicResistance,
        MagicType.Mir3MassInvisibility, MagicType.Mir3GreaterEvilSlayer, MagicType.Mir3Resilience, MagicType.Mir3TrapOctagon, MagicType.Mir3TaoistCombatKick,
        MagicType.Mir3ElementalSuperiority, MagicType.Mir3MassHeal, MagicType.Mir3BloodLust, MagicType.Mir3Purification, MagicType.Mir3Transparency,
        MagicType.Mir3CelestialLight, MagicType.Mir3LifeSteal, MagicType.Mir3ImprovedExplosiveTalisman, MagicType.Mir3Scarecrow, MagicType.Mir3StrengthOfFaith,
        MagicType.Mir3SummonSkeleton, MagicType.Mir3SummonJinSkeleton, MagicType.Mir3SummonShinsu, MagicType.Mir3SummonDemonicCreature
    };

    internal static readonly IReadOnlySet<MagicType> Mir3PassiveMagics = new HashSet<MagicType> { MagicType.Mir3SpiritSword, MagicType.Mir3EmpoweredHealing, MagicType.Mir3GreaterPoisonDust, MagicType.Mir3AugmentExplosiveTalisman, MagicType.Mir3AugmentEvilSlayer, MagicType.Mir3AugmentPurification, MagicType.Mir3OathOfThePerished };
    internal static readonly IReadOnlySet<MagicType> Mir3ManualMagics = new HashSet<MagicType> { MagicType.Mir3DemonExplosion, MagicType.Mir3Resurrection };
    internal static readonly IReadOnlySet<MagicType> Mir3UnsupportedMagics = new HashSet<MagicType> { MagicType.Mir3ThunderKick, MagicType.Mir3DragonBreath, MagicType.Mir3MassTransparency, MagicType.Mir3GreaterHolyStrike };

    public IReadOnlyList<TaoistActionCandidate> EvaluatedCandidates => _evaluated;

    public TaoistActionCandidate? Select(IEnumerable<TaoistActionCandidate> candidates)
    {
        TaoistActionCandidate? best = null;
        foreach (var candidate in candidates)
        {
            // Every candidate is recorded, losers included, and each call appends to the same
            // list.
            _evaluated.Add(candidate);
            // The first candidate is taken outright, and a later one replaces it only when
            // strictly better, so on a complete tie the earliest wins; with no candidates Select
            // returns null.
            if (best is null || IsBetter(candidate, best.Value)) best = candidate;
        }
        return best;
    }

    /// <summary>
    /// Example: an ordinary return of 10 needs 15, but the 0.0001 tolerance also accepts 14.9999,
    /// so floating-point rounding just below the product still passes.
    /// </summary>
    internal static bool IsDemonExplosionSuperior(double explosionReturn, double ordinaryReturn) => explosionReturn + 0.0001 >= ordinaryReturn * DemonExplosionRequiredAdvantage;

    /// <summary>
    /// Positive means candidate ranks higher. Criteria are checked in order and the first
    /// difference decides, so preventing player death outweighs everything below it. CanTrain true
    /// ranks higher, and the operands are swapped for ResourceCost so the cheaper action wins.
    /// </summary>
    internal static int CompareOutcome(TaoistActionCandidate candidate, TaoistActionCandidate current)
    {
        var comparison = candidate.PreventPlayerDeath.CompareTo(current.PreventPlayerDeath); if (comparison != 0) return comparison;
        comparison = candidate.PreventPetDeath.CompareTo(current.PreventPetDeath); if (comparison != 0) return comparison;
        comparison = candidate.ExpectedHealthPreserved.CompareTo(current.ExpectedHealthPreserved); if (comparison != 0) return comparison;
        comparison = candidate.ThresholdHealing.CompareTo(current.ThresholdHealing); if (comparison != 0) return comparison;
        comparison = candidate.RestoreOrUpkeep.CompareTo(current.RestoreOrUpkeep); if (comparison != 0) return comparison;
        comparison = candidate.RetainedTargetProgress.CompareTo(current.RetainedTargetProgress); if (comparison != 0) return comparison;
        comparison = candidate.UsefulCollateral.CompareTo(current.UsefulCollateral); if (comparison != 0) return comparison;
        if (candidate.CanTrain != current.CanTrain) return candidate.CanTrain ? 1 : -1;
        return current.ResourceCost.CompareTo(candidate.ResourceCost);
    }

    private static bool IsBetter(TaoistActionCandidate candidate, TaoistActionCandidate current)
    {
        var comparison = CompareOutcome(candidate, current);
        if (comparison != 0) return comparison > 0;
        // Tie-breaks prefer the lower magic type, then the lower target object id, then lower X
        // and Y, giving a fixed order when outcomes match.
        comparison = candidate.Entry.Definition.Type.CompareTo(current.Entry.Definition.Type); if (comparison != 0) return comparison < 0;
        comparison = candidate.TargetObjectId.CompareTo(current.TargetObjectId); if (comparison != 0) return comparison < 0;
        comparison = candidate.Target.X.CompareTo(current.Target.X); if (comparison != 0) return comparison < 0;
        return candidate.Target.Y < current.Target.Y;
    }
}
