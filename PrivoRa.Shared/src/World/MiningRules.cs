/*
 * Holds the pickaxe mining rules and the mining reward table. Swing time falls linearly with
 * mining speed down to a floor, ValidateTool rejects items whose type and stats break the pickaxe
 * rules, and MiningTable keeps a sorted, validated list of item drops. ToString writes the table
 * as text and Parse reads that text back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.World;

public static class MiningRules
{
    public const int BaseSwingMilliseconds = 1500;
    public const int MinimumSwingMilliseconds = 800;
    public const int MillisecondsPerSpeedPoint = 47;
    public const int DurabilityCost = 4;

    /// <summary>
    /// Each speed point takes 47 ms off 1500 ms, with a floor of 800: speed 10 gives 1030, and
    /// speed 15 would give 795, so it gets 800. The long product avoids overflow for large speeds,
    /// and a negative speed lengthens the swing with no ceiling.
    /// </summary>
    public static int SwingMilliseconds(int miningSpeed) =>
        (int)Math.Max(MinimumSwingMilliseconds,
            BaseSwingMilliseconds - (long)miningSpeed * MillisecondsPerSpeedPoint);

    public static void ValidateTool(ItemDefinition item)
    {
        // A pickaxe qualifies only if every stat is a non-negative mining speed, it has the
        // default affinity, no item set and a stack size of 1. A pickaxe with no stats at all also
        // passes.
        bool miningOnlyTool = item.Type == ItemType.Pickaxe &&
            item.Stats.Entries.All(stat => stat.Type == StatType.MiningSpeed && stat.Amount >= 0) &&
            item.Affinity == default && item.ItemSetId == 0 && item.StackSize == 1;
        // Items of any other type may not carry mining speed.
        if (!miningOnlyTool && item.Type != ItemType.Pickaxe && item.Stats[StatType.MiningSpeed] != 0)
        {
            throw new InvalidDataException("Mining speed belongs on a pickaxe.");
        }
        if (item.Type == ItemType.Pickaxe && !miningOnlyTool)
        {
            throw new InvalidDataException("Pickaxes allow only mining speed, no combat stats, affinity or item set, and cannot stack.");
        }
    }
}

/// <summary>
/// Pairs an item ID with its one-in-N chance; its record value equality drives MiningTable
/// comparisons and hashing.
/// </summary>
public readonly record struct MiningDrop(long ItemId, int Chance);

/// <summary>Compact sorted A=1/N;B=1/M table. Zero means no reward.</summary>
public sealed class MiningTable : IEquatable<MiningTable>
{
    public const int MaximumDrops = 64;
    private readonly MiningDrop[] _drops;

    /// <summary>
    /// An empty table, meaning no reward.
    /// </summary>
    public MiningTable() : this([]) { }
    public MiningTable(IEnumerable<MiningDrop> drops)
    {
        // Drops are sorted by item ID first, so tables built from the same drops in any order
        // compare equal, hash alike and print alike.
        _drops = [.. drops.OrderBy(drop => drop.ItemId)];
        // Rejects more than 64 drops, an item ID of 0, a chance of 0 or less, and repeated item
        // IDs.
        if (_drops.Length > MaximumDrops ||
            _drops.Any(drop => drop.ItemId == 0 || drop.Chance <= 0) ||
            _drops.Select(drop => drop.ItemId).Distinct().Count() != _drops.Length)
        {
            throw new InvalidDataException(
                "Mining rewards need unique nonzero item IDs and positive one-in-N chances.");
        }
    }
    public IReadOnlyList<MiningDrop> Drops => _drops;
    /// <summary>
    /// Compares the sorted arrays element by element, using MiningDrop's value equality.
    /// </summary>
    public bool Equals(MiningTable? other) =>
        other is not null && _drops.AsSpan().SequenceEqual(other._drops);
    public override bool Equals(object? obj) => obj is MiningTable other && Equals(other);
    /// <summary>
    /// Hashes each drop in sorted order, which keeps the hash consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        foreach (MiningDrop drop in _drops) hash.Add(drop);
        return hash.ToHashCode();
    }
    /// <summary>
    /// Writes id=chance pairs joined by semicolons in the invariant culture; an empty table prints
    /// as an empty string.
    /// </summary>
    public override string ToString() => string.Join(';',
        _drops.Select(drop => FormattableString.Invariant($"{drop.ItemId}={drop.Chance}")));
    /// <summary>
    /// Reverses ToString, so "7=20;3=5" yields drops 3=5 and 7=20. Empty segments are dropped, so
    /// an empty string gives an empty table. A segment without exactly one '=' or with a
    /// non-integer part throws, and the constructor still applies its range and uniqueness checks.
    /// </summary>
    public static MiningTable Parse(string value) => new(value.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(part =>
        {
            string[] pair = part.Split('=');
            return pair.Length == 2 &&
                long.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) &&
                int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int chance)
                    ? new MiningDrop(id, chance)
                    : throw new InvalidDataException(
                        "Mining rewards must use item ID=one-in-N chance.");
        }));
}
