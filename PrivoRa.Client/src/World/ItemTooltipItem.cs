/*
 * Immutable value record grouping one item's id, definition, amount, durability, two stat sets and
 * optional price and progress.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

/// <summary>
/// Price and Progress default to null, so callers can leave them out.
/// </summary>
internal readonly record struct ItemTooltipItem(
    long Id,
    ItemDefinition Definition,
    int Amount,
    int CurrentDurability,
    Stats AddedStats,
    Stats EnhancementStats,
    long? Price = null,
    ItemProgress? Progress = null);
