using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Player death packet carrying the revival delay.
/// </summary>
/// <param name="AutoRespawnMilliseconds">The positive delay before automatic revival.</param>
public readonly record struct PlayerDeathMessage(int AutoRespawnMilliseconds)
{
    /// <summary>
    /// Writes this death prompt into a payload.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        // The delay is sent unchanged; the reader accepts only a positive value, so zero or
        // negative delays fail on receipt.
        writer.WriteInt32(AutoRespawnMilliseconds);
    }

    /// <summary>
    /// Reads and validates one death prompt.
    /// </summary>
    public static PlayerDeathMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        PlayerDeathMessage message = new(reader.ReadInt32());

        // The payload must be exactly four bytes, since Complete runs before the delay is checked.
        reader.Complete();
        if (message.AutoRespawnMilliseconds <= 0)
        {
            throw new InvalidDataException("The player death delay is invalid.");
        }

        return message;
    }
}
