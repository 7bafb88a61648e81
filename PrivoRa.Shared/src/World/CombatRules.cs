using PrivoRa.Shared.Networking;

namespace PrivoRa.Shared.World;

/// <summary>
/// Targeting, attack timing and regeneration rules that the client predicts and the server
/// enforces.
/// </summary>
public static class CombatRules
{
    public const int BaseAttackIntervalMilliseconds = 1400;
    /// <summary>
    /// No attack interval is shorter than the 600 ms body action lock.
    /// </summary>
    public const int MinimumAttackIntervalMilliseconds = 600;
    public const int AttackSpeedBonusPercentPerPoint = 5;
    public const int FuryBonusPercentPerPower = 10;
    public const int ProjectileMillisecondsPerCell = 48;

    /// <summary>
    /// Peace attacks no player, Group and Guild spare their own members, RedBrown attacks only
    /// illegal attackers and All attacks everyone.
    /// </summary>
    public static bool CanAttackPlayerTarget(AttackMode mode, bool sharesGroup, bool sharesGuild, bool isRedBrown) => mode switch
    {
        AttackMode.Peace => false,
        AttackMode.Group => !sharesGroup,
        AttackMode.Guild => !sharesGuild,
        AttackMode.RedBrown => isRedBrown,
        AttackMode.All => true,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// A controlled monster is attacked as its owner would be, and one's own never.
    /// </summary>
    public static bool CanAttackControlledTarget(AttackMode mode, bool ownedBySelf, bool sharesGroup, bool sharesGuild, bool ownerIsRedBrown) =>
        !ownedBySelf && CanAttackPlayerTarget(mode, sharesGroup, sharesGuild, ownerIsRedBrown);

    /// <summary>
    /// Each AttackSpeed point is 5 percent; SlowAttack and negative values count against it.
    /// </summary>
    public static int GetPlayerAttackSpeedBonusPercent(int attackSpeed) =>
        checked(attackSpeed * AttackSpeedBonusPercentPerPoint);

    /// <summary>
    /// The base interval shortened by the attack speed bonus and active fury: 4 points of attack
    /// speed (20 percent) give 1400 - 280 = 1120 ms. Never below the action lock, never above
    /// twice the base.
    /// </summary>
    public static int GetPlayerAttackInterval(int attackSpeed, int furyPower)
    {
        long bonus = GetPlayerAttackSpeedBonusPercent(attackSpeed) + (long)furyPower * FuryBonusPercentPerPower;
        long interval = BaseAttackIntervalMilliseconds - BaseAttackIntervalMilliseconds * bonus / 100;
        return (int)Math.Clamp(interval, MinimumAttackIntervalMilliseconds, 2L * BaseAttackIntervalMilliseconds);
    }

    /// <summary>
    /// Health regained per 8 s regeneration tick: 2 percent of the maximum, at least 1.
    /// </summary>
    public static int GetNaturalHealthRegeneration(int maximumHealth) => Math.Max(1, maximumHealth / 50);

    /// <summary>
    /// Frozen and paralysed players can neither move, attack nor cast.
    /// </summary>
    public static bool RestrictsPlayerActions(MonsterStatusKind kind) =>
        kind is MonsterStatusKind.Frozen or MonsterStatusKind.Paralysis;

    /// <summary>
    /// Flight time of the frost tiger's ranged attack over a Chebyshev distance in cells.
    /// </summary>
    public static int GetFrostTigerRangeImpactMilliseconds(int distance) =>
        Math.Max(1, distance * ProjectileMillisecondsPerCell);

    /// <summary>
    /// Flight time of a Mir3 monster projectile; every image flies at the same speed.
    /// </summary>
    public static int GetZirconMonsterProjectileTravelMilliseconds(Mir3MonsterImage image, int distance) =>
        Math.Max(1, distance * ProjectileMillisecondsPerCell);
}
