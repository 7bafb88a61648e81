/*
 * Encodes and decodes a client chat send as a channel byte followed by a recipient string and a
 * text string. Read rejects an undeclared channel before reading either string, and it passes
 * length limits to ReadString that Write does not enforce.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>Client-to-server request to transmit one validated chat message.</summary>
public readonly record struct ChatSendMessage(
    ChatChannel Channel, string Recipient, string Text)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Channel);
        writer.WriteString(Recipient);
        writer.WriteString(Text);
    }

    public static ChatSendMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var channel = (ChatChannel)reader.ReadByte();
        // Checking the channel first means an invalid channel throws without parsing any string.
        if (!Enum.IsDefined(channel))
            throw new InvalidDataException("The chat channel is invalid.");
        // The recipient is read with a limit of 80 and the text with a limit of 480, both passed
        // to ReadString.
        var message = new ChatSendMessage(
            channel, reader.ReadString(80), reader.ReadString(480));
        reader.Complete();
        return message;
    }
}
