/*
 * Encodes a criminality change as an Int64 object id followed by one criminality byte, 9 bytes in
 * all. Read takes both fields and rejects extra bytes. It then refuses an id that is zero or
 * negative, or a PlayerCriminality value that is not defined.
 */
using PrivoRa.Shared.World;
namespace PrivoRa.Shared.Networking;

public readonly record struct PlayerCriminalityChangedMessage(
    long ObjectId,
    PlayerCriminality Criminality)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteByte((byte)Criminality);
    }

    public static PlayerCriminalityChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new PlayerCriminalityChangedMessage(
            reader.ReadInt64(),
            (PlayerCriminality)reader.ReadByte());
        reader.Complete();
        if (message.ObjectId <= 0
            || !Enum.IsDefined(message.Criminality))
        {
            throw new InvalidDataException("The player criminality change is invalid.");
        }
        return message;
    }
}
