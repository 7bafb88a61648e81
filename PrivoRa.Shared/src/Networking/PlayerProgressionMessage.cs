namespace PrivoRa.Shared.Networking;

/// <summary>
/// The user's level and experience after a gain. WeaponId is 0 unless the gain also changed the
/// equipped weapon's progress, which Weapon then carries.
/// </summary>
public readonly record struct PlayerProgressionMessage(
    long ExperienceGained,
    int LevelsGained,
    int Level,
    long Experience,
    long RequiredExperience,
    long WeaponId = 0,
    ItemProgress Weapon = default)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ExperienceGained);
        writer.WriteInt32(LevelsGained);
        writer.WriteInt32(Level);
        writer.WriteInt64(Experience);
        writer.WriteInt64(RequiredExperience);
        writer.WriteInt64(WeaponId);
        // Weapon is written even when WeaponId is 0, so the payload always has the same shape.
        Weapon.Write(writer);
    }

    public static PlayerProgressionMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new PlayerProgressionMessage(
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt64(),
            ItemProgress.Read(ref reader));
        reader.Complete();
        // Level must be at least 1, and every count here must be 0 or more. Experience is not
        // compared with RequiredExperience.
        if (message.ExperienceGained < 0 || message.LevelsGained < 0 || message.Level < 1
            || message.Experience < 0 || message.RequiredExperience < 0 || message.WeaponId < 0)
        {
            throw new InvalidDataException("The player progression is invalid.");
        }

        return message;
    }
}
