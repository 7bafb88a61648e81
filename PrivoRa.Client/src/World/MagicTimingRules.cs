using PrivoRa.Shared;

namespace PrivoRa.Client.World;

/// <summary>
/// How long a cast holds the caster, when the next magic may follow, and which cooldowns a cast
/// starts, as the client predicts them before the server's result arrives.
/// </summary>
internal static class MagicTimingRules
{
    /// <summary>
    /// A cast is one body action, as long as an attack's action lock.
    /// </summary>
    public const int ActionMilliseconds = 600;

    /// <summary>
    /// Magics that act on the caster alone; casting them keeps the caster's facing.
    /// </summary>
    private static readonly HashSet<MagicType> SelfMagics =
    [
        MagicType.Mir2ProtectionField, MagicType.Mir2Rage, MagicType.Mir2CounterAttack, MagicType.Mir2Fury,
        MagicType.Mir2Teleport, MagicType.Mir2MagicShield, MagicType.Mir2MagicBooster, MagicType.Mir2Hiding,
        MagicType.Mir2EnergyShield, MagicType.Mir2Haste, MagicType.Mir2LightBody, MagicType.Mir2MoonLight,
        MagicType.Mir2SwiftFeet,
        MagicType.Mir3Defiance, MagicType.Mir3Might, MagicType.Mir3Endurance, MagicType.Mir3ReflectDamage,
        MagicType.Mir3Teleportation, MagicType.Mir3MagicShield, MagicType.Mir3Renounce, MagicType.Mir3MirrorImage,
        MagicType.Mir3Transparency, MagicType.Mir3CelestialLight, MagicType.Mir3StrengthOfFaith,
        MagicType.Mir3Cloak, MagicType.Mir3DarkConversion, MagicType.Mir3DragonRepulse, MagicType.Mir3Evasion,
        MagicType.Mir3RagingWind, MagicType.Mir3Stealth
    ];

    /// <summary>
    /// Every magic takes one action at every level; the level is checked, not used.
    /// </summary>
    public static int GetActionMilliseconds(MagicType magic, int level)
    {
        if (level is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(level));
        return ActionMilliseconds;
    }

    /// <summary>
    /// The body stays busy for the whole cast action.
    /// </summary>
    public static int GetBodyActionMilliseconds(MagicType magic, int level) => GetActionMilliseconds(magic, level);

    /// <summary>
    /// Cast magics share one interval between casts. Charges are armed by request and toggles are
    /// switched, so neither waits for it.
    /// </summary>
    public static bool UsesSharedCastInterval(MagicType magic)
        => magic != MagicType.None
            && !MagicChargeRules.IsChargeMagic(magic)
            && !MagicToggleRules.IsPersistent(magic);

    /// <summary>
    /// The next magic may start once this cast's action is over.
    /// </summary>
    public static int GetSharedCastIntervalMilliseconds(MagicType magic, int actionMilliseconds)
        => actionMilliseconds > 0
            ? actionMilliseconds
            : throw new ArgumentOutOfRangeException(nameof(actionMilliseconds));

    /// <summary>
    /// A magic's own cooldown is held by the caster, whoever the cast targets.
    /// </summary>
    public static bool UsesCasterCooldown(MagicType magic, bool targetsSelf) => magic != MagicType.None;

    /// <summary>
    /// The cooldown a cast starts: the magic's own, except for charges (granted by the charge
    /// result), passives, and CelestialLight, whose cooldown starts only when it saves the caster.
    /// </summary>
    public static int GetCastCooldownMilliseconds(MagicType magic, int cooldownMilliseconds)
        => MagicChargeRules.IsChargeMagic(magic)
            || magic == MagicType.Mir3CelestialLight
            || MagicTypeRules.IsPassive(magic)
                ? 0
                : cooldownMilliseconds;

    public static bool ChangesDirectionOnCast(MagicType magic) => !SelfMagics.Contains(magic);
}
