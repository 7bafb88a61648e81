/*
 * Computes a Taoist poison effect from magic parameters and caster stats. Duration in seconds is
 * power plus doubled dark attack. Potency is base strength plus a share of player level. Damage
 * then ticks every two seconds for the derived tick count. Checked arithmetic raises
 * OverflowException rather than wrapping.
 */
using System;

namespace PrivoRa.Shared;

public readonly record struct TaoistPoisonCalculation(
    int Potency,
    int TickCount,
    int TickIntervalMilliseconds)
{
    public int StatusDurationMilliseconds
        => checked(TickCount * TickIntervalMilliseconds);
}

public static class TaoistPoisonRules
{
    public const int TickIntervalMilliseconds = 2000;

    private const int TickIntervalSeconds = 2;
    private const int MinimumDurationSeconds = 2;
    private const int DarkAttackDurationMultiplier = 2;

    public static TaoistPoisonCalculation Calculate(
        MagicDefinition definition,
        int magicLevel,
        int playerLevel,
        int taoistPower,
        int darkAttack)
    {
        // Negative dark attack counts as zero, and results below two seconds are raised to two.
        int duration = Math.Max(
            MinimumDurationSeconds,
            checked(taoistPower
                + Math.Max(0, darkAttack) * DarkAttackDurationMultiplier));

        // A PlayerLevelDivisor parameter of zero throws DivideByZeroException.
        int potency = checked(
            definition.GetParameter(MagicParameterType.PoisonStrength, magicLevel)
            + playerLevel / definition.GetParameter(
                MagicParameterType.PlayerLevelDivisor,
                magicLevel));

        // One extra tick is added after flooring. For example, power 7 and dark attack 3 give 13
        // seconds, which is 6 ticks plus 1, so 7 ticks and a 14000 ms status.
        int ticks = checked(
            Math.Max(
                1,
                duration / TickIntervalSeconds)
            + 1);

        return new TaoistPoisonCalculation(
            potency,
            ticks,
            TickIntervalMilliseconds);
    }
}
