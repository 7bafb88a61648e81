/*
 * Holds slot and expansion limits, a subtype check, and a lookup for the opposite-gender version
 * of an armour item. The lookup builds the counterpart name from the source's gender suffix, then
 * requires exactly one item that matches it on every listed attribute.
 */
namespace PrivoRa.Shared;

public static class ShopServiceRules
{
    public const int InventorySlots = 8;
    public const int MaximumInventoryExpansions = 2;
    public const int StorageSlots = 20;
    public const int MaximumStorageExpansions = 5;

    /// <summary>
    /// Compares the raw byte of the subtype, so it depends on the enum's numeric values, not its
    /// names.
    /// </summary>
    public static bool NeedsSelection(ItemSubType type)
        => (byte)type is >= 33 and <= 35;

    public static ItemDefinition? ArmourCounterpart(
        ItemDefinition source,
        IEnumerable<ItemDefinition> items)
    {
        if (source.Type is not (ItemType.MaleArmour or ItemType.FemaleArmour))
            return null;
        var gender = source.Type == ItemType.MaleArmour ? " (M)" : " (F)";
        // Names without the exact matching suffix have no counterpart.
        if (!source.Name.EndsWith(gender, StringComparison.Ordinal))
            return null;
        // For example, "Plate (M)" becomes "Plate (F)", and the type switches to FemaleArmour.
        var counterpartName = $"{source.Name[..^gender.Length]}" +
                              (source.Type == ItemType.MaleArmour ? " (F)" : " (M)");
        var counterpartType = source.Type == ItemType.MaleArmour
            ? ItemType.FemaleArmour
            : ItemType.MaleArmour;
        // Every attribute must match and both items must have a stack size of 1, so any difference
        // in stats or restrictions means no match.
        var candidates = items.Where(item =>
            item.Profile == source.Profile &&
            item.Name == counterpartName &&
            item.Type == counterpartType &&
            item.SubType == source.SubType &&
            item.Rarity == source.Rarity &&
            item.RequiredLevel == source.RequiredLevel &&
            item.AllowedClasses == source.AllowedClasses &&
            item.BaseDurability == source.BaseDurability &&
            item.Restrictions == source.Restrictions &&
            item.Stats.Equals(source.Stats) &&
            item.Affinity == source.Affinity &&
            item.BothProfiles == source.BothProfiles &&
            item.SupportsColour == source.SupportsColour &&
            item.StackSize == 1 &&
            source.StackSize == 1).ToArray();
        // Zero matches and several equal matches both give null, so an ambiguous counterpart is
        // never chosen.
        return candidates.Length == 1 ? candidates[0] : null;
    }
}
