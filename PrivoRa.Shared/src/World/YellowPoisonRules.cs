using System;

namespace PrivoRa.Shared.World;

/// <summary>
/// Mirror Mir 3's process and acceptance tests: yellow poison multiplies incoming
/// damage by 1.5 on monsters and by 1.2 on player characters.
/// </summary>
public static class YellowPoisonRules
{
    public const int MonsterIncomingDamageBonusPercent = 50;
    public const int PlayerIncomingDamageBonusPercent = 20;

    public static int ApplyMonsterDamage(int damage) =>
        ApplyDamageBonus(damage, MonsterIncomingDamageBonusPercent);

    public static int ApplyPlayerDamage(int damage) =>
        ApplyDamageBonus(damage, PlayerIncomingDamageBonusPercent);

    private static int ApplyDamageBonus(int damage, int bonusPercent)
    {
        // Zero or negative damage throws rather than passing through.
        if (damage <= 0) throw new ArgumentOutOfRangeException(nameof(damage));
        // Truncates toward zero and caps at int.MaxValue, e.g. 7 on a monster gives 10.
        return (int)Math.Min(int.MaxValue, (long)damage * (100 + bonusPercent) / 100);
    }
}
