using PrivoRa.Shared;

namespace PrivoRa.Client.World;

/// <summary>
/// Warrior charges: magics that are not cast but armed through a charge request and spent by the
/// next melee attack.
/// </summary>
internal static class MagicChargeRules
{
    /// <summary>
    /// A charge that is not used within this time is lost.
    /// </summary>
    public const int ExpiringChargeLifetimeMilliseconds = 10_000;

    /// <summary>
    /// Every charge, the one an attack spends first leading: BladeStorm is the highest-priority
    /// Mir 3 charge.
    /// </summary>
    public static IReadOnlyList<MagicType> AttackPriority { get; } =
    [
        MagicType.Mir3BladeStorm,
        MagicType.Mir3DragonRise,
        MagicType.Mir3FlamingSword,
        MagicType.Mir2FlamingSword,
        MagicType.Mir2TwinDrakeBlade
    ];

    public static bool IsChargeMagic(MagicType magic) => AttackPriority.Contains(magic);

    /// <summary>
    /// FlamingSword and DragonRise expire when not used in time; the other charges last until the
    /// next attack, given as 0.
    /// </summary>
    public static int GetLifetimeMilliseconds(MagicType magic)
        => magic is MagicType.Mir2FlamingSword or MagicType.Mir3FlamingSword or MagicType.Mir3DragonRise
            ? ExpiringChargeLifetimeMilliseconds
            : 0;

    /// <summary>
    /// Arming FlamingSword lights the blade, so its cast animation plays when the charge is
    /// granted; the other charges show only on the attack that spends them.
    /// </summary>
    public static bool HasChargePresentation(MagicType magic)
        => magic is MagicType.Mir2FlamingSword or MagicType.Mir3FlamingSword;

    /// <summary>
    /// A charge cannot be armed again within the attack action that spends it; other magics have
    /// no minimum.
    /// </summary>
    public static int GetMinimumCooldownMilliseconds(MagicType magic)
        => IsChargeMagic(magic) ? MagicTimingRules.ActionMilliseconds : 0;
}
