/*
 * Carries the outcome of a character deletion as a single byte. Write casts the result to a byte,
 * and Read reverses that cast after checking the byte.
 */
namespace PrivoRa.Shared.Networking;
using System;
using System.IO;

public readonly record struct DeleteCharacterResponseMessage(CharacterDeleteResult Result)
{
    public void Write(PacketWriter writer) {
        writer.WriteByte((byte)this.Result);
    }

    public static DeleteCharacterResponseMessage Read(ReadOnlySpan<byte> payload) {
        var reader = new PacketReader(payload);
        var rawResult = reader.ReadByte();
        // A byte with no named CharacterDeleteResult member throws here instead of becoming an
        // undefined enum value.
        if (!Enum.IsDefined(typeof(CharacterDeleteResult), (CharacterDeleteResult)rawResult)) {
            throw new InvalidDataException("The delete result is invalid.");
        }

        reader.Complete();
        return new((CharacterDeleteResult)rawResult);
    }
}
