/*
 * Wraps one GuildMemberRow and delegates both encoding and decoding to it, so the payload layout
 * is whatever GuildMemberRow reads and writes.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildMemberUpdatedMessage(GuildMemberRow Member)
{
    public void Write(PacketWriter writer) => Member.Write(writer);

    public static GuildMemberUpdatedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GuildMemberUpdatedMessage(GuildMemberRow.Read(ref reader));
        reader.Complete();
        return message;
    }
}
