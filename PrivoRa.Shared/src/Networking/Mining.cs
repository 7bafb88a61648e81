/*
 * Defines the byte layout of three mining packets: a request that carries a sequence and a
 * direction, a result with an outcome, coordinates and a direction, and a swing tied to an object
 * id. Each Write and Read pair uses one field order. Read throws InvalidDataException when a
 * decoded field is out of range or an enum byte is undefined.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct MiningRequestMessage(int Sequence, MapDirection Direction)
{
    public void Write(PacketWriter writer)
    {
        // The request is an Int32 followed by a byte, so it is 5 bytes in all.
        writer.WriteInt32(Sequence);
        writer.WriteByte((byte)Direction);
    }

    public static MiningRequestMessage Read(System.ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MiningRequestMessage(reader.ReadInt32(), (MapDirection)reader.ReadByte());
        reader.Complete();
        // Sequence must be at least 1, so 0 is rejected along with negatives.
        if (message.Sequence <= 0 || !System.Enum.IsDefined(message.Direction))
        {
            throw new InvalidDataException("Invalid mining request.");
        }

        return message;
    }
}

public readonly record struct MiningResultMessage(
    int Sequence,
    MiningResult Result,
    int X,
    int Y,
    MapDirection Direction)
{
    public void Write(PacketWriter writer)
    {
        // Layout: Int32 sequence, byte result, two Int32 coordinates, then a byte direction, which
        // makes 14 bytes.
        writer.WriteInt32(Sequence);
        writer.WriteByte((byte)Result);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
    }

    public static MiningResultMessage Read(System.ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MiningResultMessage(
            reader.ReadInt32(),
            (MiningResult)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            (MapDirection)reader.ReadByte());
        reader.Complete();
        // Coordinates may be zero but not negative: X 0 with Y 3 passes, while X -1 fails.
        if (message.Sequence <= 0 || !System.Enum.IsDefined(message.Result) || message.X < 0 || message.Y < 0 ||
            !System.Enum.IsDefined(message.Direction))
        {
            throw new InvalidDataException("Invalid mining result.");
        }

        return message;
    }
}

public readonly record struct MiningSwingMessage(
    long ObjectId,
    int X,
    int Y,
    MapDirection Direction,
    int ToolShape)
{
    public void Write(PacketWriter writer)
    {
        // Layout: Int64 id, two Int32 coordinates, a byte direction and an Int32 tool shape, which
        // makes 21 bytes.
        writer.WriteInt64(ObjectId);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
        writer.WriteInt32(ToolShape);
    }

    public static MiningSwingMessage Read(System.ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MiningSwingMessage(
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            (MapDirection)reader.ReadByte(),
            reader.ReadInt32());
        reader.Complete();
        // ObjectId must be positive. ToolShape is a plain int, so only its sign is checked, unlike
        // Direction, which must be a defined enum value.
        if (message.ObjectId <= 0 || message.X < 0 || message.Y < 0 || !System.Enum.IsDefined(message.Direction) ||
            message.ToolShape < 0)
        {
            throw new InvalidDataException("Invalid mining swing.");
        }

        return message;
    }
}
