namespace PrivoRa.Shared;

/// <summary>Defines which learned magic may be used automatically and its trigger percentages.</summary>
public static class MagicAutoUseRules
{
    /// <summary>The default trigger percentage.</summary>
    public const int DefaultTriggerPercent = 70;
    /// <summary>The default defensive-magic activation.</summary>
    public const int DefaultEmergencyTriggerPercent = 40;
    /// <summary>The default pet recall activation.</summary>
    public const int DefaultSummonRecallTriggerPercent = 50;
    /// <summary>The disabled and immediate activation.</summary>
    public const int MinimumTriggerPercent = 0;
    /// <summary>The first percentage that activates only below its health threshold.</summary>
    public const int MinimumHealthTriggerPercent = 1;
    /// <summary>The highest valid trigger percentage.</summary>
    public const int MaximumTriggerPercent = 100;

    /// <summary>Determines whether a learned magic may be used automatically.</summary>
    public static bool SupportsAutoUse(MagicType type) => type is
        not (
        MagicType.Mir2Fencing or MagicType.Mir2SlashingBurst or MagicType.Mir2SpiritSword or
        MagicType.Mir2Revelation or MagicType.Mir2Reincarnation or MagicType.Mir2PetEnhancer or
        MagicType.Mir2FatalSword or MagicType.Mir2MPEater or MagicType.Mir2Hemorrhage or
        MagicType.Mir3Swordsmanship or MagicType.Mir3PotionMastery or MagicType.Mir3Assault or
        MagicType.Mir3SwirlingBlade or MagicType.Mir3SpiritSword or MagicType.Mir3Resurrection or
        MagicType.Mir3EmpoweredHealing or MagicType.Mir3GreaterPoisonDust or
        MagicType.Mir3Scarecrow or MagicType.Mir3ThunderKick or MagicType.Mir3DragonBreath or
        MagicType.Mir3MassTransparency or MagicType.Mir3GreaterHolyStrike or
        MagicType.Mir3AugmentExplosiveTalisman or MagicType.Mir3AugmentEvilSlayer or
        MagicType.Mir3AugmentPurification or MagicType.Mir3OathOfThePerished or
        MagicType.Mir3WillowDance or MagicType.Mir3VineTreeDance or MagicType.Mir3Discipline or
        MagicType.Mir3CalamityOfFullMoon or MagicType.Mir3PledgeOfBlood or
        MagicType.Mir3Karma or MagicType.Mir3TouchOfTheDeparted or
        MagicType.Mir3WaningMoon or MagicType.Mir3GhostWalk or MagicType.Mir3ElementalPuppet or
        MagicType.Mir3Rejuvenation or MagicType.Mir3Resolution or MagicType.Mir3Release or
        MagicType.Mir3BloodyFlower or MagicType.Mir3TheNewBeginning or
        MagicType.Mir3AdventOfDemon or MagicType.Mir3AdventOfDevil or MagicType.Mir3Stealth);

    /// <summary>Gets the opposing automatic magic paired with this one.</summary>
    public static MagicType GetOpposingAutoUseMagic(MagicType type) => type switch
    {
        MagicType.Mir2ProtectionField => MagicType.Mir2Rage,
        MagicType.Mir2Rage => MagicType.Mir2ProtectionField,
        MagicType.Mir3Defiance => MagicType.Mir3Might,
        MagicType.Mir3Might => MagicType.Mir3Defiance,
        _ => MagicType.None,
    };

    /// <summary>Determines whether zero means immediate recall rather than disabled use.</summary>
    public static bool SupportsZeroTrigger(MagicType type) => type is
        MagicType.Mir2SummonSkeleton or MagicType.Mir2SummonShinsu or MagicType.Mir2SummonHolyDeva or
        MagicType.Mir3SummonSkeleton or MagicType.Mir3SummonJinSkeleton or MagicType.Mir3SummonShinsu or
        MagicType.Mir3SummonDemonicCreature;

    /// <summary>Determines whether the bounded trigger is meaningful for this learned magic.</summary>
    public static bool SupportsTrigger(MagicType type) => type is
        MagicType.Mir2Vampirism or MagicType.Mir2Healing or MagicType.Mir2MassHealing or
        MagicType.Mir2EnergyShield or MagicType.Mir3GeoManipulation or MagicType.Mir3Heal or
        MagicType.Mir3MassHeal or MagicType.Mir3Transparency or MagicType.Mir3CelestialLight or
        MagicType.Mir3LifeSteal or MagicType.Mir3DarkConversion || SupportsZeroTrigger(type);

    /// <summary>Gets the default trigger percentage for a magic.</summary>
    public static int GetDefaultTriggerPercent(MagicType type) => type is
        MagicType.Mir2EnergyShield or MagicType.Mir3GeoManipulation
        or MagicType.Mir3Might or MagicType.Mir3GhostWalk ? DefaultEmergencyTriggerPercent
        : SupportsZeroTrigger(type) ? DefaultSummonRecallTriggerPercent : DefaultTriggerPercent;

    /// <summary>Determines whether a trigger percentage is valid for any automatic magic.</summary>
    public static bool IsValidTriggerPercent(int value) => value is >= MinimumTriggerPercent and <= MaximumTriggerPercent;

    /// <summary>Determines whether a trigger percentage is valid for the specified magic.</summary>
    public static bool IsValidTriggerPercent(MagicType type, int value) =>
        IsValidTriggerPercent(value) && (value >= MinimumHealthTriggerPercent || SupportsZeroTrigger(type));
}
