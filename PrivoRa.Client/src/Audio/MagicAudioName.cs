namespace PrivoRa.Client.Audio;

/// <summary>
/// Clip names in a profile's Magic.maau library: each member's name is the entry name that
/// MagicAudioCatalog reads, grouped as its Mir2 and Mir3 class lists are.
/// </summary>
internal enum MagicAudioName
{
    // Mir2Warrior
    SlayingMale, SlayingFemale, Thrusting, HalfMoon, TwinDrakeBlade, FlamingSword, CrossHalfMoon, EntrapmentCast,
    /// <summary>
    /// Member values are implicit and run from zero in listed order, so inserting a member anywhere
    /// renumbers every member after it. Male and Female members, such as LionRoarMale and
    /// LionRoarFemale, are separate clips for one skill.
    /// </summary>
    EntrapmentImpact, LionRoarMale, LionRoarFemale, BladeAvalanche, ProtectionField, Rage,
    // Mir2Wizard
    FireBallCast, FireBallTravel, FireBallImpact, Repulsion, GreatFireBallCast, GreatFireBallTravel,
    /// <summary>
    /// One skill may be split into several members by suffixes such as Cast, Travel, Impact or
    /// Effect. GreatFireBall has three members, while ThunderBolt has only one.
    /// </summary>
    GreatFireBallImpact, HellFireCast, HellFireEffect, ThunderBolt, TeleportCast, TeleportIn, FireBangCast,
    FireBangEffect, FireWallCast, FireWallEffect, Lightning, FrostCrunchCast, FrostCrunchTravel, FrostCrunchImpact,
    ThunderStorm, MagicShield, TurnUndeadCast, TurnUndeadEffect, VampirismCast, VampirismEffect, VampirismReturn,
    IceStormCast, IceStormEffect, FlameDisruptor, FlameField, BlizzardCast, MeteorStrikeCast, MeteorStrikeTarget,
    MeteorStrikeWorld, MagicBooster, Mirroring, MirroringReturn,
    // Mir2Taoist
    HealingCast, HealingTarget, PoisoningCast, PoisoningTarget, SoulFireBallCast, SoulFireBallTravel,
    SoulFireBallImpact, Hiding, MassHidingTravel, MassHidingImpact, SoulShieldTravel, SoulShieldImpact,
    RevelationCast, BlessedArmourTravel, BlessedArmourImpact, EnergyRepulsor, TrapCast, TrapEffect,
    PurificationCast, MassHealingCast, MassHealingEffect, HallucinationTravel, HallucinationImpact,
    UltimateEnchancer, ReincarnationWorld, ReincarnationChannel, CurseImpact, PoisonCloud, PlagueTravel,
    PlagueImpact, EnergyShieldTarget,
    // Mir2Assassin
    FatalSword, DoubleSlashFirst, DoubleSlashSecond, Haste, FlashDashMale, FlashDashFemale, LightBody,
    HeavenlySword, FireBurst, AssassinTrap, PoisonSword, MoonLight, MPEaterTarget, MPEaterReturn, SwiftFeet,
    Hemorrhage, CresentSlash, DanceOfSwallowsOut, DanceOfSwallowsIn,
    // Mir3Warrior
    Mir3SlayingMale, Mir3SlayingFemale, Mir3Thrusting, Mir3HalfMoon, Mir3FlamingSword, Mir3DragonRise,
    Mir3BladeStorm, Mir3DestructiveSurge, Mir3Teleportation, Mir3Defiance, Mir3Might, Mir3Assault, Mir3SwiftBlade,
    Mir3ReflectDamage,
    // Mir3Wizard
    Mir3FireBallCast, Mir3FireBallTravel, Mir3FireBallImpact, Mir3LightningBallCast, Mir3LightningBallTravel,
    Mir3LightningBallImpact, Mir3IceBoltCast, Mir3IceBoltTravel, Mir3IceBoltImpact, Mir3GustBlastCast,
    Mir3GustBlastTravel, Mir3GustBlastImpact, Mir3Repulsion, Mir3AdamantineFireBallCast,
    Mir3AdamantineFireBallTravel, Mir3AdamantineFireBallImpact, Mir3LightningStrikeCast, Mir3LightningStrikeImpact,
    Mir3IceBladesCast, Mir3IceBladesTravel, Mir3IceBladesImpact, Mir3CycloneCast, Mir3CycloneImpact,
    Mir3ScortchedEarth, Mir3LightningBeam, Mir3FrozenEarthCast, Mir3FrozenEarthImpact, Mir3BlowEarthCast,
    Mir3BlowEarthImpact, Mir3FireWallCast, Mir3ExpelUndeadCast, Mir3ExpelUndeadImpact, Mir3MagicShield,
    Mir3FireStormCast, Mir3FireStormImpact, Mir3LightningWaveCast, Mir3LightningWaveImpact, Mir3IceStormCast,
    Mir3IceStormImpact, Mir3DragonTornadoCast, Mir3DragonTornadoImpact, Mir3ChainLightningCast,
    Mir3ChainLightningImpact,
    // Mir3Taoist
    Mir3HealCast, Mir3HealImpact, Mir3PoisonDustCast, Mir3PoisonDustImpact, Mir3ExplosiveTalismanCast,
    Mir3ExplosiveTalismanTravel, Mir3ExplosiveTalismanImpact, Mir3EvilSlayerCast, Mir3EvilSlayerTravel,
    Mir3EvilSlayerImpact, Mir3GreaterEvilSlayerCast, Mir3GreaterEvilSlayerTravel, Mir3GreaterEvilSlayerImpact,
    Mir3MagicResistanceTravel, Mir3MagicResistanceImpact, Mir3ResilienceTravel, Mir3ResilienceImpact,
    Mir3Invisibility, Mir3MassInvisibilityTravel, Mir3MassInvisibilityImpact, Mir3TrapOctagonCast,
    Mir3TrapOctagonImpact, Mir3TaoistCombatKick, Mir3MassHealCast, Mir3MassHealImpact, Mir3ElementalBuffTravel,
    Mir3ElementalBuffImpact, Mir3Resurrection, Mir3PurificationCast, Mir3PurificationImpact, Mir3CelestialLight,
    Mir3ImprovedExplosiveTalismanImpact,
    // Mir3Assassin
    Mir3PoisonousCloud, Mir3Cloak, Mir3FullBloom, Mir3WhiteLotus, Mir3RedLotus, Mir3SweetBrier, Mir3SweetBrierMale,
    /// <summary>
    /// Mir3SweetBrier on the line above is a member in its own right, separate from the Male and
    /// Female members.
    /// </summary>
    Mir3SweetBrierFemale, Mir3Karma, Mir3WraithGrip, Mir3HellFire, Mir3Abyss, Mir3DanceOfSwallow, Mir3DragonRepulse,
    Mir3DragonRepulseSpike, Mir3FlashOfLight, Mir3RagingWind, Mir3Evasion
}
