/*
 * Decides which equipment slots each MirProfile enables and which item types fit which slot, and
 * uses the two tables together to pick a slot for an item. GetSlots is the single source of the
 * per-profile slot list. IsEnabled, IsEquipment and SelectDestination all read that list, so any
 * profile other than Mir2 or Mir3 makes them throw. IsCompatible ignores the profile, so a slot
 * that fits a type is only usable if the profile also lists it.
 */
namespace PrivoRa.Shared;

public static class EquipmentRules
{
    /// <summary>
    /// The order of this array is the order SelectDestination tries slots in, so Left slots are
    /// chosen before Right ones.
    /// </summary>
    private static readonly EquipmentSlot[] Mir2Slots =
    [
        EquipmentSlot.Weapon,
        EquipmentSlot.Armour,
        EquipmentSlot.Helmet,
        EquipmentSlot.Light,
        EquipmentSlot.Necklace,
        EquipmentSlot.BraceletLeft,
        EquipmentSlot.BraceletRight,
        EquipmentSlot.RingLeft,
        EquipmentSlot.RingRight,
        EquipmentSlot.Poison,
        EquipmentSlot.Amulet,
        EquipmentSlot.Belt,
        EquipmentSlot.Boots,
        EquipmentSlot.Stone,
        EquipmentSlot.Tool
    ];

    /// <summary>
    /// Differs from Mir2Slots by having Emblem and lacking Belt and Stone, so Belt, Stone and
    /// Emblem items are equipment in only one profile.
    /// </summary>
    private static readonly EquipmentSlot[] Mir3Slots =
    [
        EquipmentSlot.Weapon,
        EquipmentSlot.Armour,
        EquipmentSlot.Helmet,
        EquipmentSlot.Light,
        EquipmentSlot.Necklace,
        EquipmentSlot.BraceletLeft,
        EquipmentSlot.BraceletRight,
        EquipmentSlot.RingLeft,
        EquipmentSlot.RingRight,
        EquipmentSlot.Poison,
        EquipmentSlot.Amulet,
        EquipmentSlot.Boots,
        EquipmentSlot.Emblem,
        EquipmentSlot.Tool
    ];

    /// <summary>
    /// A definition with BaseDurability 0 is never broken, whatever durability is passed.
    /// </summary>
    public static bool IsBroken(ItemDefinition definition, int currentDurability) =>
        definition.BaseDurability > 0 && currentDurability == 0;

    public static IReadOnlyList<EquipmentSlot> GetSlots(MirProfile profile) =>
        profile switch
        {
            MirProfile.Mir2 => Mir2Slots,
            MirProfile.Mir3 => Mir3Slots,
            _ => throw new ArgumentOutOfRangeException(nameof(profile))
        };

    public static bool IsEnabled(MirProfile profile, EquipmentSlot slot) =>
        GetSlots(profile).Contains(slot);

    /// <summary>
    /// Bracelets and rings each fit two slots, while Amulet and DarkStone share one slot. Types not
    /// listed fit no slot.
    /// </summary>
    public static bool IsCompatible(ItemType type, EquipmentSlot slot) =>
        type switch
        {
            ItemType.Weapon => slot is EquipmentSlot.Weapon,
            ItemType.Pickaxe => slot is EquipmentSlot.Tool,
            ItemType.MaleArmour or ItemType.FemaleArmour => slot is EquipmentSlot.Armour,
            ItemType.Helmet => slot is EquipmentSlot.Helmet,
            ItemType.Light => slot is EquipmentSlot.Light,
            ItemType.Necklace => slot is EquipmentSlot.Necklace,
            ItemType.Bracelet => slot is EquipmentSlot.BraceletLeft or EquipmentSlot.BraceletRight,
            ItemType.Ring => slot is EquipmentSlot.RingLeft or EquipmentSlot.RingRight,
            ItemType.Poison => slot is EquipmentSlot.Poison,
            ItemType.Amulet or ItemType.DarkStone => slot is EquipmentSlot.Amulet,
            ItemType.Belt => slot is EquipmentSlot.Belt,
            ItemType.Boots => slot is EquipmentSlot.Boots,
            ItemType.Stone => slot is EquipmentSlot.Stone,
            ItemType.Emblem => slot is EquipmentSlot.Emblem,
            _ => false
        };

    /// <summary>
    /// True only when the profile enables at least one slot the type fits, so a Belt item counts
    /// under Mir2 but not under Mir3.
    /// </summary>
    public static bool IsEquipment(MirProfile profile, ItemType type) =>
        GetSlots(profile).Any(slot => IsCompatible(type, slot));

    public static EquipmentSlot SelectDestination(
        MirProfile profile,
        ItemType type,
        IEnumerable<EquipmentSlot> occupied)
    {
        // Candidates keep the profile's slot order.
        var candidates = GetSlots(profile).Where(slot => IsCompatible(type, slot)).ToArray();

        if (candidates.Length == 0)
            return EquipmentSlot.None;

        var occupiedSlots = occupied.ToHashSet();

        // The first free candidate wins. A Ring with RingLeft occupied goes to RingRight.
        foreach (var slot in candidates)
        {
            if (!occupiedSlots.Contains(slot))
                return slot;
        }

        // When every candidate is taken, the last one is returned. With both ring slots occupied
        // the result is RingRight, which the caller may treat as a replacement.
        return candidates[^1];
    }
}
