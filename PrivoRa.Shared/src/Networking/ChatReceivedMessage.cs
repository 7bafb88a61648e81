/*
 * Encodes a received chat line in a fixed field order (a 64-bit sender object id, one type byte,
 * the sender string, then the text string) and decodes it back. Decoding rejects undefined types
 * and negative sender ids.
 */
using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct ChatReceivedMessage(
    long SenderObjectId,
    ChatMessageType Type,
    string Sender,
    string Text)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(SenderObjectId);
        writer.WriteByte((byte)Type);
        writer.WriteString(Sender);
        writer.WriteString(Text);
    }

    public static ChatReceivedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        var senderObjectId = reader.ReadInt64();
        var type = (ChatMessageType)reader.ReadByte();
        if (!Enum.IsDefined(type))
            throw new InvalidDataException("The chat message type is invalid.");

        // Sender is read with a limit of 80 and text with a limit of 480. Arguments run left to
        // right, so the two strings are read in the same order Write emits them.
        ChatReceivedMessage message = new(
            senderObjectId,
            type,
            reader.ReadString(80),
            reader.ReadString(480));
        // This check runs only after both strings are read, so a negative id is reported even when
        // the strings are valid.
        if (senderObjectId < 0)
            throw new InvalidDataException("The chat sender object identity is invalid.");

        reader.Complete();
        return message;
    }
}
