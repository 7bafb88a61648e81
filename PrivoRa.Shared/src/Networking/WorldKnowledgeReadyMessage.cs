namespace PrivoRa.Shared.Networking;

/// <summary>Reports that the current player's client cache contains a world revision.</summary>
public readonly record struct WorldKnowledgeReadyMessage(long Revision)
{
    /// <summary>Gets the server world revision persisted by the client.</summary>
    public long Revision { get; init; } = Revision;

    /// <summary>Writes the payload after PacketWriter.BeginPacket.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Revision);
    }

    /// <summary>Reads a payload received after PacketReader.ReadNext.</summary>
    public static WorldKnowledgeReadyMessage Read(ReadOnlySpan<byte> payload)
    {
        // The payload is exactly one Int64; any extra byte fails Complete before the revision is
        // checked.
        var reader = new PacketReader(payload);
        long revision = reader.ReadInt64();
        reader.Complete();
        // Revisions start at 1, so zero or a negative value is never a persisted world version.
        return revision <= 0
            ? throw new InvalidDataException("The world-knowledge revision is invalid.")
            : new WorldKnowledgeReadyMessage(revision);
    }
}
