namespace PrivoRa.Shared.World;

public static class PvpMagicRules
{
    /// <summary>Mir 3 Fire Wall continuation cap for held automatic casting.</summary>
    public const int MaximumAutoFireWallCasts = 3;
    /// <summary>Mir 3 Aoe Explosion caps every player-versus-player hit at 500 damage.</summary>
    public const int MaximumDemonExplosionDamage = 500;

    /// <summary>
    /// Every other spell is uncapped.
    /// </summary>
    public static int GetMaximumDamage(MagicType magic) =>
        magic == MagicType.Mir3DemonExplosion ? MaximumDemonExplosionDamage : int.MaxValue;

    /// <summary>Mir 3 Firecharm scales only Power after the 180% base: 240/300/360.</summary>
    public static int GetHeavenlySwordPowerPercent(int level) =>
        180 + 60 * level;

    public static int GetDamagePercent(MagicType magic) =>
        magic is MagicType.Mir2HeavenlySword or MagicType.Mir3FlashOfLight ? 70 : 100;

    /// <summary>Mir 2 Heavenly Sword has pure physical damage and is the only Firecharm consumer.</summary>
    public static CombatElement GetAffinity(MagicType magic, CombatElement authoredAffinity) =>
        magic == MagicType.Mir2HeavenlySword ? CombatElement.None : authoredAffinity;

    public static int ScaleDamage(MagicType magic, int damage)
    {
        // Truncates toward zero, e.g. 101 at 70% gives 70; checked throws instead of wrapping.
        return checked((int)((long)damage * GetDamagePercent(magic) / 100));
    }
}
