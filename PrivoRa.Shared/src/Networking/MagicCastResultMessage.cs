using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Describes one private Magic cast result or semantic rejection.
/// </summary>
/// <param name="Sequence">The positive client request sequence being answered.</param>
/// <param name="Result">The stable cast result classification.</param>
/// <param name="Magic">The requested Magic.</param>
/// <param name="X">The caster X coordinate.</param>
/// <param name="Y">The caster Y coordinate.</param>
/// <param name="Direction">The caster direction.</param>
/// <param name="PresentationTargetObjectId">For <see cref="MagicCastResult.Success"/>, the revalidated nonzero visible lead-target identifier for Mir2 Flash Dash and otherwise zero; for rejections, zero.</param>
/// <param name="CooldownRemainingMilliseconds">The remaining server cooldown for <see cref="MagicCastResult.OnCooldown"/>, otherwise zero.</param>
public readonly record struct MagicCastResultMessage(int Sequence, MagicCastResult Result, MagicType Magic, int X, int Y, MapDirection Direction, long PresentationTargetObjectId, int CooldownRemainingMilliseconds)
{
    /// <summary>
    /// Writes this typed result body without packet namespace or type identifier fields.
    /// </summary>
    /// <param name="writer">The destination packet writer.</param>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(Sequence);
        // Result is narrowed to one byte here and widened back on read, so the enum's values must
        // stay within a byte.
        writer.WriteByte((byte)Result);
        writer.WriteInt32((int)Magic);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte((byte)Direction);
        // Only a successful Mir2FlashDash may carry a nonzero id; every other result must write
        // zero or Read rejects it.
        writer.WriteInt64(PresentationTargetObjectId);
        // Must be positive exactly when Result is OnCooldown and zero otherwise, matching the
        // checks in Read.
        writer.WriteInt32(CooldownRemainingMilliseconds);
    }

    /// <summary>
    /// Reads one exact typed result body and validates its stable enums and fields.
    /// </summary>
    /// <param name="payload">The exact result payload.</param>
    public static MagicCastResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MagicCastResultMessage(
            reader.ReadInt32(),
            (MagicCastResult)reader.ReadByte(),
            (MagicType)reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            (MapDirection)reader.ReadByte(),
            reader.ReadInt64(),
            reader.ReadInt32());
        // Trailing bytes fail here before any field check runs.
        reader.Complete();

        if (message.Sequence <= 0
            || !Enum.IsDefined(message.Result)
            || message.Magic == MagicType.None
            || !Enum.IsDefined(message.Magic)
            || message.X < 0
            || message.Y < 0
            || !Enum.IsDefined(message.Direction)
            || message.PresentationTargetObjectId < 0
            || (message.PresentationTargetObjectId > 0
                && (message.Result != MagicCastResult.Accepted || message.Magic != MagicType.Mir2FlashDash))
            || message.CooldownRemainingMilliseconds < 0
            || (message.Result == MagicCastResult.OnCooldown && message.CooldownRemainingMilliseconds <= 0)
            || (message.Result != MagicCastResult.OnCooldown && message.CooldownRemainingMilliseconds != 0))
        {
            throw new InvalidDataException("The Magic cast result is invalid.");
        }

        return message;
    }
}
