namespace PrivoRa.Shared.Networking;

using System.Diagnostics.CodeAnalysis;
using System.IO;

/// <summary>Confirms or rejects a carcass harvest request.</summary>
/// <param name="Sequence">The harvest request sequence being answered.</param>
/// <param name="Result">The server's authoritative decision.</param>
/// <param name="X">The carcass X coordinate.</param>
/// <param name="Y">The carcass Y coordinate.</param>
/// <param name="Direction">The carcass direction.</param>
public readonly record struct HarvestResultMessage(int Sequence, HarvestResult Result, int X, int Y, MapDirection Direction)
{
    /// <summary>
    /// Writes a 14-byte payload: sequence, result byte, X, Y, then the direction byte; Read
    /// consumes the fields in this same order.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(this.Sequence);
        writer.WriteByte((byte)this.Result);
        writer.WriteInt32(this.X);
        writer.WriteInt32(this.Y);
        writer.WriteByte((byte)this.Direction);
    }

    public static HarvestResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        HarvestResultMessage message = new(reader.ReadInt32(), (HarvestResult)reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32(), (MapDirection)reader.ReadByte());
        reader.Complete();

        // Both enums come from raw bytes and need the IsDefined check; coordinates must be
        // non-negative, and the sequence must be positive like the request it answers.
        if (message.Sequence <= 0 || !Enum.IsDefined(message.Result) || message.X < 0 || message.Y < 0 || !Enum.IsDefined(message.Direction))
        {
            throw new InvalidDataException("The harvest result is invalid.");
        }

        return message;
    }
}
