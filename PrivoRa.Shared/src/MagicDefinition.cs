/*
 * Holds authored spell data and turns it into values for levels 0 through 3. Mana cost and power
 * rise linearly from a base toward the full level-3 increase using integer division by 3, and
 * per-level adjustment parameters can shift power further. Duration instead adds a fixed amount
 * per level. HasValidBalance bounds each input and checks each level-3 sum in long arithmetic,
 * while the getters compute the same sums with checked int arithmetic. Class and profile are
 * looked up from MagicTypeRules by Type.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared;

public readonly record struct MagicParameter(MagicParameterType Type, int Level0Value,
    int Level1Value, int Level2Value, int Level3Value)
{
    /// <summary>
    /// Levels outside 0–3 throw, the same range ValidateLevel enforces.
    /// </summary>
    public int GetValue(int level) => level switch
    {
        0 => Level0Value,
        1 => Level1Value,
        2 => Level2Value,
        3 => Level3Value,
        _ => throw new ArgumentOutOfRangeException(nameof(level))
    };
}

public readonly record struct MagicDefinition(
    long Id,
    MagicType Type,
    string Name,
    CombatElement Affinity,
    int RequiredLevel1,
    long RequiredExperience1,
    int RequiredLevel2,
    long RequiredExperience2,
    int RequiredLevel3,
    long RequiredExperience3,
    int BaseManaCost,
    int ManaCostIncreaseAtLevel3,
    int MinimumPower,
    int MaximumPower,
    int MinimumPowerIncreaseAtLevel3,
    int MaximumPowerIncreaseAtLevel3,
    int CooldownMilliseconds,
    int BaseDurationMilliseconds,
    int DurationPerLevelMilliseconds,
    MagicParameters Parameters)
{
    public const int MaximumAuthoredResource = 1000000;
    public const int MaximumAuthoredPower = 1000000;
    /// <summary>
    /// One day: 86,400,000 ms.
    /// </summary>
    public const int MaximumCooldownMilliseconds = 24 * 60 * 60 * 1000;
    /// <summary>
    /// Seven days: 604,800,000 ms, still below int.MaxValue.
    /// </summary>
    public const int MaximumDurationMilliseconds = 7 * 24 * 60 * 60 * 1000;

    public MirProfile Profile => MagicTypeRules.GetProfile(Type);
    public CharacterClass RequiredClass => MagicTypeRules.GetClass(Type);

    /// <summary>
    /// Every condition must hold. The long casts compare sums without int wrap-around. The duration
    /// limit is tested at level 3, the largest level, since per-level duration is non-negative.
    /// </summary>
    public bool HasValidBalance =>
        BaseManaCost >= 0 && ManaCostIncreaseAtLevel3 >= 0 &&
        MinimumPower >= 0 && MaximumPower >= MinimumPower &&
        MinimumPowerIncreaseAtLevel3 >= 0 && MaximumPowerIncreaseAtLevel3 >= MinimumPowerIncreaseAtLevel3 &&
        BaseManaCost <= MaximumAuthoredResource &&
        ManaCostIncreaseAtLevel3 <= MaximumAuthoredResource &&
        MaximumPower <= MaximumAuthoredPower &&
        MaximumPowerIncreaseAtLevel3 <= MaximumAuthoredPower &&
        CooldownMilliseconds is >= 0 and <= MaximumCooldownMilliseconds &&
        BaseDurationMilliseconds >= 0 && DurationPerLevelMilliseconds >= 0 &&
        (long)BaseManaCost + ManaCostIncreaseAtLevel3 <= int.MaxValue &&
        (long)MinimumPower + MinimumPowerIncreaseAtLevel3 <= int.MaxValue &&
        (long)MaximumPower + MaximumPowerIncreaseAtLevel3 <= int.MaxValue &&
        BaseDurationMilliseconds + DurationPerLevelMilliseconds * 3L <= MaximumDurationMilliseconds &&
        Parameters is not null && HasValidPowerProgression &&
        MagicBehaviorParameterRules.HasValidParameters(this);

    private bool HasValidPowerProgression
    {
        get
        {
            for (var level = 0; level <= 3; level++)
            {
                // This mirrors GetPowerRange in long arithmetic. For example, MinimumPower 10 with
                // increase 30 at level 2 gives 10 + 60/3 = 30 before adjustment, and a missing
                // adjustment counts as 0.
                var minimum = MinimumPower + (long)MinimumPowerIncreaseAtLevel3 * level / 3 +
                    (Parameters.TryGetValue(MagicParameterType.MinimumPowerAdjustment, level, out var minimumAdjustment)
                        ? minimumAdjustment
                        : 0);
                var maximum = MaximumPower + (long)MaximumPowerIncreaseAtLevel3 * level / 3 +
                    (Parameters.TryGetValue(MagicParameterType.MaximumPowerAdjustment, level, out var maximumAdjustment)
                        ? maximumAdjustment
                        : 0);
                // Rejects any level where an adjustment makes power negative, inverts the range or
                // exceeds int range.
                if (minimum < 0 || maximum < minimum || maximum > int.MaxValue)
                    return false;
            }

            return true;
        }
    }

    public int GetManaCost(int level)
    {
        ValidateLevel(level);
        // Multiplying before dividing keeps fractions of thirds. For example, increase 10 at level
        // 1 gives 10*1/3 = 3, and level 3 always yields the full increase.
        return checked(BaseManaCost + (int)((long)ManaCostIncreaseAtLevel3 * level / 3));
    }

    public (int Minimum, int Maximum) GetPowerRange(int level)
    {
        ValidateLevel(level);
        var minimumAdjustment = Parameters.TryGetValue(MagicParameterType.MinimumPowerAdjustment, level,
            out var authoredMinimum) ? authoredMinimum : 0;
        var maximumAdjustment = Parameters.TryGetValue(MagicParameterType.MaximumPowerAdjustment, level,
            out var authoredMaximum) ? authoredMaximum : 0;
        // checked turns any int overflow into an OverflowException instead of a wrapped value.
        return checked((
            MinimumPower + (int)((long)MinimumPowerIncreaseAtLevel3 * level / 3) + minimumAdjustment,
            MaximumPower + (int)((long)MaximumPowerIncreaseAtLevel3 * level / 3) + maximumAdjustment));
    }

    public int GetDurationMilliseconds(int level)
    {
        ValidateLevel(level);
        // Duration grows by the whole per-level amount at each level, unlike cost and power, which
        // are split into thirds.
        return checked(BaseDurationMilliseconds + DurationPerLevelMilliseconds * level);
    }

    private static void ValidateLevel(int level)
    {
        if (level is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(level));
    }

    /// <summary>
    /// Unlike the TryGetValue lookups above, this goes through GetRequiredValue and passes the
    /// magic type along.
    /// </summary>
    public int GetParameter(MagicParameterType type, int level) =>
        Parameters.GetRequiredValue(type, level, Type);
}
