/*
 * Broadcasts a new guild notice and the name of its editor as two strings in that order, read with
 * limits of 1200 and 80.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildNoticeChangedMessage(string Notice, string EditorName)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(Notice);
        writer.WriteString(EditorName);
    }

    public static GuildNoticeChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new GuildNoticeChangedMessage(reader.ReadString(1200), reader.ReadString(80));
        reader.Complete();
        // The notice may be empty, but an empty or whitespace-only editor name fails the message.
        if (string.IsNullOrWhiteSpace(message.EditorName)) throw new InvalidDataException("The guild notice change is invalid.");
        return message;
    }
}
