using PrivoRa.Shared.World;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Another object's authoritative move. Distance 0 is a turn, 1 to 3 a walk, run or sprint, and
/// MovementRules.RelocationDistance (255) a teleport; Pushed marks a move forced on the object.
/// </summary>
public readonly record struct ObjectMovementMessage(
    long ObjectId,
    int X,
    int Y,
    MapDirection Direction,
    byte Distance,
    bool Pushed)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
        writer.WriteByte(Distance);
        writer.WriteByte(Pushed ? (byte)1 : (byte)0);
    }

    public static ObjectMovementMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var objectId = reader.ReadInt64();
        var x = reader.ReadInt32();
        var y = reader.ReadInt32();
        var direction = (MapDirection)reader.ReadByte();
        var distance = reader.ReadByte();
        var pushed = reader.ReadByte();
        reader.Complete();
        if (objectId <= 0 || x < 0 || y < 0 || !Enum.IsDefined(direction) || pushed > 1
            || distance > MovementRules.SprintDistance && distance != MovementRules.RelocationDistance)
        {
            throw new InvalidDataException("The object movement is invalid.");
        }

        return new ObjectMovementMessage(objectId, x, y, direction, distance, pushed != 0);
    }
}
