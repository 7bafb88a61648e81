/*
 * Carries the requested notice text as one string. Read caps it at 1200 in ReadString and, unlike
 * GuildNoticeChangedMessage, applies no further check.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildNoticeEditMessage(string Notice)
{
    public void Write(PacketWriter writer) => writer.WriteString(Notice);

    public static GuildNoticeEditMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GuildNoticeEditMessage(reader.ReadString(1200));
        reader.Complete();
        return message;
    }
}
