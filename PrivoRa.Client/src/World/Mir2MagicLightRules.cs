/*
 * Picks an optional light for a magic effect: a radius, a hold time in milliseconds and a combat
 * element. Callers first choose a role with GetImpactRole, GetLoopRole or GetMeleeArtRole, or pass
 * a role such as Cast or Projectile themselves. GetLight then combines the radius and hold time
 * from GetLevels with the element from GetElement. No state is kept, so calls can come in any
 * order.
 */
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>
/// 从 MagicType/Graphics 运行客户端蓝本中重建光表选择与衰减契约。
/// </summary>
internal static class Mir2MagicLightRules
{
    /// <summary>
    /// Returns null only for Unlit; any other role gets numbers from GetLevels and an element from
    /// GetElement. For example, FIRESTORM with GetImpactRole gives AreaImpact, so the result is
    /// (20, 70, Fire).
    /// </summary>
    public static (int Radius, int HoldMs, CombatElement Element)? GetLight(
        MagicType magic, Mir2MagicLightRole role)
    {
        // This check must come before GetLevels, because GetLevels has no arm for Unlit and would
        // throw.
        if (role == Mir2MagicLightRole.Unlit)
        {
            return null;
        }

        var (radius, holdMs) = GetLevels(role);
        return (radius, holdMs, GetElement(magic));
    }

    /// <summary>
    /// Magics not listed here fall to Impact, the smallest impact light (10, 35). For example,
    /// THUNDERBOLT maps to GreaterAreaImpact, so GetLight returns (50, 80, Lightning).
    /// </summary>
    public static Mir2MagicLightRole GetImpactRole(MagicType magic)
    {
        return magic switch
        {
            MagicType.MPEL or MagicType.AMYOUNSUL or MagicType.FIRESTORM
                or MagicType.THUNDERSTORM or MagicType.HWOISAN
                or MagicType.MAGICRESIST or MagicType.TRAPOCT or MagicType.BIGEXPLOSION
                => Mir2MagicLightRole.AreaImpact,
            MagicType.THUNDERBOLT or MagicType.FIREBALL or MagicType.FIREBALL2
                or MagicType.RIGHTEOUSNESS
                => Mir2MagicLightRole.GreaterAreaImpact,
            MagicType.SUMMONSKELLY or MagicType.MUDSTONE or MagicType.ULTIMATEENHANCER
                or MagicType.BLINK or MagicType.TAMMING or MagicType.MOONLIGHT
                or MagicType.RESILIENCE
                => Mir2MagicLightRole.Buff,
            MagicType.ENCHANTARMOUR or MagicType.ENERGYREPULSOR
                or MagicType.TRAPHEXAGON or MagicType.ICEATTACK
                => Mir2MagicLightRole.LesserBuff,
            _ => Mir2MagicLightRole.Impact,
        };
    }

    /// <summary>
    /// FIRESTORM is both an AreaImpact here and Sustained as a loop, so its loop light is (60, 60)
    /// rather than (20, 70). ELECTRICSHOCK, MAGICBEAT and DEJIWONHO loop unlit, so GetLight returns
    /// null for them even though GetElement would give Holy.
    /// </summary>
    public static Mir2MagicLightRole GetLoopRole(MagicType magic) => magic switch
    {
        MagicType.ELECTRICSHOCK or MagicType.MAGICBEAT or MagicType.DEJIWONHO
            => Mir2MagicLightRole.Unlit,
        MagicType.GROUPTELEPORT or MagicType.FIRESTORM
            => Mir2MagicLightRole.Sustained,
        _ => Mir2MagicLightRole.LesserBuff,
    };

    /// <summary>
    /// The four listed magics get LesserMeleeArt (10, 50), and every other magic gets MeleeArt (20,
    /// 70).
    /// </summary>
    public static Mir2MagicLightRole GetMeleeArtRole(MagicType magic)
        => magic is MagicType.SHIELDREPULSOR or MagicType.FRIENDSHIP
            or MagicType.VORTEXASS or MagicType.CRICUT
                ? Mir2MagicLightRole.LesserMeleeArt
                : Mir2MagicLightRole.MeleeArt;

    /// <summary>
    /// Unlit and any other role missing from this list throw ArgumentOutOfRangeException, so
    /// callers reach this method only through GetLight, which screens out Unlit first.
    /// </summary>
    private static (int Radius, int HoldMs) GetLevels(Mir2MagicLightRole role)
        => role switch
        {
            Mir2MagicLightRole.Cast => (10, 35),
            Mir2MagicLightRole.Projectile => (35, 35),
            Mir2MagicLightRole.Impact => (10, 35),
            Mir2MagicLightRole.AreaImpact => (20, 70),
            Mir2MagicLightRole.GreaterAreaImpact => (50, 80),
            Mir2MagicLightRole.Buff => (20, 80),
            Mir2MagicLightRole.LesserBuff => (20, 40),
            Mir2MagicLightRole.Sustained => (60, 60),
            Mir2MagicLightRole.MeleeArt => (20, 70),
            Mir2MagicLightRole.LesserMeleeArt => (10, 50),
            _ => throw new ArgumentOutOfRangeException(nameof(role)),
        };

    /// <summary>
    /// The element depends only on the magic and not on the role, so a magic keeps the same element
    /// in every phase that is lit. Magics not listed here get None.
    /// </summary>
    private static CombatElement GetElement(MagicType magic)
        => magic switch
        {
            MagicType.FIREWIND or MagicType.FIRESHIELD
                or MagicType.FIRE or MagicType.FIREBOOM or MagicType.FIRESTORM
                or MagicType.MPEL or MagicType.FIRE2 or MagicType.BIGEXPLOSION
                or MagicType.GAPE or MagicType.HWOISAN or MagicType.VORTEXASS
                or MagicType.GROUPTELEPORT or MagicType.FIRECHARM
                => CombatElement.Fire,
            MagicType.ICEARROW or MagicType.ICEWOMAN
                or MagicType.AMYOUNSUL or MagicType.TRAPOCT
                => CombatElement.Ice,
            MagicType.TURN or MagicType.THUNDERSTORM
                or MagicType.LIGHTBALL or MagicType.FANG
                or MagicType.SAHWAK or MagicType.MIRE or MagicType.WHEATHER
                => CombatElement.Wind,
            MagicType.FIREBALL or MagicType.FIREBALL2 or MagicType.RIGHTEOUSNESS
                or MagicType.NEARSTONE or MagicType.NINESTONES or MagicType.STONESTORM
                => CombatElement.Phantom,
            MagicType.ENERGYREPULSOR or MagicType.TRAPHEXAGON
                or MagicType.MUDSTONE or MagicType.BLINK or MagicType.TAMMING
                or MagicType.MOONLIGHT or MagicType.HIDE or MagicType.SNAKE
                or MagicType.SLOWDOWN
                => CombatElement.Dark,
            MagicType.MAGICRESIST or MagicType.ENCHANTER or MagicType.HOLYMULTI
                or MagicType.CURE or MagicType.DIVINEMIGHT
                or MagicType.ELECTRICSHOCK or MagicType.MAGICBEAT
                or MagicType.DEJIWONHO
                => CombatElement.Holy,
            MagicType.THUNDER or MagicType.LIGHTBODY or MagicType.THUNDERBOLT
                or MagicType.RESILIENCE or MagicType.ENCHANTARMOUR or MagicType.ICEATTACK
                or MagicType.PHANTOMSTORM or MagicType.FLAMEWING
                or MagicType.SOULANGEL or MagicType.DIVINEMIGHTSELF
                or MagicType.REVELATION or MagicType.KILL
                => CombatElement.Lightning,
            _ => CombatElement.None,
        };
}
