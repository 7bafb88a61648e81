/*
 * Maps item definitions to the four companion equipment slots, checks whether an item may go into
 * a given slot at a companion's level, and derives the bag capacity from the summed stats of
 * equipped items. CanEquip relies on GetSlot, so an item's slot is decided in one place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRa.Shared;

public static class CompanionEquipmentRules
{
    public const int SlotCount = 4;

    public static CompanionEquipmentSlot? GetSlot(ItemDefinition definition)
    {
        return definition.Type switch
        {
            ItemType.CompanionBag => CompanionEquipmentSlot.Bag,
            ItemType.CompanionHead => CompanionEquipmentSlot.Head,
            ItemType.CompanionBack => CompanionEquipmentSlot.Back,
            _ => definition.SubType == ItemSubType.CompanionFood ? CompanionEquipmentSlot.Food : null
        };
    }

    public static bool CanEquip(
        ItemDefinition definition,
        CompanionEquipmentSlot slot,
        int companionLevel)
    {
        CompanionEquipmentSlot? expected = GetSlot(definition);
        // For food, a non-zero Shape acts as the highest companion level allowed, so Shape 5
        // rejects a level 6 companion.
        return expected == slot
            && companionLevel >= definition.RequiredLevel
            && (slot != CompanionEquipmentSlot.Food
                || definition.Shape == 0
                || companionLevel <= definition.Shape);
    }

    public static int GetBagCapacity(IEnumerable<Stats> equipmentStats)
    {
        // Capacity starts at 20 and is clamped to 20..40, so bonuses of 15 and 10 give 40 and a
        // negative total gives 20.
        return (int)Math.Clamp(
            20L
            + equipmentStats.Sum(stats => stats[StatType.CompanionInventorySize]),
            20L,
            40L);
    }
}
