/*
 * Checks that a magic definition carries exactly the parameter types its magic type needs, using a
 * fixed table from magic type to required parameter types. HasValidParameters looks up the
 * definition's type in Required and passes the list to HasExactParameters, which compares entry
 * counts and then checks that each required type is present. Only for Mir3Scarecrow does it then
 * add a per-level check of duration and power. A type with no row in the table must have an empty
 * parameter set to pass. The only state is the static readonly tables, built once when the type
 * initializes and only read after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRa.Shared
{
    /// <summary>
    /// Holds no state beyond its tables, so HasValidParameters can be called any number of times in
    /// any order, and its result depends only on the definition passed in.
    /// </summary>
    public static class MagicBehaviorParameterRules
    {
        /// <summary>
        /// Shared by seven summon keys in Required: three Mir2 and four Mir3. Mir3SummonPuppet has
        /// its own list instead. Every one of those keys points at this one array instance, so
        /// editing its contents changes the rule for all seven at once. It must stay declared above
        /// Required. Static field initializers run in textual order, so if Required came first this
        /// field would still be null there. The lookup would then fall back to the empty list, and
        /// summon definitions would pass only with no parameters.
        /// </summary>
        private static readonly MagicParameterType[] SummonParameters =
        {
            MagicParameterType.TargetCount,
            MagicParameterType.SummonLevelMultiplier,
            MagicParameterType.MaximumPetLevelMultiplier,
            MagicParameterType.MaximumPetLevelOffset
        };

        /// <summary>
        /// Shared by Mir2Mirroring and Mir3MirrorImage, which therefore both need exactly these six
        /// types. The declaration-order rule described for SummonParameters applies here too,
        /// because Required reads this field while it is itself being initialized.
        /// </summary>
        private static readonly MagicParameterType[] MirroringParameters =
        {
            MagicParameterType.DamagePercent,
            MagicParameterType.UndeadDamagePercent,
            MagicParameterType.MaximumDistance,
            MagicParameterType.ResourceDrain,
            MagicParameterType.ResourcePowerDivisor,
            MagicParameterType.ResourceIntervalMilliseconds
        };

        /// <summary>
        /// Each row lists the full and exact parameter set for one magic type. Extra types are
        /// rejected just like missing ones, so adding a parameter to a definition means adding it
        /// here too. Order within a row does not matter, because checking is by count and
        /// membership. Each type should appear only once per row, since the row's length is
        /// compared with the definition's entry count. Chance values appear as numerator and
        /// denominator pairs, and both halves must be listed. Because the initializer uses indexer
        /// assignment, a repeated key replaces the earlier row silently instead of throwing during
        /// type initialization.
        /// </summary>
        private static readonly IReadOnlyDictionary<MagicType, MagicParameterType[]> Required =
            new Dictionary<MagicType, MagicParameterType[]>
            {
                [MagicType.Mir2Fencing] = new[] { MagicParameterType.AccuracyBonus },
                [MagicType.Mir2Slaying] = new[] { MagicParameterType.AccuracyBonus, MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator },
                [MagicType.Mir2ShoulderDash] = new[] { MagicParameterType.MaximumDistance, MagicParameterType.DistanceVariance, MagicParameterType.SelfDamage, MagicParameterType.ImpactDamage, MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir2TwinDrakeBlade] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SecondaryDamagePercent, MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds },
                [MagicType.Mir2Entrapment] = new[] { MagicParameterType.MinimumDistance, MagicParameterType.MaximumDistance, MagicParameterType.TargetLevelCap, MagicParameterType.LevelTolerance, MagicParameterType.DistanceVariance, MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.DurationPerDistanceMilliseconds },
                [MagicType.Mir2LionRoar] = new[] { MagicParameterType.EffectRadius, MagicParameterType.LevelTolerance },
                [MagicType.Mir2BladeAvalanche] = new[] { MagicParameterType.CriticalChanceNumerator, MagicParameterType.CriticalChanceDenominator, MagicParameterType.CloseDamageCoefficient, MagicParameterType.FarDamageCoefficient, MagicParameterType.CriticalDamagePercent, MagicParameterType.PlayerLevelDivisor, MagicParameterType.CloseLevelMultiplier, MagicParameterType.FarLevelMultiplier },
                [MagicType.Mir2Rage] = new[] { MagicParameterType.StatPercent },
                [MagicType.Mir2SlashingBurst] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator },
                [MagicType.Mir2CounterAttack] = new[] { MagicParameterType.DamagePercent },
                [MagicType.Mir2Repulsion] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.PushDistance, MagicParameterType.DistanceVariance, MagicParameterType.ImpactDamage },
                [MagicType.Mir2ElectricShock] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator, MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.SecondaryStatusChanceNumerator, MagicParameterType.SecondaryStatusChanceDenominator, MagicParameterType.CriticalChanceNumerator, MagicParameterType.CriticalChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.LevelTolerance, MagicParameterType.TargetCount, MagicParameterType.TameDifficultyBase, MagicParameterType.TameMagicLevelMultiplier, MagicParameterType.TameTargetLevelBonus, MagicParameterType.TameHealthDivisor, MagicParameterType.MinimumTameChanceDenominator },
                [MagicType.Mir2ThunderBolt] = new[] { MagicParameterType.DamagePercent },
                [MagicType.Mir2Teleport] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir2FireWall] = new[] { MagicParameterType.DurationBonusMilliseconds, MagicParameterType.MinimumEffectDurationMilliseconds, MagicParameterType.MaximumEffectDurationMilliseconds, MagicParameterType.TickIntervalMilliseconds },
                [MagicType.Mir2Lightning] = new[] { MagicParameterType.DamagePercent },
                [MagicType.Mir2FrostCrunch] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.SecondaryStatusChanceNumerator, MagicParameterType.SecondaryStatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.TargetLevelCap },
                [MagicType.Mir2ThunderStorm] = new[] { MagicParameterType.UndeadDamagePercent, MagicParameterType.LivingDamagePercent },
                [MagicType.Mir2MagicShield] = new[] { MagicParameterType.DamageReductionPercent, MagicParameterType.DurationDrainPerDamageMilliseconds, MagicParameterType.DurationDrainBeforeReduction },
                [MagicType.Mir2TurnUndead] = new[] { MagicParameterType.TargetLevelCap, MagicParameterType.LevelTolerance, MagicParameterType.DistanceVariance, MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir2Vampirism] = new[] { MagicParameterType.LivingDamagePercent, MagicParameterType.RecoveryAmount, MagicParameterType.RecoveryDivisor },
                [MagicType.Mir2FlameDisruptor] = new[] { MagicParameterType.DamagePercent },
                [MagicType.Mir2FlameField] = new[] { MagicParameterType.RandomPowerFactor, MagicParameterType.MinimumPowerFactor },
                [MagicType.Mir2Blizzard] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.SecondaryStatusChanceNumerator, MagicParameterType.SecondaryStatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.TargetLevelCap },
                [MagicType.Mir2MagicBooster] = new[] { MagicParameterType.HealthCostPercent },
                [MagicType.Mir2Healing] = new[] { MagicParameterType.DurationBonusSeconds, MagicParameterType.HealingPerTick },
                [MagicType.Mir2SpiritSword] = new[] { MagicParameterType.AccuracyBonus },
                [MagicType.Mir2Poisoning] = new[] { MagicParameterType.PoisonStrength, MagicParameterType.PlayerLevelDivisor },
                [MagicType.Mir2SoulShield] = new[] { MagicParameterType.PlayerLevelDivisor },
                [MagicType.Mir2Revelation] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir2BlessedArmour] = new[] { MagicParameterType.PlayerLevelDivisor },
                [MagicType.Mir2EnergyRepulsor] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.PushDistance, MagicParameterType.DistanceVariance, MagicParameterType.ImpactDamage },
                [MagicType.Mir2TrapOctagon] = new[] { MagicParameterType.LevelTolerance, MagicParameterType.DistanceVariance },
                [MagicType.Mir2Purification] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir2MassHealing] = new[] { MagicParameterType.HealingPerTick },
                [MagicType.Mir2Hallucination] = new[] { MagicParameterType.LevelTolerance, MagicParameterType.DistanceVariance },
                [MagicType.Mir2SummonSkeleton] = SummonParameters,
                [MagicType.Mir2SummonShinsu] = SummonParameters,
                [MagicType.Mir2SummonHolyDeva] = SummonParameters,
                [MagicType.Mir2Mirroring] = MirroringParameters,
                [MagicType.Mir2PetEnhancer] = new[] { MagicParameterType.StatBonus },
                [MagicType.Mir2Reincarnation] = new[] { MagicParameterType.ChannelDurationMilliseconds, MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.RecoveryPercent },
                [MagicType.Mir2Curse] = new[] { MagicParameterType.DurationBonusSeconds, MagicParameterType.DamageReductionPercent, MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir2PoisonCloud] = new[] { MagicParameterType.TickCount, MagicParameterType.TickIntervalMilliseconds, MagicParameterType.LevelPowerTenths },
                [MagicType.Mir2Plague] = new[] { MagicParameterType.EffectRadius },
                [MagicType.Mir2EnergyShield] = new[] { MagicParameterType.RecoveryPercent },
                [MagicType.Mir2FatalSword] = new[] { MagicParameterType.AccuracyBonus, MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator, MagicParameterType.MinimumPowerAdjustment, MagicParameterType.MaximumPowerAdjustment },
                [MagicType.Mir2DoubleSlash] = new[] { MagicParameterType.DamagePercent },
                [MagicType.Mir2FlashDash] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.ActionBlockMilliseconds },
                [MagicType.Mir2FireBurst] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.PushDistance, MagicParameterType.DistanceVariance, MagicParameterType.ImpactDamage },
                [MagicType.Mir2Trap] = new[] { MagicParameterType.LevelTolerance, MagicParameterType.DistanceVariance },
                [MagicType.Mir2PoisonSword] = new[] { MagicParameterType.PoisonStrength, MagicParameterType.PoisonTicks, MagicParameterType.TickIntervalMilliseconds },
                [MagicType.Mir2MoonLight] = new[] { MagicParameterType.ResourceDrain, MagicParameterType.ResourceIntervalMilliseconds },
                [MagicType.Mir2MPEater] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator, MagicParameterType.DamagePercent, MagicParameterType.RecoveryAmount },
                [MagicType.Mir2DarkBody] = new[] { MagicParameterType.MaximumCharges, MagicParameterType.DamageCapPercent },
                [MagicType.Mir2Hemorrhage] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator, MagicParameterType.PoisonStrength, MagicParameterType.PoisonTicks, MagicParameterType.TickIntervalMilliseconds, MagicParameterType.MinimumPowerAdjustment, MagicParameterType.MaximumPowerAdjustment },
                [MagicType.Mir2CresentSlash] = new[] { MagicParameterType.MinimumPowerAdjustment, MagicParameterType.MaximumPowerAdjustment },
                [MagicType.Mir3Slaying] = new[] { MagicParameterType.StatBonus, MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator },
                [MagicType.Mir3ShoulderDash] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir3Interchange] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir3Defiance] = new[] { MagicParameterType.HealthCostPercent },
                [MagicType.Mir3Beckon] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.ActionBlockMilliseconds },
                [MagicType.Mir3Might] = new[] { MagicParameterType.HealthCostPercent },
                [MagicType.Mir3Assault] = new[] { MagicParameterType.DurationPerDistanceMilliseconds, MagicParameterType.PowerDurationMultiplier },
                [MagicType.Mir3Fetter] = new[] { MagicParameterType.EffectRadius, MagicParameterType.LevelTolerance },
                [MagicType.Mir3SummonSkeleton] = SummonParameters,
                [MagicType.Mir3SummonJinSkeleton] = SummonParameters,
                [MagicType.Mir3SummonShinsu] = SummonParameters,
                [MagicType.Mir3SummonDemonicCreature] = SummonParameters,
                [MagicType.Mir3MirrorImage] = MirroringParameters,
                [MagicType.Mir3DemonExplosion] = new[] { MagicParameterType.EffectRadius, MagicParameterType.SelfDamage, MagicParameterType.DamageMultiplier, MagicParameterType.ElementStatMultiplier },
                [MagicType.Mir3SummonPuppet] = new[] { MagicParameterType.TargetCount, MagicParameterType.EffectRadius, MagicParameterType.LifetimeMilliseconds, MagicParameterType.ImpactDelayMilliseconds },
                [MagicType.Mir3ElementalPuppet] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.DurationVarianceMilliseconds, MagicParameterType.DurationVarianceSteps, MagicParameterType.PushDistance, MagicParameterType.MaterialDurabilityCost },
                [MagicType.Mir3Scarecrow] = new[] { MagicParameterType.DamagePercent, MagicParameterType.MaximumDistance },
                [MagicType.Mir3StrengthOfFaith] = new[] { MagicParameterType.DamageReductionPercent, MagicParameterType.StatPercent },
                [MagicType.Mir3ElectricShock] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator, MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.SecondaryStatusChanceNumerator, MagicParameterType.SecondaryStatusChanceDenominator, MagicParameterType.CriticalChanceNumerator, MagicParameterType.CriticalChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.LevelTolerance, MagicParameterType.TargetCount, MagicParameterType.TameDifficultyBase, MagicParameterType.TameMagicLevelMultiplier, MagicParameterType.TameTargetLevelBonus },
                [MagicType.Mir3IceBolt] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.DurationVarianceSteps, MagicParameterType.DurationVarianceMilliseconds },
                [MagicType.Mir3GustBlast] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator },
                [MagicType.Mir3Teleportation] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir3IceBlades] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.DurationVarianceSteps, MagicParameterType.DurationVarianceMilliseconds },
                [MagicType.Mir3Cyclone] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator },
                [MagicType.Mir3ScortchedEarth] = new[] { MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3LightningBeam] = new[] { MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3FrozenEarth] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.DurationVarianceSteps, MagicParameterType.DurationVarianceMilliseconds, MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3BlowEarth] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3FireWall] = new[] { MagicParameterType.DamagePercent, MagicParameterType.TickCount, MagicParameterType.TickIntervalMilliseconds },
                [MagicType.Mir3ExpelUndead] = new[] { MagicParameterType.TargetLevelCap, MagicParameterType.LevelTolerance, MagicParameterType.DistanceVariance, MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.LevelGapMultiplier },
                [MagicType.Mir3GeoManipulation] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir3MagicShield] = new[] { MagicParameterType.DamageReductionPercent, MagicParameterType.DurationDrainPerDamageMilliseconds, MagicParameterType.DurationDrainBeforeReduction },
                [MagicType.Mir3IceStorm] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.DurationVarianceSteps, MagicParameterType.DurationVarianceMilliseconds },
                [MagicType.Mir3DragonTornado] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator },
                [MagicType.Mir3GreaterFrozenEarth] = new[] { MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator, MagicParameterType.StatusDurationMilliseconds, MagicParameterType.DurationVarianceSteps, MagicParameterType.DurationVarianceMilliseconds, MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3ChainLightning] = new[] { MagicParameterType.DistanceFalloff },
                [MagicType.Mir3MeteorShower] = new[] { MagicParameterType.TargetCount },
                [MagicType.Mir3Tempest] = new[] { MagicParameterType.DamagePercent, MagicParameterType.TickCount, MagicParameterType.TickIntervalMilliseconds, MagicParameterType.StatusChanceNumerator, MagicParameterType.StatusChanceDenominator },
                [MagicType.Mir3JudgementOfHeaven] = new[] { MagicParameterType.MagicStatDivisor, MagicParameterType.ElementStatMultiplier, MagicParameterType.CounterDelayMilliseconds },
                [MagicType.Mir3ThunderStrike] = new[] { MagicParameterType.DamagePercent, MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator },
                [MagicType.Mir3Heal] = new[] { MagicParameterType.HealingCap },
                [MagicType.Mir3PoisonDust] = new[] { MagicParameterType.PoisonStrength, MagicParameterType.PlayerLevelDivisor },
                [MagicType.Mir3ExplosiveTalisman] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3EvilSlayer] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3MagicResistance] = new[] { MagicParameterType.StatBonus, MagicParameterType.SecondaryStatBonus },
                [MagicType.Mir3GreaterEvilSlayer] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3Resilience] = new[] { MagicParameterType.StatBonus, MagicParameterType.DamageReductionPercent },
                [MagicType.Mir3TrapOctagon] = new[] { MagicParameterType.LevelTolerance, MagicParameterType.DistanceVariance },
                [MagicType.Mir3TaoistCombatKick] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir3ElementalSuperiority] = new[] { MagicParameterType.StatBonus },
                [MagicType.Mir3MassHeal] = new[] { MagicParameterType.HealingCap },
                [MagicType.Mir3BloodLust] = new[] { MagicParameterType.StatBonus },
                [MagicType.Mir3Resurrection] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator, MagicParameterType.ActionBlockMilliseconds },
                [MagicType.Mir3Purification] = new[] { MagicParameterType.SuccessChanceNumerator, MagicParameterType.SuccessChanceDenominator },
                [MagicType.Mir3CelestialLight] = new[] { MagicParameterType.RecoveryPercent, MagicParameterType.ActionBlockMilliseconds },
                [MagicType.Mir3EmpoweredHealing] = new[] { MagicParameterType.HealingCap },
                [MagicType.Mir3LifeSteal] = new[] { MagicParameterType.RecoveryPercent, MagicParameterType.MaximumRecoveryAmount },
                [MagicType.Mir3ImprovedExplosiveTalisman] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SecondaryTargetDamagePercent },
                [MagicType.Mir3PoisonousCloud] = new[] { MagicParameterType.StatBonus, MagicParameterType.TickIntervalMilliseconds },
                [MagicType.Mir3FullBloom] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SharedCooldownPercent },
                [MagicType.Mir3Cloak] = new[] { MagicParameterType.ResourceDrain, MagicParameterType.ResourceIntervalMilliseconds, MagicParameterType.DamageReductionPercent },
                [MagicType.Mir3WhiteLotus] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SharedCooldownPercent },
                [MagicType.Mir3CalamityOfFullMoon] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator },
                [MagicType.Mir3WraithGrip] = new[] { MagicParameterType.LevelTolerance },
                [MagicType.Mir3RedLotus] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SharedCooldownPercent },
                [MagicType.Mir3HellFire] = new[] { MagicParameterType.TickIntervalMilliseconds },
                [MagicType.Mir3Rake] = new[] { MagicParameterType.StatusDurationMilliseconds, MagicParameterType.DurationVarianceSteps, MagicParameterType.DurationVarianceMilliseconds },
                [MagicType.Mir3SweetBrier] = new[] { MagicParameterType.DamagePercent, MagicParameterType.SharedCooldownPercent },
                [MagicType.Mir3Karma] = new[] { MagicParameterType.BossDamageMultiplier, MagicParameterType.DamageDivisor },
                [MagicType.Mir3WaningMoon] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator },
                [MagicType.Mir3GhostWalk] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator },
                [MagicType.Mir3Rejuvenation] = new[] { MagicParameterType.RecoveryPercent },
                [MagicType.Mir3BloodyFlower] = new[] { MagicParameterType.MaximumRecoveryAmount, MagicParameterType.SecondaryRecoveryAmount },
                [MagicType.Mir3DanceOfSwallow] = new[] { MagicParameterType.DamagePercent, MagicParameterType.DurationBonusSeconds },
                [MagicType.Mir3DarkConversion] = new[] { MagicParameterType.ResourceIntervalMilliseconds },
                [MagicType.Mir3DragonRepulse] = new[] { MagicParameterType.StatusDurationMilliseconds, MagicParameterType.TickIntervalMilliseconds },
                [MagicType.Mir3Evasion] = new[] { MagicParameterType.ActivationChanceNumerator, MagicParameterType.ActivationChanceDenominator },
                [MagicType.Mir3RagingWind] = new[] { MagicParameterType.StatBonus }
            };

        /// <summary>
        /// Returns true only if the definition's parameter entries match its type's row in Required
        /// exactly. For Mir3Scarecrow, levels 0 to 3 must also each have a positive duration and a
        /// positive first power-range value. No exception is raised for a mismatch; callers see
        /// false and get no reason. Example: a Mir2Rage definition holding only StatPercent passes.
        /// One holding StatPercent and DamagePercent fails on count, and one holding only
        /// DamagePercent fails on membership.
        /// </summary>
        public static bool HasValidParameters(MagicDefinition definition)
        {
            // GetValueOrDefault yields null for a type with no row, and the coalesce turns that
            // into an empty list. HasExactParameters then needs zero entries, so an unlisted type
            // is valid only with no parameters at all. The same fallback applies if a row's value
            // is null.
            var required = Required.GetValueOrDefault(definition.Type) ?? Array.Empty<MagicParameterType>();
            // The exact-set check runs first and short-circuits. The Scarecrow per-level checks
            // below are reached only once its DamagePercent and MaximumDistance entries are
            // confirmed to be the only two parameters.
            if (!HasExactParameters(definition, required)) return false;

            // Mir3Scarecrow is the only type given checks beyond the parameter table. Every other
            // type returns true as soon as its exact-set check passes.
            if (definition.Type == MagicType.Mir3Scarecrow)
            {
                // Covers levels 0, 1, 2 and 3 inclusive, four iterations in all. Any level outside
                // that range is not inspected here.
                for (var level = 0; level <= 3; level++)
                {
                    // Either a non-positive duration or a non-positive first element of the power
                    // range fails the whole definition. Example: durations 1000, 1000, 0 and 1000
                    // return false on level 2, even though levels 0 and 1 passed and level 3 is
                    // never read. The or-operator skips the power lookup for a level whose
                    // duration already failed.
                    if (definition.GetDurationMilliseconds(level) <= 0 || definition.GetPowerRange(level).Item1 <= 0)
                    {
                        // Returns at the first failing level, so later levels are not evaluated
                        // for that definition.
                        return false;
                    }
                }
            }

            // Reached when the parameter set matched exactly and, for Mir3Scarecrow, all four
            // levels passed.
            return true;
        }

        /// <summary>
        /// Together the two tests below prove the entries are exactly the required set. The count
        /// test rules out extras, and the membership test rules out missing or substituted types.
        /// Example: Mir2ElectricShock and Mir3ElectricShock each require sixteen types. Mir3 swaps
        /// TameHealthDivisor and MinimumTameChanceDenominator for the SuccessChance pair, so a
        /// Mir2-style set on a Mir3ElectricShock definition matches the count but fails membership.
        /// </summary>
        private static bool HasExactParameters(MagicDefinition definition, IReadOnlyCollection<MagicParameterType> required)
        {
            // Cheap early exit that compares sizes before any lookups. For an unlisted type,
            // required is empty, so any entry at all makes this return false.
            if (definition.Parameters.Entries.Count != required.Count) return false;
            // Each required type is looked up with a second argument of 0, and only its presence
            // matters, since the value is discarded. All returns true for an empty list, which,
            // after the count check above, means an unlisted type with no entries is valid.
            return required.All(parameterType => definition.Parameters.TryGetValue(parameterType, 0, out _));
        }
    }
}
