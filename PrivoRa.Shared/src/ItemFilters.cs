/*
 * Declares rarity tiers numbered upward from zero, a ushort flag set of item restrictions, and
 * limits on filter count and filter name length.
 */
namespace PrivoRa.Shared;

public enum ItemRarity : byte
{
    Common,
    Uncommon,
    Rare,
    Exceptional,
    Epic,
    Legendary,
    Mythic
}

[Flags]
public enum ItemRestrictions : ushort
{
    None = 0,
    CannotSell = 1 << 0,
    CannotRepair = 1 << 1,
    CannotStore = 1 << 2,
    CannotTrade = 1 << 3,
    CannotDrop = 1 << 4,
    CannotRemove = 1 << 5,
    CannotMarket = 1 << 6,
    BreaksOnDeath = 1 << 7,
    CannotRefine = 1 << 8,
    /// <summary>
    /// All sets each of the nine restriction bits, so its value is 511.
    /// </summary>
    All = CannotSell | CannotRepair | CannotStore | CannotTrade | CannotDrop | CannotRemove | CannotMarket
        | BreaksOnDeath | CannotRefine
}

public static class ItemFilterConstants
{
    public const int MaximumFilters = 12;
    public const int MaximumNameLength = 40;
}
