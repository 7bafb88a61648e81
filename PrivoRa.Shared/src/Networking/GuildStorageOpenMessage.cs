/*
 * A request to open guild storage with no fields: nothing is written, and Read only runs the
 * reader's Complete check.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildStorageOpenMessage
{
    public void Write(PacketWriter writer)
    {
    }

    public static GuildStorageOpenMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        reader.Complete();
        return new GuildStorageOpenMessage();
    }
}
