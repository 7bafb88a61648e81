/*
 * Encodes a kick request as a single 64-bit character id. On decode, ids of zero or below are
 * rejected, and the reader's Complete check runs before the message is returned.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildKickMessage(long CharacterId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(CharacterId);

    public static GuildKickMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        if (characterId <= 0) throw new InvalidDataException("The guild kick request is invalid.");

        reader.Complete();
        return new GuildKickMessage(characterId);
    }
}
