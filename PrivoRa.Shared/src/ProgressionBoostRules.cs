/*
 * Scales amounts and chances by a percentage bonus, with a negative total percentage floored at
 * zero.
 */
namespace PrivoRa.Shared;

public static class ProgressionBoostRules
{
    public static long Apply(long amount, int bonusPercent)
        => checked(amount * Math.Max(0, 100L + bonusPercent)) / 100L;

    public static int Apply(int amount, int bonusPercent)
        => (int)Math.Min(int.MaxValue, Apply((long)amount, bonusPercent));

    /// <summary>
    /// With oneInChance 10 and bonus 50, the roll draws below 1000 and succeeds under 150, a 15%
    /// chance.
    /// </summary>
    public static bool RollKnowledge(int oneInChance, int bonusPercent, Random random)
        => oneInChance > 0 && random.NextInt64(oneInChance * 100L) < Math.Max(0, 100L + bonusPercent);
}
