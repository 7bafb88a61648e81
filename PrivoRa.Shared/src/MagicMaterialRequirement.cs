/*
 * Describes which items a spell consumes when cast. A spell can need dark stones, listed amulets
 * or poisons, each with an amount and the equipment slot it is drawn from. UsesDarkStone decides
 * from the spell alone whether the single-entry DarkStoneAttack list applies. GetRequirements
 * returns a separate, spell-specific list, and some amounts scale with the number of targets.
 * Neither method validates the spell value: unknown values yield false or an empty list instead of
 * throwing.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared;

/// <summary>
/// One required item. Shape is given as -1, 0 or 1 by the rules below, and EquipmentSlot falls back
/// to None when omitted.
/// </summary>
public readonly record struct MagicMaterialRequirement(
    ItemType Type,
    int Shape,
    int Amount,
    EquipmentSlot EquipmentSlot = EquipmentSlot.None);

public static class MagicMaterialRules
{
    /// <summary>
    /// A get-only property with an initializer, so every read returns the same one-element list:
    /// one DarkStone of shape -1 from the Amulet slot.
    /// </summary>
    public static IReadOnlyList<MagicMaterialRequirement> DarkStoneAttack { get; } =
    [
        new(ItemType.DarkStone, -1, 1, EquipmentSlot.Amulet)
    ];

    /// <summary>
    /// True for every type that MagicTypeRules.IsAttackMagic accepts, plus the spells named here.
    /// Several of those spells, such as Mir2PoisonCloud, Mir3ExplosiveTalisman and
    /// Mir3DemonExplosion, also have entries in GetRequirements. The two checks are independent.
    /// </summary>
    public static bool UsesDarkStone(MagicType magic) =>
        MagicTypeRules.IsAttackMagic(magic) || magic is
            MagicType.Mir2BladeAvalanche
            or MagicType.Mir2FireBall
            or MagicType.Mir2GreatFireBall
            or MagicType.Mir2HellFire
            or MagicType.Mir2ThunderBolt
            or MagicType.Mir2FireBang
            or MagicType.Mir2FireWall
            or MagicType.Mir2Lightning
            or MagicType.Mir2FrostCrunch
            or MagicType.Mir2ThunderStorm
            or MagicType.Mir2Vampirism
            or MagicType.Mir2IceStorm
            or MagicType.Mir2FlameDisruptor
            or MagicType.Mir2FlameField
            or MagicType.Mir2Blizzard
            or MagicType.Mir2MeteorStrike
            or MagicType.Mir2SoulFireBall
            or MagicType.Mir2EnergyRepulsor
            or MagicType.Mir2PoisonCloud
            or MagicType.Mir2FlashDash
            or MagicType.Mir2HeavenlySword
            or MagicType.Mir2FireBurst
            or MagicType.Mir2CresentSlash
            or MagicType.Mir2DanceOfSwallows
            or MagicType.Mir3SwiftBlade
            or MagicType.Mir3FireBall
            or MagicType.Mir3LightningBall
            or MagicType.Mir3IceBolt
            or MagicType.Mir3GustBlast
            or MagicType.Mir3AdamantineFireBall
            or MagicType.Mir3ThunderBolt
            or MagicType.Mir3IceBlades
            or MagicType.Mir3Cyclone
            or MagicType.Mir3ScortchedEarth
            or MagicType.Mir3LightningBeam
            or MagicType.Mir3FrozenEarth
            or MagicType.Mir3BlowEarth
            or MagicType.Mir3FireWall
            or MagicType.Mir3FireStorm
            or MagicType.Mir3LightningWave
            or MagicType.Mir3IceStorm
            or MagicType.Mir3DragonTornado
            or MagicType.Mir3GreaterFrozenEarth
            or MagicType.Mir3ChainLightning
            or MagicType.Mir3MeteorShower
            or MagicType.Mir3Tempest
            or MagicType.Mir3ThunderStrike
            or MagicType.Mir3ExplosiveTalisman
            or MagicType.Mir3EvilSlayer
            or MagicType.Mir3GreaterEvilSlayer
            or MagicType.Mir3TaoistCombatKick
            or MagicType.Mir3ImprovedExplosiveTalisman
            or MagicType.Mir3DemonExplosion
            or MagicType.Mir3HellFire
            or MagicType.Mir3Rake
            or MagicType.Mir3DanceOfSwallow
            or MagicType.Mir3DragonRepulse
            or MagicType.Mir3Abyss
            or MagicType.Mir3FlashOfLight;

    /// <summary>
    /// Builds a new list on each call. Spells not matched by any arm get an empty list. For
    /// Mir3PoisonDust, the explosive talismans, Holy evil slayers and Mir3Resurrection, the amount
    /// equals targetCount; Mir3Purification needs twice that, so 3 targets give Amount 6. A
    /// targetCount above int.MaxValue / 2 makes that multiplication throw OverflowException.
    /// </summary>
    public static IReadOnlyList<MagicMaterialRequirement> GetRequirements(
        MagicType magic,
        int targetCount = 1,
        CombatElement materialAffinity = CombatElement.None)
    {
        // Checked before the switch, so a zero or negative count throws even for spells whose
        // amounts ignore it.
        if (targetCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetCount));

        // Arms are tried in order. The `when` guard means Mir3EvilSlayer and Mir3GreaterEvilSlayer
        // need amulets only with Holy affinity; any other affinity falls to the discard arm and
        // yields no requirement.
        return magic switch
        {
            MagicType.Mir2Poisoning => [new(ItemType.Poison, -1, 1, EquipmentSlot.Poison)],
            MagicType.Mir2PoisonSword => [new(ItemType.Poison, 0, 2, EquipmentSlot.Poison)],
            MagicType.Mir2SoulFireBall or MagicType.Mir2SummonSkeleton
                or MagicType.Mir2Hiding or MagicType.Mir2Hallucination
                or MagicType.Mir2UltimateEnchancer =>
                [new(ItemType.Amulet, 0, 1, EquipmentSlot.Amulet)],
            MagicType.Mir2SummonShinsu or MagicType.Mir2SummonHolyDeva
                or MagicType.Mir3SummonShinsu => [new(ItemType.Amulet, 0, 5, EquipmentSlot.Amulet)],
            MagicType.Mir3SummonSkeleton => [new(ItemType.Amulet, 0, 1, EquipmentSlot.Amulet)],
            MagicType.Mir3SummonJinSkeleton => [new(ItemType.Amulet, 0, 2, EquipmentSlot.Amulet)],
            MagicType.Mir3SummonDemonicCreature => [new(ItemType.Amulet, 0, 25, EquipmentSlot.Amulet)],
            MagicType.Mir3StrengthOfFaith => [new(ItemType.Amulet, 0, 5, EquipmentSlot.Amulet)],
            MagicType.Mir3DemonExplosion => [new(ItemType.Amulet, 0, 20, EquipmentSlot.Amulet)],
            MagicType.Mir2MassHiding or MagicType.Mir2SoulShield
                or MagicType.Mir2BlessedArmour or MagicType.Mir2TrapOctagon =>
                [new(ItemType.Amulet, 0, 2, EquipmentSlot.Amulet)],
            MagicType.Mir2Reincarnation => [new(ItemType.Amulet, 1, 1, EquipmentSlot.Amulet)],
            MagicType.Mir2Curse => [new(ItemType.Amulet, 0, 10, EquipmentSlot.Amulet)],
            MagicType.Mir2PoisonCloud =>
            [
                new(ItemType.Poison, 0, 5, EquipmentSlot.Poison),
                new(ItemType.Amulet, 0, 5, EquipmentSlot.Amulet)
            ],
            MagicType.Mir2Plague => [new(ItemType.Amulet, 0, 4, EquipmentSlot.Amulet)],
            MagicType.Mir3PoisonDust => [new(ItemType.Poison, -1, targetCount, EquipmentSlot.Poison)],
            MagicType.Mir3ExplosiveTalisman or MagicType.Mir3ImprovedExplosiveTalisman =>
                [new(ItemType.Amulet, 0, targetCount, EquipmentSlot.Amulet)],
            MagicType.Mir3EvilSlayer or MagicType.Mir3GreaterEvilSlayer when materialAffinity == CombatElement.Holy =>
                [new(ItemType.Amulet, 0, targetCount, EquipmentSlot.Amulet)],
            MagicType.Mir3MagicResistance or MagicType.Mir3ElementalSuperiority =>
                [new(ItemType.Amulet, 0, 1, EquipmentSlot.Amulet)],
            MagicType.Mir3Invisibility or MagicType.Mir3MassInvisibility or MagicType.Mir3Resilience or
                MagicType.Mir3TrapOctagon or MagicType.Mir3BloodLust or MagicType.Mir3LifeSteal =>
                [new(ItemType.Amulet, 0, 2, EquipmentSlot.Amulet)],
            MagicType.Mir3Purification => [new(ItemType.Amulet, 0, checked(targetCount * 2), EquipmentSlot.Amulet)],
            MagicType.Mir3Transparency => [new(ItemType.Amulet, 0, 10, EquipmentSlot.Amulet)],
            MagicType.Mir3CelestialLight => [new(ItemType.Amulet, 0, 20, EquipmentSlot.Amulet)],
            MagicType.Mir3Resurrection => [new(ItemType.Amulet, 1, targetCount, EquipmentSlot.Amulet)],
            _ => []
        };
    }
}
