using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Describes one private server-wide remaining Magic cooldown for HUD restoration.
/// </summary>
/// <param name="Magic">The cooling Magic.</param>
/// <param name="RemainingMilliseconds">The authoritative remaining cooldown duration.</param>
public readonly record struct MagicCooldownStateMessage(MagicType Magic, int RemainingMilliseconds)
{
    /// <summary>
    /// Writes this typed state body without packet namespace or type identifier fields.
    /// </summary>
    /// <param name="writer">The destination packet writer.</param>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32((int)Magic);
        // The value must be positive because Read refuses zero or negative durations; a finished
        // cooldown is not sent as zero.
        writer.WriteInt32(RemainingMilliseconds);
    }

    /// <summary>
    /// Reads one exact typed cooldown state and validates its stable enum and remaining duration.
    /// </summary>
    /// <param name="payload">The exact state payload.</param>
    public static MagicCooldownStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MagicCooldownStateMessage((MagicType)reader.ReadInt32(), reader.ReadInt32());
        // Complete runs first, so an eight-byte body is the only accepted length; extra bytes
        // throw before the checks.
        reader.Complete();
        // Magic must be a defined value other than None, and RemainingMilliseconds must be at
        // least 1.
        if (message.Magic == MagicType.None || !Enum.IsDefined(message.Magic) || message.RemainingMilliseconds <= 0)
        {
            throw new InvalidDataException("The Magic cooldown state is invalid.");
        }

        return message;
    }
}
