namespace PrivoRa.Shared.Networking;

/// <summary>
/// Requests one inventory gem being consumed on another held item.
/// </summary>
/// <param name="GemId">The gem instance ID.</param>
/// <param name="TargetId">The target item instance ID.</param>
public readonly record struct GemUseRequestMessage(long GemId, long TargetId)
{
    /// <summary>Writes the request into <paramref name="writer"/>.</summary>
    public void Write(PacketWriter writer)
    {
        // Field order is the wire format; Read must consume the same two Int64 values in this
        // order.
        writer.WriteInt64(GemId);
        writer.WriteInt64(TargetId);
    }

    /// <summary>Reads and validates a gem-use request.</summary>
    public static GemUseRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        // A payload that is too short, or that leaves trailing bytes after the two IDs, fails in
        // the reader before any value checks run.
        var reader = new PacketReader(payload);
        var message = new GemUseRequestMessage(reader.ReadInt64(), reader.ReadInt64());
        reader.Complete();

        // IDs must be positive, and a gem cannot target itself, so equal IDs are rejected.
        if (message.GemId <= 0 || message.TargetId <= 0 || message.GemId == message.TargetId)
            throw new InvalidDataException("Invalid gem use request.");

        return message;
    }
}

/// <summary>
/// Reports the outcome of a complete gem-use exchange.
/// </summary>
/// <param name="GemId">The gem instance ID.</param>
/// <param name="TargetId">The target item instance ID.</param>
/// <param name="Result">The outcome of the operation.</param>
public readonly record struct GemUseResultMessage(long GemId, long TargetId, GemResult Result)
{
    /// <summary>Writes the result into <paramref name="writer"/>.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(GemId);
        writer.WriteInt64(TargetId);
        // The result goes out as one byte, so every GemResult value must fit in 0 to 255 for Read
        // to round-trip it.
        writer.WriteByte((byte)Result);
    }

    /// <summary>Reads and validates a gem-use result.</summary>
    public static GemUseResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GemUseResultMessage(
            reader.ReadInt64(),
            reader.ReadInt64(),
            (GemResult)reader.ReadByte());

        reader.Complete();

        // Same ID rules as the request, plus the byte must name a defined GemResult, since the
        // cast accepts any value.
        if (message.GemId <= 0 || message.TargetId <= 0 || message.GemId == message.TargetId
            || !Enum.IsDefined(message.Result))
            throw new InvalidDataException("Invalid gem use result.");

        return message;
    }
}
