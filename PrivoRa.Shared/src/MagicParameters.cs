/*
 * Holds a validated, immutable set of magic parameters, each carrying four per-level values. The
 * constructor rejects None or undefined types, values outside each type's allowed range, and
 * duplicate types. It then checks rules that span two parameters and stores the entries sorted by
 * type. Parse turns semicolon-separated "Type=a,b,c,d" text into entries and hands them to the
 * same constructor, so parsed text gets the same validation. ToString writes that form back with
 * invariant-culture numbers. Equality and hashing walk the sorted entries in order.
 */
using System.Globalization;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared;

public sealed class MagicParameters : IEquatable<MagicParameters>
{
    /// <summary>
    /// Unique by type, sorted by type, and never changed after construction.
    /// </summary>
    private readonly MagicParameter[] _entries;

    /// <summary>
    /// An empty set; Parse also returns this for null or empty text.
    /// </summary>
    public MagicParameters() : this(Array.Empty<MagicParameter>()) { }

    public MagicParameters(IEnumerable<MagicParameter> entries)
    {
        // Keying by type detects duplicates and lets the cross-parameter checks below look up
        // entries directly.
        var values = new Dictionary<MagicParameterType, MagicParameter>();
        foreach (var entry in entries)
        {
            // Enum.IsDefined rejects integers cast to the enum that match no named member,
            // including numeric names accepted by Enum.TryParse in Parse.
            if (entry.Type == MagicParameterType.None || !Enum.IsDefined(entry.Type))
                throw new InvalidDataException("Select a valid magic parameter type.");
            ValidateValues(entry);
            // A repeated type throws rather than keeping either copy.
            if (!values.TryAdd(entry.Type, entry))
                throw new InvalidDataException($"The {entry.Type} magic parameter is already present.");
        }

        // Cross-checks run only after every entry is collected, because the two halves of a pair
        // may appear in either order in the input.
        ValidateChance(values, MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator);
        ValidateChance(values, MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator);
        ValidateChance(values, MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator);
        ValidateChance(values, MagicParameterType.SecondaryStatusChanceNumerator, MagicParameterType.SecondaryStatusChanceDenominator);
        // The power adjustments must only be present together; no ordering between their values is
        // checked.
        ValidatePair(values, MagicParameterType.MinimumPowerAdjustment, MagicParameterType.MaximumPowerAdjustment);
        // Range checks apply only when both ends are present; either end alone is accepted.
        ValidateRange(values, MagicParameterType.MinimumDistance, MagicParameterType.MaximumDistance);
        ValidateRange(values, MagicParameterType.MinimumEffectDurationMilliseconds, MagicParameterType.MaximumEffectDurationMilliseconds);
        // Sorting makes Entries, ToString, Equals and GetHashCode independent of the input order.
        _entries = values.Values.OrderBy(value => value.Type).ToArray();
    }

    public IReadOnlyList<MagicParameter> Entries => _entries;

    /// <summary>
    /// Types are unique, so the first match is the only one. A missing type yields 0 and false,
    /// which callers can tell apart from a stored 0 only by the return value.
    /// </summary>
    public bool TryGetValue(MagicParameterType type, int level, out int value)
    {
        foreach (var entry in _entries)
        {
            if (entry.Type != type) continue;
            value = entry.GetValue(level);
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Like TryGetValue, but a missing parameter throws, naming the magic that needed it.
    /// </summary>
    public int GetRequiredValue(MagicParameterType type, int level, MagicType magic)
    {
        if (TryGetValue(type, level, out var value))
            return value;
        throw new InvalidDataException($"Magic {magic} requires the {type} parameter.");
    }

    /// <summary>
    /// Example: "TargetCount=1,1,2,3;DamagePercent=100,110,120,130" gives two entries. Empty
    /// segments, such as one after a trailing ';', are skipped. Any malformed segment fails the
    /// whole parse.
    /// </summary>
    public static MagicParameters Parse(string value)
    {
        // Whitespace-only text is not empty here: its single segment has no '=' and throws.
        if (string.IsNullOrEmpty(value))
            return new MagicParameters();
        var entries = new List<MagicParameter>();
        foreach (var segment in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only keeps any later '=' inside the numbers, where it
            // then fails integer parsing.
            var pair = segment.Split('=', 2);
            // Splitting into at most four parts means a fifth number stays joined to the fourth,
            // so "1,2,3,4,5" fails on "4,5". Text without '=' gives no numbers, and the length
            // check rejects it.
            var numbers = pair.Length == 2 ? pair[1].Split(',', 4) : Array.Empty<string>();
            // NumberStyles.Integer accepts a sign and surrounding whitespace. Negative numbers
            // parse here and are rejected later by the constructor, except for the signed level
            // types.
            if (pair.Length != 2 || numbers.Length != 4 || !Enum.TryParse(pair[0], out MagicParameterType type)
                || !int.TryParse(numbers[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level0)
                || !int.TryParse(numbers[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level1)
                || !int.TryParse(numbers[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level2)
                || !int.TryParse(numbers[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level3))
                throw new InvalidDataException("The magic parameters are invalid.");
            entries.Add(new MagicParameter(type, level0, level1, level2, level3));
        }

        // Range and pairing validation happens only in the constructor.
        return new MagicParameters(entries);
    }

    public bool Equals(MagicParameters? other) =>
        other != null && _entries.AsSpan().SequenceEqual(other._entries);

    public override bool Equals(object? value) => value is MagicParameters other && Equals(other);

    /// <summary>
    /// Hashes the entries in sorted order, matching the ordered comparison in Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var entry in _entries)
            hash.Add(entry);
        return hash.ToHashCode();
    }

    /// <summary>
    /// An empty set produces an empty string, which Parse maps back to an empty set.
    /// </summary>
    public override string ToString() => string.Join(';', _entries.Select(entry =>
        $"{entry.Type}={entry.Level0Value.ToString(CultureInfo.InvariantCulture)},{entry.Level1Value.ToString(CultureInfo.InvariantCulture)},{entry.Level2Value.ToString(CultureInfo.InvariantCulture)},{entry.Level3Value.ToString(CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Checks each of the four level values separately; the first failing value throws.
    /// </summary>
    private static void ValidateValues(MagicParameter entry)
    {
        foreach (var value in new[] { entry.Level0Value, entry.Level1Value, entry.Level2Value, entry.Level3Value })
        {
            // These three types are the only signed ones. They are bounded to plus or minus
            // 1,000,000 and skip every later check.
            if (entry.Type is MagicParameterType.LevelTolerance
                or MagicParameterType.LevelRangeAbove or MagicParameterType.LevelRangeBelow)
            {
                if (value is < -1000000 or > 1000000)
                    throw new InvalidDataException($"The {entry.Type} magic parameter exceeds its supported range.");
                continue;
            }

            // Every other type must be non-negative, and the types listed in RequiresPositiveValue
            // must not be zero either.
            if (value < 0 || (RequiresPositiveValue(entry.Type) && value == 0))
                throw new InvalidDataException($"The {entry.Type} magic parameter has an invalid value.");
            // This type acts as a flag, so every level must be exactly 0 or 1.
            if (entry.Type == MagicParameterType.DurationDrainBeforeReduction && value is not (0 or 1))
                throw new InvalidDataException("DurationDrainBeforeReduction must be zero or one.");
            // The relational pattern covers every enum member declared from PetAttackPercent
            // through PetDefencePercent, so reordering the enum changes which types are capped at
            // 100.
            if (entry.Type is MagicParameterType.RecoveryPercent
                or (>= MagicParameterType.PetAttackPercent and <= MagicParameterType.PetDefencePercent) && value > 100)
                throw new InvalidDataException($"The {entry.Type} magic parameter cannot exceed 100.");
            // Example: a DamagePercent level value of 10,001 exceeds its 10,000 cap and throws,
            // while 10,000 is accepted.
            var maximum = GetSemanticMaximum(entry.Type);
            if (value > maximum)
                throw new InvalidDataException($"The {entry.Type} magic parameter cannot exceed {maximum:N0}.");
        }
    }

    /// <summary>
    /// Caps the percentage, distance and count groups well below the general limit. The millisecond
    /// cap is the seconds cap times 1,000.
    /// </summary>
    private static int GetSemanticMaximum(MagicParameterType type) => type switch
    {
        MagicParameterType.DamagePercent or MagicParameterType.SecondaryDamagePercent
            or MagicParameterType.SecondaryTargetDamagePercent or MagicParameterType.StatPercent
            or MagicParameterType.CriticalDamagePercent or MagicParameterType.UndeadDamagePercent
            or MagicParameterType.LivingDamagePercent or MagicParameterType.SharedCooldownPercent => 10_000,
        MagicParameterType.MaximumDistance or MagicParameterType.MinimumDistance or MagicParameterType.DistanceVariance
            or MagicParameterType.PushDistance or MagicParameterType.EffectRadius => 10_000,
        MagicParameterType.StatusDurationMilliseconds or MagicParameterType.ActionBlockMilliseconds
            or MagicParameterType.TickIntervalMilliseconds or MagicParameterType.ResourceIntervalMilliseconds
            or MagicParameterType.DurationPerDistanceMilliseconds or MagicParameterType.DurationBonusMilliseconds
            or MagicParameterType.DurationVarianceMilliseconds or MagicParameterType.ChannelDurationMilliseconds
            or MagicParameterType.MaximumEffectDurationMilliseconds or MagicParameterType.MinimumEffectDurationMilliseconds
            or MagicParameterType.CounterDelayMilliseconds or MagicParameterType.LifetimeMilliseconds
            or MagicParameterType.ImpactDelayMilliseconds => 604_800_000,
        MagicParameterType.DurationBonusSeconds => 604_800,
        MagicParameterType.MaximumCharges or MagicParameterType.TargetCount or MagicParameterType.PoisonTicks
            or MagicParameterType.TickCount or MagicParameterType.DurationVarianceSteps => 100_000,
        _ => 1_000_000,
    };

    /// <summary>
    /// Types listed here reject zero, on top of the non-negative rule.
    /// </summary>
    private static bool RequiresPositiveValue(MagicParameterType type) => type is
        MagicParameterType.ActivationChanceDenominator or MagicParameterType.SuccessChanceDenominator
        or MagicParameterType.StatusChanceDenominator or MagicParameterType.SecondaryStatusChanceDenominator
        or MagicParameterType.RecoveryDivisor or MagicParameterType.MaximumCharges
        or MagicParameterType.MaximumDistance or MagicParameterType.DistanceVariance or MagicParameterType.PushDistance
        or MagicParameterType.TargetCount or MagicParameterType.EffectRadius or MagicParameterType.StatusDurationMilliseconds
        or MagicParameterType.PoisonTicks or MagicParameterType.TickCount or MagicParameterType.TickIntervalMilliseconds
        or MagicParameterType.ResourceDrain or MagicParameterType.ResourceIntervalMilliseconds
        or MagicParameterType.TargetLevelCap or MagicParameterType.LevelGapMultiplier
        or MagicParameterType.DurationVarianceMilliseconds or MagicParameterType.DurationVarianceSteps
        or MagicParameterType.ChannelDurationMilliseconds or MagicParameterType.MaximumEffectDurationMilliseconds
        or MagicParameterType.PlayerLevelDivisor or MagicParameterType.DamageDivisor
        or MagicParameterType.MagicStatDivisor or MagicParameterType.SharedCooldownPercent
        or MagicParameterType.ResourcePowerDivisor or MagicParameterType.TameDifficultyBase or MagicParameterType.TameMagicLevelMultiplier
        or MagicParameterType.TameTargetLevelBonus or MagicParameterType.TameHealthDivisor
        or MagicParameterType.MinimumTameChanceDenominator or MagicParameterType.SummonLevelMultiplier
        or MagicParameterType.MaximumPetLevelMultiplier or MagicParameterType.LifetimeMilliseconds
        or MagicParameterType.ImpactDelayMilliseconds or MagicParameterType.MaterialDurabilityCost;

    /// <summary>
    /// A numerator and its denominator must both be present or both absent. When present, at each
    /// level the numerator may equal the denominator but must not exceed it. For example, 3 over 2
    /// at level 1 throws.
    /// </summary>
    private static void ValidateChance(IReadOnlyDictionary<MagicParameterType, MagicParameter> values,
        MagicParameterType numeratorType, MagicParameterType denominatorType)
    {
        var hasNumerator = values.TryGetValue(numeratorType, out var numerator);
        var hasDenominator = values.TryGetValue(denominatorType, out var denominator);
        if (hasNumerator != hasDenominator)
            throw new InvalidDataException($"The {numeratorType} and {denominatorType} magic parameters must be supplied together.");
        if (!hasNumerator) return;
        // Levels 0 through 3 are the four values each entry stores.
        for (var level = 0; level <= 3; level++)
        {
            if (numerator.GetValue(level) > denominator.GetValue(level))
                throw new InvalidDataException($"The {numeratorType} magic parameter cannot exceed {denominatorType}.");
        }
    }

    /// <summary>
    /// Checks presence only, unlike ValidateChance and ValidateRange.
    /// </summary>
    private static void ValidatePair(IReadOnlyDictionary<MagicParameterType, MagicParameter> values,
        MagicParameterType firstType, MagicParameterType secondType)
    {
        if (values.ContainsKey(firstType) != values.ContainsKey(secondType))
            throw new InvalidDataException($"The {firstType} and {secondType} magic parameters must be supplied together.");
    }

    /// <summary>
    /// Equal ends are allowed. For example, MinimumDistance 5 with MaximumDistance 3 at level 2
    /// throws.
    /// </summary>
    private static void ValidateRange(IReadOnlyDictionary<MagicParameterType, MagicParameter> values,
        MagicParameterType minimumType, MagicParameterType maximumType)
    {
        if (!values.TryGetValue(minimumType, out var minimum) || !values.TryGetValue(maximumType, out var maximum)) return;
        for (var level = 0; level <= 3; level++)
        {
            if (minimum.GetValue(level) > maximum.GetValue(level))
                throw new InvalidDataException($"The {minimumType} magic parameter cannot exceed {maximumType}.");
        }
    }
}
