/*
 * Fixes each character action to a byte value from 0 to 17; the explicit numbers keep values
 * unchanged if members are reordered or inserted.
 */
namespace PrivoRa.AssetLibrary.Runtime;

/// <summary>
/// Stable character action identifiers.
/// </summary>
public enum CharacterSpriteAction : byte
{
    Standing = 0,
    CombatStance = 1,
    Walking = 2,
    Running = 3,
    CreepStanding = 4,
    CreepWalking = 5,
    Harvest = 6,
    Attack = 7,
    HeavyAttack = 8,
    DoubleSlashSecondAttack = 9,
    Magic = 10,
    Struck = 11,
    Die = 12,
    Dead = 13,
    Revive = 14,
    MountedStanding = 15,
    MountedWalking = 16,
    MountedRunning = 17
}
