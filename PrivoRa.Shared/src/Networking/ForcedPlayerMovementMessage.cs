/*
 * Serializes and parses a forced move of the player by whole map squares. Write emits X and Y as
 * 32-bit integers, then the direction and the distance as one byte each. Read consumes the same
 * fields in the same order, then checks them before returning.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// Declares whole-map-square player displacement forced by a server effect.
/// </summary>
public readonly record struct ForcedPlayerMovementMessage(
    int X,
    int Y,
    MapDirection Direction,
    byte Distance)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        // The direction is narrowed to one byte, so Read gets back the same member only if its
        // underlying value fits in 0 to 255.
        writer.WriteByte((byte)Direction);
        writer.WriteByte(Distance);
    }

    public static ForcedPlayerMovementMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        ForcedPlayerMovementMessage result = new(
            reader.ReadInt32(),
            reader.ReadInt32(),
            (MapDirection)reader.ReadByte(),
            reader.ReadByte());

        reader.Complete();
        // Coordinates must be non-negative, the direction must be a named member, and the distance
        // must be 1 to 3 squares; for example, a distance byte of 0 or 4 throws.
        if (result.X < 0 || result.Y < 0 ||
            !Enum.IsDefined(result.Direction) ||
            result.Distance is 0 or > 3)
        {
            throw new InvalidDataException("The forced player movement is invalid.");
        }

        return result;
    }
}
