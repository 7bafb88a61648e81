/*
 * Encodes a Hermit allocation choice as one byte, and on decoding rejects any byte that is not a
 * defined HermitAllocationType member.
 */
namespace PrivoRa.Shared.Networking;

using System.Diagnostics.CodeAnalysis;
using System.IO;

public readonly record struct HermitAllocationRequestMessage(HermitAllocationType Type)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)this.Type);
    }

    public static HermitAllocationRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte rawType = reader.ReadByte();
        reader.Complete();

        // Casting alone would accept all 256 byte values, so undefined ones are rejected here
        // before a message is built.
        if (!Enum.IsDefined((HermitAllocationType)rawType))
        {
            throw new InvalidDataException("The Hermit allocation type is invalid.");
        }

        return new HermitAllocationRequestMessage((HermitAllocationType)rawType);
    }
}
