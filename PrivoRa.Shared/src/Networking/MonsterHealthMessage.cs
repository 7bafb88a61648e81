/*
 * Serializes a visible monster's health as a 64-bit object id followed by current and maximum
 * health as 32-bit integers, and Read parses them in that order and rejects values outside the
 * allowed ranges.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// Carries exact health for a currently visible monster.
/// </summary>
public readonly record struct MonsterHealthMessage(long ObjectId, int CurrentHealth, int MaxHealth)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt32(CurrentHealth);
        writer.WriteInt32(MaxHealth);
    }

    public static MonsterHealthMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        MonsterHealthMessage result = new(
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32());

        reader.Complete();
        // A valid update has a positive id, a positive maximum and current health within 0..max;
        // for example, 0 of 100 passes, while 120 of 100 or any update with a maximum of 0 throws.
        if (result.ObjectId <= 0 ||
            result.MaxHealth <= 0 ||
            result.CurrentHealth < 0 ||
            result.CurrentHealth > result.MaxHealth)
        {
            throw new InvalidDataException("The monster health update is invalid.");
        }

        return result;
    }
}
