/*
 * Names each equipment slot in one byte; None is zero, so a default value means no slot.
 */
namespace PrivoRa.Shared;

public enum EquipmentSlot : byte
{
    None,
    Weapon,
    Armour,
    Helmet,
    Light,
    Necklace,
    BraceletLeft,
    BraceletRight,
    RingLeft,
    RingRight,
    Poison,
    Amulet,
    Belt,
    Boots,
    Stone,
    Emblem,
    Tool
}
