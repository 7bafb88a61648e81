namespace PrivoRa.Shared.Networking;

/// <summary>Reports the result of one movement request without revealing blocked map data.</summary>
/// <param name="Sequence">The request identifier.</param>
/// <param name="Result">Whether movement advanced, reached a wall, or corrected the client.</param>
/// <param name="X">The authoritative horizontal cell index.</param>
/// <param name="Y">The authoritative vertical cell index.</param>
/// <param name="Direction">The authoritative facing direction.</param>
/// <param name="Distance">The accepted cell count; corrections use zero.</param>
/// <param name="PortalTransitionExpected">Whether the same server tick will send the next level.</param>
public readonly record struct MovementResultMessage(
    int Sequence,
    MovementResult Result,
    int X,
    int Y,
    MapDirection Direction,
    byte Distance,
    bool PortalTransitionExpected = false)
{
    /// <summary>Gets the request identifier.</summary>
    public int Sequence { get; init; } = Sequence;

    /// <summary>Gets whether the request advanced, reached a wall, or corrected the client.</summary>
    public MovementResult Result { get; init; } = Result;

    /// <summary>Gets the authoritative horizontal cell index.</summary>
    public int X { get; init; } = X;

    /// <summary>Gets the authoritative vertical cell index.</summary>
    public int Y { get; init; } = Y;

    /// <summary>Gets the authoritative facing direction.</summary>
    public MapDirection Direction { get; init; } = Direction;

    /// <summary>Gets the accepted cell count; corrections use zero.</summary>
    public byte Distance { get; init; } = Distance;

    /// <summary>
    /// Gets whether the same server tick will replace the map while preserving this position.
    /// A corrected result never expects a portal transition.
    /// </summary>
    public bool PortalTransitionExpected { get; init; } = PortalTransitionExpected;

    /// <summary>Writes the payload after PacketWriter.BeginPacket.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Sequence);
        // Result and direction are single bytes and the portal flag is 0 or 1, giving a fixed
        // 16-byte payload.
        writer.WriteByte((byte)Result);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
        writer.WriteByte(Distance);
        writer.WriteByte(PortalTransitionExpected ? (byte)1 : (byte)0);
    }

    /// <summary>Reads a payload received after PacketReader.ReadNext.</summary>
    public static MovementResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        int sequence = reader.ReadInt32();
        var result = (MovementResult)reader.ReadByte();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        var direction = (MapDirection)reader.ReadByte();
        byte distance = reader.ReadByte();
        // The raw byte is kept because the bool conversion below maps any nonzero value to true,
        // which would hide a malformed flag from the check.
        byte portalTransition = reader.ReadByte();
        var message = new MovementResultMessage(
            sequence,
            result,
            x,
            y,
            direction,
            distance,
            portalTransition != 0);
        // Complete runs before validation, so a payload longer than 16 bytes fails even when its
        // fields are valid.
        reader.Complete();
        // Coordinates are cell indices and cannot be negative. A Corrected result must carry
        // distance 0 and no portal transition; for example, Corrected with distance 2 is rejected.
        return message.Sequence <= 0 || !Enum.IsDefined(message.Result)
            || message.X < 0 || message.Y < 0 || !Enum.IsDefined(message.Direction)
            || message.Distance > 3
            || portalTransition > 1
            || (message.Result == MovementResult.Corrected
                && (message.Distance != 0 || message.PortalTransitionExpected))
            ? throw new InvalidDataException("The movement result is invalid.")
            : message;
    }
}
