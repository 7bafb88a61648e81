/*
 * Sends a content language as a single byte; Read rejects trailing bytes and undefined language
 * values.
 */
using System.Buffers;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct ContentLanguageMessage(ContentLanguage Language)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Language);

    public static ContentLanguageMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        ContentLanguageMessage message = new((ContentLanguage)reader.ReadByte());
        reader.Complete();
        // A byte outside the enum still casts without error, so it must be checked explicitly.
        if (!Enum.IsDefined(message.Language))
        {
            throw new InvalidDataException("The content language is invalid.");
        }

        return message;
    }
}
