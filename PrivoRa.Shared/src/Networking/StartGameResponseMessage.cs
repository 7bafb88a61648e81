/*
 * Carries the start-game outcome as one byte. Read rejects any byte that names no defined
 * StartGameResult member.
 */
namespace PrivoRa.Shared.Networking;
using System;
using System.IO;

public readonly record struct StartGameResponseMessage(StartGameResult Result)
{
    public void Write(PacketWriter writer) {
        writer.WriteByte((byte)this.Result);
    }

    public static StartGameResponseMessage Read(ReadOnlySpan<byte> payload) {
        var reader = new PacketReader(payload);
        var rawResult = reader.ReadByte();
        // The byte is cast before the check because the check looks for a value of the
        // StartGameResult type, so an out-of-range byte fails here.
        if (!Enum.IsDefined(typeof(StartGameResult), (StartGameResult)rawResult)) {
            throw new InvalidDataException("The start result is invalid.");
        }

        reader.Complete();
        return new((StartGameResult)rawResult);
    }
}
