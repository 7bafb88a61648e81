/*
 * Carries a teleport target as a map id and X, Y coordinates, written and read as Int64, Int32,
 * Int32.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GameMasterTeleportRequestMessage(long MapId, int X, int Y)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(MapId);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
    }

    public static GameMasterTeleportRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GameMasterTeleportRequestMessage(
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32());
        reader.Complete();
        // Zero is accepted for all three values and only negatives fail, and only here, since
        // Write sends whatever it holds.
        if (message.MapId < 0 || message.X < 0 || message.Y < 0)
        {
            throw new InvalidDataException("The game-master teleport request is invalid.");
        }

        return message;
    }
}
