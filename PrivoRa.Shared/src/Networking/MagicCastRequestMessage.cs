using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Describes a client request to atomically cast and consume one already equipped weapon slot Magic.
/// </summary>
/// <param name="Sequence">The client-generated positive request correlation identifier.</param>
/// <param name="Magic">The requested Magic, whose skill id selects the weapon equipment slot.</param>
/// <param name="TargetObjectId">The intended visible target identifier, or 0 for none.</param>
/// <param name="TargetX">The selected target cell, or the caster cell when none.</param>
/// <param name="TargetY">The selected target cell, or the caster cell when none.</param>
/// <param name="Direction">The current caster facing direction.</param>
public readonly record struct MagicCastRequestMessage(int Sequence, MagicType Magic, long TargetObjectId, int TargetX, int TargetY, MapDirection Direction)
{
    /// <summary>
    /// Writes this typed request body without packet namespace or type identifier fields.
    /// </summary>
    /// <param name="writer">The destination packet writer.</param>
    public void Write(PacketWriter writer)
    {
        // Fields are written in a fixed order with no tags or lengths, so Read must consume them
        // in exactly this order and width; reordering either side breaks every peer.
        writer.WriteInt32(Sequence);
        writer.WriteInt32((int)Magic);
        writer.WriteInt64(TargetObjectId);
        writer.WriteInt32(TargetX);
        writer.WriteInt32(TargetY);
        // Direction travels as a single byte, so only values that fit in a byte survive the round
        // trip.
        writer.WriteByte((byte)Direction);
    }

    /// <summary>
    /// Reads one exact typed request body and validates its stable enums and coordinates.
    /// </summary>
    /// <param name="payload">The exact request payload.</param>
    public static MagicCastRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MagicCastRequestMessage(
            reader.ReadInt32(),
            (MagicType)reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            (MapDirection)reader.ReadByte());
        // Complete runs before validation so a payload with trailing bytes is rejected even when
        // every field is valid.
        reader.Complete();

        // Zero Sequence, MagicType.None and negative target ids or cells are refused; a
        // TargetObjectId of 0 is allowed and means no target.
        if (message.Sequence <= 0
            || message.Magic == MagicType.None
            || !Enum.IsDefined(message.Magic)
            || message.TargetObjectId < 0
            || message.TargetX < 0
            || message.TargetY < 0
            || !Enum.IsDefined(message.Direction))
        {
            throw new InvalidDataException("The Magic cast request is invalid.");
        }

        return message;
    }
}
