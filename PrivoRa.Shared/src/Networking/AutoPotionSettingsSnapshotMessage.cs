/*
 * Serializes a character id followed by its Auto Potion settings. The settings encoding is
 * delegated to AutoPotionSettingsMessageSerialization in both directions, so the field order stays
 * the same.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>
/// Snapshot of a character's Auto Potion policy.
/// </summary>
public readonly record struct AutoPotionSettingsSnapshotMessage(
    long CharacterId,
    AutoPotionSettings Settings)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        AutoPotionSettingsMessageSerialization.Write(writer, Settings);
    }

    public static AutoPotionSettingsSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        var settings = AutoPotionSettingsMessageSerialization.Read(ref reader);
        reader.Complete();

        // The id check runs only on read, after the settings are decoded and Complete is called. A
        // zero or negative id is rejected there, while Write emits the id without checking it.
        if (characterId <= 0)
        {
            throw new InvalidDataException("The Auto Potion character identity is invalid.");
        }

        return new AutoPotionSettingsSnapshotMessage(characterId, settings);
    }
}
