/*
 * Defines byte codes for monster status effects and poses. It also defines an internal flag set
 * that selects parts of a monster definition: basic data, respawn locations, drops and a knowledge
 * exemption.
 */
using PrivoRa.Shared.World;
using System.Buffers.Binary;

namespace PrivoRa.Shared.Networking;

public enum MonsterStatusKind : byte
{
    Cold = 0,
    GreenPoison = 1,
    RedPoison = 2,
    Curse = 3,
    Trap = 4,
    Hallucination = 5,
    Healing = 6,
    MassHealing = 7,
    Hiding = 8,
    MassHiding = 9,
    SoulShield = 10,
    BlessedArmour = 11,
    UltimateEnhancer = 12,
    EnergyShield = 13,
    MagicEffect = 14,
    Slow = 15,
    Frozen = 16,
    Paralysis = 17,
    ElectricShock = 18,
    Abyss = 19,
    MagicWeakness = 20,
    Mir2RewardBonus = 21,
    Mir3RewardBonus = 22,
    YellowPoison = 23
}

public enum MonsterPose : byte
{
    Normal = 0,
    Appearing = 1,
    Sitting = 2,
    Dormant = 3
}

/// <summary>
/// The bits 1, 2, 4 and 8 leave four bits of the byte free. For example, Basic combined with Drops
/// is 5.
/// </summary>
[Flags]
internal enum MonsterDefinitionFields : byte
{
    None = 0,
    Basic = 1 << 0,
    RespawnLocations = 1 << 1,
    Drops = 1 << 2,
    KnowledgeExempt = 1 << 3
}
