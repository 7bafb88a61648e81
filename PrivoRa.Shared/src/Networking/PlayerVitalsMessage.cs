using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Current player resources.
/// </summary>
/// <param name="CurrentHealth">The health currently available to the player.</param>
/// <param name="MaxHealth">The non-zero health ceiling.</param>
/// <param name="CurrentMana">The mana currently available to the player.</param>
/// <param name="MaxMana">The mana ceiling, which may be zero.</param>
public readonly record struct PlayerVitalsMessage(
    int CurrentHealth,
    int MaxHealth,
    int CurrentMana,
    int MaxMana)
{
    /// <summary>
    /// Writes this current-vitals snapshot into a payload.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        // Field order is the wire format and must match the read order in Read; each value takes
        // four bytes, sixteen in all.
        writer.WriteInt32(CurrentHealth);
        writer.WriteInt32(MaxHealth);
        writer.WriteInt32(CurrentMana);
        writer.WriteInt32(MaxMana);
    }

    /// <summary>
    /// Reads and validates one current-vitals payload.
    /// </summary>
    public static PlayerVitalsMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        PlayerVitalsMessage message = new(
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32());

        // Complete runs before validation, so trailing bytes are rejected even when the four
        // values would pass the range checks.
        reader.Complete();
        // Health needs a positive ceiling, while a zero mana ceiling is allowed, in which case
        // current mana must also be zero.
        if (message.MaxHealth <= 0 ||
            message.CurrentHealth < 0 ||
            message.CurrentHealth > message.MaxHealth ||
            message.MaxMana < 0 ||
            message.CurrentMana < 0 ||
            message.CurrentMana > message.MaxMana)
        {
            throw new InvalidDataException("The player vitality update is invalid.");
        }

        return message;
    }
}
