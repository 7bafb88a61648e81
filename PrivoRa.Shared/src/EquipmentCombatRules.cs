using System;

namespace PrivoRa.Shared;

/// <summary>
/// Pure rules for equipment effects that are independent of the server's
/// stateful monster AI and networking system.
/// </summary>
public static class EquipmentCombatRules
{
    /// <summary>
    /// True when a magic resistance successfully resists a harmful magic.
    /// Player-sourced damage is denominator 50, all other sources 20.
    /// </summary>
    public static bool ResistsMagic(int resistance, bool playerSource, Random random)
        => resistance > 0 && random.Next(playerSource ? 50 : 20) < resistance;

    /// <summary>
    /// True when poison resistance blocks poison application. Player sources
    /// use denominator 40, all others use 20. Caller owns poisoning and timer.
    /// </summary>
    public static bool ResistsPoison(int resistance, bool playerSource, Random random)
        => resistance > 0 && random.Next(playerSource ? 40 : 20) < resistance;

    /// <summary>
    /// True when a slow attack succeeds. Targets below level 60 use
    /// denominator 20, level 60 and above use 40.
    /// </summary>
    public static bool Slows(int power, int targetLevel, Random random)
        => power > 0 && random.Next(targetLevel < 60 ? 20 : 40) < power;

    /// <summary>
    /// True when a freeze attack succeeds. DB power uses denominator 1000.
    /// </summary>
    public static bool Freezes(int power, Random random) => random.Next(1000) <= power;

    /// <summary>
    /// True when poison attack power successfully applies poison. DB power
    /// uses denominator 20. Caller owns the poison attacker/timer.
    /// </summary>
    public static bool Poisons(int power, Random random) => power > 0 && random.Next(20) < power;
}
