/*
 * A leave request with no fields: Write emits nothing, and Read only runs the reader's Complete
 * check before returning a default value.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildLeaveMessage
{
    public void Write(PacketWriter writer)
    {
    }

    public static GuildLeaveMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        reader.Complete();
        return new GuildLeaveMessage();
    }
}
