/*
 * Encodes a start-game request as an 8-byte character id followed by one flag byte, and Read
 * decodes the fields in that same order.
 */
namespace PrivoRa.Shared.Networking;
using System;
using System.IO;

public readonly record struct StartGameRequestMessage(long CharacterId, bool Force)
{
    public void Write(PacketWriter writer) {
        writer.WriteInt64(this.CharacterId);
        writer.WriteByte((byte)(this.Force ? 1 : 0));
    }

    public static StartGameRequestMessage Read(ReadOnlySpan<byte> payload) {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        // Only 0 and 1 map to the flag, and any other byte throws instead of counting as true.
        var force = reader.ReadByte() switch {
            0x00 => false,
            0x01 => true,
            _ => throw new InvalidDataException("The Start Game force value is invalid.")
        };
        reader.Complete();
        return new(characterId, force);
    }
}
