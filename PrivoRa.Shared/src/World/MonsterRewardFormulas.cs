/*
 * Turns a monster's health and level into its gold and experience rewards and its displayed level.
 * Gold is a base amount plus a multiple of health. Experience multiplies health by a factor picked
 * by level band, then divides by ten with rounding.
 */
using System;

namespace PrivoRa.Shared.World;

public static class MonsterRewardFormulas
{
    public const int BossLevel = 250;
    public const int NormalGoldBase = 100;
    public const int NormalGoldHealthMultiplier = 2;
    public const int BossGoldBase = 4_000;
    public const int BossGoldHealthMultiplier = 4;
    public const int ExperienceMultiplierDivisor = 10;
    public const int BaseExperienceHealthMultiplier = 25;
    public const int Level20ExperienceHealthMultiplier = 27;
    public const int Level30ExperienceHealthMultiplier = 31;
    public const int Level50ExperienceHealthMultiplier = 33;

    /// <summary>
    /// Health 1000 gives 100 + 2 * 1000 = 2100 gold; a boss with the same health gets 4000 + 4 *
    /// 1000 = 8000.
    /// </summary>
    public static int GetNormalGoldAmount(int health) =>
        GetGoldAmount(health, NormalGoldBase, NormalGoldHealthMultiplier);

    public static int GetBossGoldAmount(int health) =>
        GetGoldAmount(health, BossGoldBase, BossGoldHealthMultiplier);

    /// <summary>Bosses reveal level 250 regardless of the authored base level.</summary>
    public static int GetMonsterLevel(int level, bool boss)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(level);
        return boss ? BossLevel : level;
    }

    public static long GetMonsterExperience(int health, int level)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(health);
        ArgumentOutOfRangeException.ThrowIfNegative(level);
        // Below level 20 the factor is 25, from 20 to 29 it is 27, from 30 to 49 it is 31, and
        // from 50 up it is 33, which after the division is 2.5 to 3.3 times health.
        int healthMultiplier = level < 20 ? BaseExperienceHealthMultiplier :
            level < 30 ? Level20ExperienceHealthMultiplier :
            level < 50 ? Level30ExperienceHealthMultiplier : Level50ExperienceHealthMultiplier;
        // Adding 5 before the integer division by 10 rounds halves up: health 3 at level 0 gives
        // (75 + 5) / 10 = 8.
        return checked((long)health * healthMultiplier + 5) / ExperienceMultiplierDivisor;
    }

    private static int GetGoldAmount(int health, int goldBase, int healthMultiplier)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(health);
        // checked makes a result past int.MaxValue throw OverflowException instead of wrapping to
        // a negative amount.
        return checked(goldBase + health * healthMultiplier);
    }
}
