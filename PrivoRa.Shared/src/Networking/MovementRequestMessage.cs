namespace PrivoRa.Shared.Networking;

/// <summary>Requests rightward, leftward, or forward movement through a bounded destination.</summary>
/// <param name="Sequence">The client-chosen request identifier used to discard stale responses.</param>
/// <param name="Direction">The viewing-relative movement command.</param>
/// <param name="Distance">The requested forward cell count; rightward and leftward ignore it.</param>
public readonly record struct MovementRequestMessage(
    int Sequence,
    MapDirection Direction,
    byte Distance)
{
    /// <summary>Gets the client-chosen request identifier used to discard stale responses.</summary>
    public int Sequence { get; init; } = Sequence;

    /// <summary>Gets the viewing-relative movement command.</summary>
    public MapDirection Direction { get; init; } = Direction;

    /// <summary>Gets the requested forward cell count; rightward and leftward ignore this value.</summary>
    public byte Distance { get; init; } = Distance;

    /// <summary>Writes the payload after PacketWriter.BeginPacket.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Sequence);
        // Direction travels as one byte, so every defined MapDirection value must fit in 0 to 255.
        writer.WriteByte((byte)Direction);
        writer.WriteByte(Distance);
    }

    /// <summary>Reads a payload received after PacketReader.ReadNext.</summary>
    public static MovementRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Fields are read in the order Write emits them: Int32 sequence, direction byte, distance
        // byte, six bytes in all.
        var message = new MovementRequestMessage(
            reader.ReadInt32(),
            (MapDirection)reader.ReadByte(),
            reader.ReadByte());
        reader.Complete();
        // The sequence must be positive so it can identify a request. Distance is capped at 3
        // cells even for rightward and leftward, which ignore it, and an undefined direction byte
        // is rejected.
        return message.Sequence <= 0 || !Enum.IsDefined(message.Direction)
            || message.Distance > 3
            ? throw new InvalidDataException("The movement request is invalid.")
            : message;
    }
}
