namespace PrivoRa.Shared.Networking;

using System.Diagnostics.CodeAnalysis;
using System.IO;

/// <summary>Requests a carcass harvest from the server.</summary>
/// <param name="Sequence">A positive value used by the client to match the server's decision.</param>
/// <param name="Direction">The player's current facing at the time the request is sent.</param>
public readonly record struct HarvestRequestMessage(int Sequence, MapDirection Direction)
{
    /// <summary>
    /// Writes a 5-byte payload, a 4-byte sequence then the direction as a single byte, in the order
    /// Read expects.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(this.Sequence);
        writer.WriteByte((byte)this.Direction);
    }

    public static HarvestRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        HarvestRequestMessage message = new(reader.ReadInt32(), (MapDirection)reader.ReadByte());
        reader.Complete();

        // The direction is cast from a raw byte, so any byte outside the defined facings is
        // rejected here rather than passed on as an unnamed value.
        if (message.Sequence <= 0 || !Enum.IsDefined(message.Direction))
        {
            throw new InvalidDataException("The harvest request is invalid.");
        }

        return message;
    }
}
