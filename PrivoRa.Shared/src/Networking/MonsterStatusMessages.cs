/*
 * Defines the per-status record and two snapshot messages that carry a list of statuses for a
 * monster or for a player. Both snapshots write an object id and hand the list to the shared
 * WriteStatuses and ReadStatuses pair, so their wire layout and limits match: a 32-bit count, then
 * for each status a one-byte kind, a 64-bit source id and six 32-bit fields. Checks run on both
 * sides: writing throws before it emits a bad list, and reading throws on the first bad entry.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// The three tick fields default to zero, and zero passes IsValid, so a status without periodic
/// ticks can leave them out.
/// </summary>
public readonly record struct MonsterStatusState(
    MonsterStatusKind Kind,
    long SourceObjectId,
    MagicType SourceMagic,
    int Potency,
    int RemainingMilliseconds,
    int RemainingTicks = 0,
    int NextTickMilliseconds = 0,
    int TickIntervalMilliseconds = 0);

public readonly record struct MonsterStatusSnapshotMessage(
    long ObjectId,
    IReadOnlyList<MonsterStatusState> Statuses)
{
    /// <summary>
    /// Upper bound on entries per snapshot, enforced both when writing and when reading.
    /// </summary>
    private const int MaxStatuses = 32;

    public void Write(PacketWriter writer)
    {
        // The id is checked before anything is written; the list is checked inside WriteStatuses,
        // after the id is already in the writer.
        if (ObjectId <= 0) throw new InvalidDataException("The monster status snapshot is invalid.");
        writer.WriteInt64(ObjectId);
        WriteStatuses(writer, Statuses);
    }

    public static MonsterStatusSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // ReadStatuses takes the reader by ref so its reads advance this same reader past the
        // list.
        MonsterStatusSnapshotMessage result = new(reader.ReadInt64(), ReadStatuses(ref reader));
        reader.Complete();
        if (result.ObjectId <= 0) throw new InvalidDataException("The monster status snapshot is invalid.");
        return result;
    }

    internal static void WriteStatuses(PacketWriter writer, IReadOnlyList<MonsterStatusState> statuses)
    {
        // The whole list is checked before the count is written: at most 32 entries, each passing
        // IsValid, and no two sharing a Kind and SourceMagic pair. Two entries of one kind with
        // different magic are allowed; a repeated pair throws even if the source ids differ.
        if (statuses.Count > MaxStatuses || statuses.Any(status => !IsValid(status)) ||
            statuses.Select(status => (status.Kind, status.SourceMagic)).Distinct().Count() != statuses.Count)
            throw new InvalidDataException("The monster status snapshot is invalid.");
        writer.WriteInt32(statuses.Count);
        foreach (MonsterStatusState status in statuses)
        {
            // This field order must match the constructor argument order in ReadStatuses.
            writer.WriteByte((byte)status.Kind);
            writer.WriteInt64(status.SourceObjectId);
            writer.WriteInt32((int)status.SourceMagic);
            writer.WriteInt32(status.Potency);
            writer.WriteInt32(status.RemainingMilliseconds);
            writer.WriteInt32(status.RemainingTicks);
            writer.WriteInt32(status.NextTickMilliseconds);
            writer.WriteInt32(status.TickIntervalMilliseconds);
        }
    }

    internal static IReadOnlyList<MonsterStatusState> ReadStatuses(ref PacketReader reader)
    {
        int count = reader.ReadInt32();
        // The count is bounded before the array is allocated, so a corrupt length allocates at
        // most 32 entries.
        if (count is < 0 or > MaxStatuses) throw new InvalidDataException("The monster status count is invalid.");
        MonsterStatusState[] statuses = new MonsterStatusState[count];
        // Rejects a repeated Kind and SourceMagic pair, matching the check made when writing.
        HashSet<(MonsterStatusKind Kind, MagicType Magic)> seen = new();
        for (int index = 0; index < count; index++)
        {
            MonsterStatusState status = new(
                (MonsterStatusKind)reader.ReadByte(),
                reader.ReadInt64(),
                (MagicType)reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32());
            if (!IsValid(status) || !seen.Add((status.Kind, status.SourceMagic)))
                throw new InvalidDataException("The monster status snapshot is invalid.");
            statuses[index] = status;
        }
        return statuses;
    }

    /// <summary>
    /// SourceObjectId may be zero, unlike the snapshot ObjectId. RemainingMilliseconds must be
    /// strictly positive, so a status with 0 ms left is rejected.
    /// </summary>
    private static bool IsValid(MonsterStatusState status) =>
        Enum.IsDefined(status.Kind) &&
        status.SourceObjectId >= 0 &&
        Enum.IsDefined(status.SourceMagic) &&
        status.Potency >= 0 &&
        status.RemainingMilliseconds > 0 &&
        status.RemainingTicks >= 0 && status.NextTickMilliseconds >= 0 &&
        status.TickIntervalMilliseconds >= 0;
}

/// <summary>
/// Same layout and rules as the monster snapshot, reusing its list methods and the 32-entry limit;
/// only the error text differs.
/// </summary>
public readonly record struct PlayerStatusSnapshotMessage(
    long ObjectId,
    IReadOnlyList<MonsterStatusState> Statuses)
{
    public void Write(PacketWriter writer)
    {
        if (ObjectId <= 0) throw new InvalidDataException("The player status snapshot is invalid.");
        writer.WriteInt64(ObjectId);
        MonsterStatusSnapshotMessage.WriteStatuses(writer, Statuses);
    }

    public static PlayerStatusSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        PlayerStatusSnapshotMessage result = new(reader.ReadInt64(), MonsterStatusSnapshotMessage.ReadStatuses(ref reader));
        reader.Complete();
        if (result.ObjectId <= 0) throw new InvalidDataException("The player status snapshot is invalid.");
        return result;
    }
}
