namespace PrivoRa.Shared.Networking;

/// <summary>
/// Auto Return policy: whether auto-play revives and walks back to its hunting map after a death,
/// how many times in a row, and the combat habits it keeps meanwhile.
/// </summary>
public readonly record struct AutoReturnSettings(
    bool Enabled,
    int MaximumAttempts,
    bool IgnoreHarvest,
    bool FollowGroupLeader,
    bool AutoAmuletEnabled,
    bool IgnoreLowLevelTownMonsters,
    bool KitingEnabled,
    bool AutoMeleeAttackEnabled)
{
    public const int MinimumAttempts = 1;

    public static readonly AutoReturnSettings Default = new(
        Enabled: true,
        MaximumAttempts: 3,
        IgnoreHarvest: false,
        FollowGroupLeader: false,
        AutoAmuletEnabled: true,
        IgnoreLowLevelTownMonsters: true,
        KitingEnabled: false,
        AutoMeleeAttackEnabled: true);

    public bool IsValid => MaximumAttempts >= MinimumAttempts;
}

/// <summary>Authoritative Auto Return settings of a character.</summary>
public readonly record struct AutoReturnSettingsSnapshotMessage(long CharacterId, AutoReturnSettings Settings)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        AutoReturnSettingsMessageSerialization.Write(writer, Settings);
    }

    public static AutoReturnSettingsSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        var settings = AutoReturnSettingsMessageSerialization.Read(ref reader);
        reader.Complete();
        if (characterId <= 0)
            throw new InvalidDataException("The Auto Return character identity is invalid.");
        return new AutoReturnSettingsSnapshotMessage(characterId, settings);
    }
}

/// <summary>Client-requested Auto Return settings update.</summary>
public readonly record struct AutoReturnSettingsChangeMessage(AutoReturnSettings Settings)
{
    public void Write(PacketWriter writer) => AutoReturnSettingsMessageSerialization.Write(writer, Settings);

    public static AutoReturnSettingsChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var settings = AutoReturnSettingsMessageSerialization.Read(ref reader);
        reader.Complete();
        return new AutoReturnSettingsChangeMessage(settings);
    }
}

/// <summary>
/// The attempt count as Int32, then the seven flags as one byte each in declaration order.
/// </summary>
internal static class AutoReturnSettingsMessageSerialization
{
    public static void Write(PacketWriter writer, AutoReturnSettings settings)
    {
        writer.WriteInt32(settings.MaximumAttempts);
        foreach (var flag in new[] { settings.Enabled, settings.IgnoreHarvest, settings.FollowGroupLeader,
                     settings.AutoAmuletEnabled, settings.IgnoreLowLevelTownMonsters, settings.KitingEnabled,
                     settings.AutoMeleeAttackEnabled })
            writer.WriteByte(flag ? (byte)1 : (byte)0);
    }

    public static AutoReturnSettings Read(ref PacketReader reader)
    {
        var attempts = reader.ReadInt32();
        var flags = new bool[7];
        for (var index = 0; index < flags.Length; index++)
        {
            var value = reader.ReadByte();
            if (value > 1) throw new InvalidDataException("The Auto Return settings are invalid.");
            flags[index] = value != 0;
        }
        var settings = new AutoReturnSettings(
            flags[0], attempts, flags[1], flags[2], flags[3], flags[4], flags[5], flags[6]);
        return settings.IsValid ? settings : throw new InvalidDataException("The Auto Return settings are invalid.");
    }
}
