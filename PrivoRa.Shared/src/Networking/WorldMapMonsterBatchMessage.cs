namespace PrivoRa.Shared.Networking;

/// <summary>Returns a compact update of visible map-monster objects.</summary>
/// <param name="Revision">The monotonic world version represented by the batch.</param>
/// <param name="Changes">The remembered map monsters to reveal or remove.</param>
public readonly record struct WorldMapMonsterBatchMessage(
    long Revision,
    IReadOnlyList<WorldMapMonsterChange> Changes)
{
    /// <summary>Gets the monotonic world version represented by the batch.</summary>
    public long Revision { get; init; } = Revision;

    /// <summary>Gets the remembered map monsters to reveal or remove.</summary>
    public IReadOnlyList<WorldMapMonsterChange> Changes { get; init; } = Changes;

    /// <summary>Writes the payload after PacketWriter.BeginPacket.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Revision);
        writer.WriteInt32(Changes.Count);
        foreach (var change in Changes)
        {
            change.Write(writer);
        }
    }

    /// <summary>Reads a payload received after PacketReader.ReadNext.</summary>
    public static WorldMapMonsterBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        // The reader is local to this payload; each change advances it by reference so the next
        // change starts where the last ended.
        var reader = new PacketReader(payload);
        long revision = reader.ReadInt64();
        int count = reader.ReadInt32();
        // An empty batch is rejected and at most 2048 changes are allowed, capping the array below
        // at about 34 KB of change data before any element is read.
        if (revision <= 0 || count < 1 || count > 2048)
        {
            throw new InvalidDataException("The map-monster batch is invalid.");
        }
        var changes = new WorldMapMonsterChange[count];
        for (int index = 0; index < count; index++)
        {
            changes[index] = WorldMapMonsterChange.Read(ref reader);
        }
        // Complete runs after all changes so trailing bytes beyond the declared count fail the
        // whole batch.
        reader.Complete();
        return new WorldMapMonsterBatchMessage(revision, changes);
    }
}
