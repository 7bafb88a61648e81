/*
 * Adds elemental damage to Auto Play physical and magic damage, as exact integers (Apply) or as
 * double estimates (Estimate). A magic affinity overrides the stats affinity. When an affinity
 * results, only that element counts. Otherwise each concrete element adds the attacker's attack
 * stat scaled by the target's resistance. Physical hits weight elemental attack by 1 and
 * no-affinity magic weights it by 2.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.World;

internal static class AutoPlayElementalDamage
{
    /// <summary>
    /// Resistance used when no target stats are given, as the estimate methods allow.
    /// </summary>
    private const int UnknownResistance = 5;

    public static int ApplyPhysical(
        int physicalDamage,
        CombatElement magicAffinity,
        CombatElement statsAffinity,
        Stats attacker,
        Stats target)
    {
        var affinity = ResolveAffinity(magicAffinity, statsAffinity);
        var total = Math.Max(0, physicalDamage);
        // With an affinity, only that element's bonus is added on top of the floored physical
        // damage.
        if (affinity is not CombatElement.None)
            return Combine(total, ApplyAttack(affinity, 1, attacker, target));

        // No affinity: every concrete element in which the attacker has attack adds its share.
        foreach (var element in ElementalDamageRules.ConcreteElements)
            total = Combine(total, ApplyAttack(element, 1, attacker, target));
        return total;
    }

    public static double EstimatePhysical(
        double physicalDamage,
        CombatElement magicAffinity,
        CombatElement statsAffinity,
        Stats attacker,
        Stats? target = null)
    {
        var affinity = ResolveAffinity(magicAffinity, statsAffinity);
        var total = Math.Max(0, physicalDamage);
        if (affinity is not CombatElement.None)
            return total + EstimateAttack(affinity, 1, attacker, target);

        foreach (var element in ElementalDamageRules.ConcreteElements)
            total += EstimateAttack(element, 1, attacker, target);
        return total;
    }

    public static int ApplyMagic(
        int magicPower,
        int magicArmour,
        CombatElement magicAffinity,
        CombatElement statsAffinity,
        Stats attacker,
        Stats target)
    {
        var affinity = ResolveAffinity(magicAffinity, statsAffinity);
        // A single affinity hands the whole calculation to the shared magic formula, with that
        // element's attack and resistance.
        if (affinity is not CombatElement.None)
        {
            return ElementalDamageRules.ApplyMagicDamage(
                magicPower,
                magicArmour,
                Math.Max(0, attacker[ElementalDamageRules.GetAttackStat(affinity)]),
                GetResistance(affinity, target));
        }

        // Without an affinity, base magic damage is power minus armour, floored at 0; for example,
        // 30 power against 40 armour gives 0 before elemental bonuses.
        var total = Math.Max(0, magicPower - magicArmour);
        foreach (var element in ElementalDamageRules.ConcreteElements)
            total = Combine(total, ApplyAttack(element, 2, attacker, target));
        return total;
    }

    public static double EstimateMagic(
        double magicPower,
        double magicArmour,
        CombatElement magicAffinity,
        CombatElement statsAffinity,
        Stats attacker,
        Stats? target = null)
    {
        var affinity = ResolveAffinity(magicAffinity, statsAffinity);
        if (affinity is not CombatElement.None)
        {
            return ElementalDamageRules.EstimateMagicDamage(
                magicPower,
                magicArmour,
                Math.Max(0, attacker[ElementalDamageRules.GetAttackStat(affinity)]),
                GetResistance(affinity, target));
        }

        var total = Math.Max(0, magicPower - magicArmour);
        foreach (var element in ElementalDamageRules.ConcreteElements)
            total += EstimateAttack(element, 2, attacker, target);
        return total;
    }

    private static CombatElement ResolveAffinity(
        CombatElement magicAffinity,
        CombatElement statsAffinity)
        => magicAffinity is CombatElement.None ? statsAffinity : magicAffinity;

    private static int ApplyAttack(
        CombatElement element,
        int multiplier,
        Stats attacker,
        Stats target)
    {
        var attack = Math.Max(0, attacker[ElementalDamageRules.GetAttackStat(element)]);
        // Zero attack skips the resistance rule. Otherwise the attack is widened to long before
        // multiplying, so attack times 2 cannot overflow int.
        return attack == 0
            ? 0
            : ElementalDamageRules.ApplyResistance(
                (long)attack * multiplier,
                GetResistance(element, target));
    }

    private static double EstimateAttack(
        CombatElement element,
        int multiplier,
        Stats attacker,
        Stats? target)
    {
        var attack = Math.Max(0, attacker[ElementalDamageRules.GetAttackStat(element)]);
        return attack == 0
            ? 0
            : ElementalDamageRules.EstimateResistance(
                (double)attack * multiplier,
                GetResistance(element, target));
    }

    /// <summary>
    /// Only a null target falls back to UnknownResistance.
    /// </summary>
    private static int GetResistance(CombatElement element, Stats? target)
        => target?[ElementalDamageRules.GetResistanceStat(element)] ?? UnknownResistance;

    /// <summary>
    /// Adds in long and clamps, so int.MaxValue plus 1 returns int.MaxValue instead of wrapping to
    /// a negative value.
    /// </summary>
    private static int Combine(int first, int second)
    {
        var sum = (long)first + second;
        return sum >= int.MaxValue ? int.MaxValue : (int)sum;
    }
}
