using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>
/// Elemental damage as the client estimates it. Each point of a target's resistance to an element
/// takes 10 percent off that element's damage and each point below zero adds 10 percent, so 10
/// resists it fully and -10 doubles it.
/// </summary>
internal static class ElementalDamageRules
{
    private const int PercentPerResistancePoint = 10;
    private const int MaximumResistance = 10;

    /// <summary>
    /// Every element that carries damage, in CombatElement order; None is left out.
    /// </summary>
    public static IReadOnlyList<CombatElement> ConcreteElements { get; } =
    [
        CombatElement.Fire,
        CombatElement.Ice,
        CombatElement.Lightning,
        CombatElement.Wind,
        CombatElement.Holy,
        CombatElement.Dark,
        CombatElement.Phantom
    ];

    /// <summary>
    /// The elemental attacks run from FireAttack to PhantomAttack in CombatElement order.
    /// </summary>
    public static StatType GetAttackStat(CombatElement element)
        => (StatType)((int)StatType.FireAttack + GetIndex(element));

    public static StatType GetResistanceStat(CombatElement element)
        => (StatType)((int)StatType.FireResistance + GetIndex(element));

    /// <summary>
    /// Rounds down and saturates at int.MaxValue; negative damage gives 0.
    /// </summary>
    public static int ApplyResistance(long damage, int resistance)
    {
        if (damage <= 0)
            return 0;
        decimal scaled = damage * (decimal)GetPercent(resistance) / 100m;
        return scaled >= int.MaxValue ? int.MaxValue : (int)decimal.Floor(scaled);
    }

    public static double EstimateResistance(double damage, int resistance)
        => Math.Max(0d, damage) * GetPercent(resistance) / 100d;

    /// <summary>
    /// A spell of one element: its power above the target's magic armour plus twice the caster's
    /// attack in that element, all of it reduced by the target's resistance to the element.
    /// </summary>
    public static int ApplyMagicDamage(int magicPower, int magicArmour, int elementalAttack, int resistance)
        => ApplyResistance(
            Math.Max(0L, (long)magicPower - magicArmour) + 2L * Math.Max(0, elementalAttack),
            resistance);

    public static double EstimateMagicDamage(double magicPower, double magicArmour, int elementalAttack, int resistance)
        => EstimateResistance(
            Math.Max(0d, magicPower - magicArmour) + 2d * Math.Max(0, elementalAttack),
            resistance);

    private static int GetPercent(int resistance)
        => 100 - Math.Clamp(resistance, -MaximumResistance, MaximumResistance) * PercentPerResistancePoint;

    private static int GetIndex(CombatElement element)
        => element is >= CombatElement.Fire and <= CombatElement.Phantom
            ? element - CombatElement.Fire
            : throw new ArgumentOutOfRangeException(nameof(element));
}
