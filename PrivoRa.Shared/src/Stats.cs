/*
 * Stores an item's stats as an immutable, canonical set of type/amount pairs. The constructor
 * drops zero amounts, rejects invalid or duplicate types and sorts by type. That normal form is
 * what makes Equals, GetHashCode and the "Type=Amount;..." text from ToString agree. Parse reads
 * that text back, and With and Combine build new instances through the same constructor.
 */
namespace PrivoRa.Shared;

public readonly record struct ItemStat(StatType Type, int Amount);

public sealed class Stats : IEquatable<Stats>
{
    private readonly ItemStat[] _entries;

    public Stats()
        : this([])
    {
    }

    public Stats(IEnumerable<ItemStat> entries)
    {
        var values = new Dictionary<StatType, int>();

        foreach (var entry in entries)
        {
            // Zero amounts are skipped before validation, so a zero entry with an invalid type
            // does not throw.
            if (entry.Amount == 0) continue;

            if (entry.Type == StatType.None || !Enum.IsDefined(entry.Type))
                throw new InvalidDataException("Select a valid stat type.");

            if (!values.TryAdd(entry.Type, entry.Amount))
                throw new InvalidDataException($"The {entry.Type} stat is already present.");
        }

        // Sorting by type makes two sets with the same stats in any input order compare and hash
        // equal.
        _entries = values
            .OrderBy(value => value.Key)
            .Select(value => new ItemStat(value.Key, value.Value))
            .ToArray();
    }

    public IReadOnlyList<ItemStat> Entries => _entries;

    /// <summary>
    /// A missing type yields the default ItemStat, so its amount reads as 0.
    /// </summary>
    public int this[StatType type] =>
        _entries.FirstOrDefault(entry => entry.Type == type).Amount;

    public static Stats Parse(string value)
    {
        if (string.IsNullOrEmpty(value)) return new Stats();

        var entries = new List<ItemStat>();

        // Empty segments such as those in "A=1;;B=2" are skipped. An empty or null string gives an
        // empty set.
        foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split has a limit of 2, so any further '=' stays in the amount and makes the
            // integer parse fail.
            var assignment = part.Split('=', 2);

            // Enum.TryParse also accepts numeric text. Undefined numbers get past this check but
            // are then rejected by the constructor's IsDefined check.
            if (assignment.Length != 2
                || !Enum.TryParse(assignment[0], out StatType type)
                || !int.TryParse(
                    assignment[1],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var amount))
                throw new InvalidDataException("The item stats are invalid.");

            entries.Add(new ItemStat(type, amount));
        }

        return new Stats(entries);
    }

    /// <summary>
    /// Replaces any existing entry for the type. An amount of 0 removes the stat, because the
    /// constructor drops zero entries.
    /// </summary>
    public Stats With(StatType type, int amount) =>
        new(_entries.Where(entry => entry.Type != type).Append(new ItemStat(type, amount)));

    /// <summary>
    /// Sums amounts per type across all inputs. If a type sums to zero, it disappears, for example
    /// 5 and -5. Enumerable.Sum on int throws OverflowException on overflow.
    /// </summary>
    public static Stats Combine(params Stats[] values) =>
        new(values
            .SelectMany(value => value.Entries)
            .GroupBy(entry => entry.Type)
            .Select(group => new ItemStat(group.Key, group.Sum(entry => entry.Amount))));

    public bool Equals(Stats? other)
    {
        return other is not null && _entries.AsSpan().SequenceEqual(other._entries);
    }

    public override bool Equals(object? value) => value is Stats stats && Equals(stats);

    /// <summary>
    /// Hashes the sorted entries in order, so it is consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();

        foreach (var entry in _entries)
            hash.Add(entry);

        return hash.ToHashCode();
    }

    /// <summary>
    /// Uses enum names and invariant-culture numbers, so the output parses back through Parse into
    /// an equal instance.
    /// </summary>
    public override string ToString()
    {
        return string.Join(
            ';',
            _entries.Select(entry =>
                $"{entry.Type}={entry.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
    }
}
