namespace PrivoRa.Shared.Networking;

/// <summary>
/// A character's stored automatic-targeting mode for one monster definition.
/// </summary>
public readonly record struct MonsterTargetPreference(long MonsterId, MonsterAutoTargetMode Mode);

/// <summary>
/// Every stored preference of a character; Normal is never stored, so it never appears here.
/// </summary>
public readonly record struct MonsterTargetPreferencesSnapshotMessage(
    long CharacterId,
    IReadOnlyList<MonsterTargetPreference> Preferences)
{
    public const int MaximumPreferences = 10_000;

    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        // The count goes out as a 32-bit integer. Read refuses more than MaximumPreferences, so a
        // longer list fails on receipt.
        writer.WriteInt32(Preferences.Count);
        foreach (var preference in Preferences)
        {
            writer.WriteInt64(preference.MonsterId);
            writer.WriteByte((byte)preference.Mode);
        }
    }

    public static MonsterTargetPreferencesSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        var count = reader.ReadInt32();
        // Both header values are checked before the array is allocated, so a hostile count cannot
        // request more than 10,000 entries.
        if (characterId <= 0 || count is < 0 or > MaximumPreferences)
            throw new InvalidDataException("The monster target preferences are invalid.");
        var preferences = new MonsterTargetPreference[count];
        var monsterIds = new HashSet<long>();
        for (var index = 0; index < count; index++)
        {
            var preference = new MonsterTargetPreference(reader.ReadInt64(), (MonsterAutoTargetMode)reader.ReadByte());
            // A repeated monster id fails the whole snapshot, because HashSet.Add returns false on
            // its second occurrence.
            if (preference.MonsterId <= 0 || !MonsterAutoTargetRules.IsPersisted(preference.Mode)
                || !monsterIds.Add(preference.MonsterId))
                throw new InvalidDataException("A monster target preference is invalid.");
            preferences[index] = preference;
        }
        reader.Complete();
        return new MonsterTargetPreferencesSnapshotMessage(characterId, preferences);
    }
}

/// <summary>
/// Client request to set one monster's mode; Normal clears the stored preference.
/// </summary>
public readonly record struct MonsterTargetPreferenceChangeMessage(long MonsterId, MonsterAutoTargetMode Mode)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(MonsterId);
        writer.WriteByte((byte)Mode);
    }

    public static MonsterTargetPreferenceChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MonsterTargetPreferenceChangeMessage(reader.ReadInt64(), (MonsterAutoTargetMode)reader.ReadByte());
        reader.Complete();
        // Any defined mode passes here, including Normal, whereas the snapshot accepts only
        // persisted modes.
        if (message.MonsterId <= 0 || !Enum.IsDefined(message.Mode))
            throw new InvalidDataException("The monster target preference change is invalid.");
        return message;
    }
}
