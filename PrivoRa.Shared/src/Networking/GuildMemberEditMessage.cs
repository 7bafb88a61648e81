/*
 * Carries a member edit as an Int64 character id, a string title and an Int32 permissions value,
 * written and read in that order. Read caps the title at 80 in ReadString and validates only after
 * the whole payload is consumed.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildMemberEditMessage(long CharacterId, string Title, GuildPermissions Permissions)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        writer.WriteString(Title);
        writer.WriteInt32((int)Permissions);
    }

    public static GuildMemberEditMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GuildMemberEditMessage(
            reader.ReadInt64(),
            reader.ReadString(80),
            (GuildPermissions)reader.ReadInt32());
        reader.Complete();
        // The earlier cast accepts any Int32, so GuildRules decides which permission values pass;
        // the title itself is not checked.
        if (message.CharacterId <= 0 || !GuildRules.AreDefinedPermissions(message.Permissions))
        {
            throw new InvalidDataException("The guild member edit is invalid.");
        }

        return message;
    }
}
