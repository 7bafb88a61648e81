/*
 * Announces a member's removal as a 64-bit character id followed by a one-byte reason code.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildMemberRemovedMessage(long CharacterId, GuildMemberRemovalReason Reason)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        writer.WriteByte((byte)Reason);
    }

    public static GuildMemberRemovedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GuildMemberRemovedMessage(reader.ReadInt64(), (GuildMemberRemovalReason)reader.ReadByte());
        reader.Complete();
        // The cast from a byte accepts any value, so Enum.IsDefined is what rejects codes with no
        // named GuildMemberRemovalReason member.
        if (message.CharacterId <= 0 || !Enum.IsDefined(message.Reason)) throw new InvalidDataException("The guild member removal is invalid.");
        return message;
    }
}
