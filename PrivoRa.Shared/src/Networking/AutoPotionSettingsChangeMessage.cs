namespace PrivoRa.Shared.Networking;

/// <summary>Client-requested Auto Potion settings update.</summary>
public readonly record struct AutoPotionSettingsChangeMessage(AutoPotionSettings Settings)
{
    public void Write(PacketWriter writer) => AutoPotionSettingsMessageSerialization.Write(writer, Settings);

    public static AutoPotionSettingsChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var settings = AutoPotionSettingsMessageSerialization.Read(ref reader);
        reader.Complete();
        return new AutoPotionSettingsChangeMessage(settings);
    }
}

/// <summary>
/// Shared by the snapshot and change messages: the enabled flag, the two thresholds and the style,
/// one byte each.
/// </summary>
internal static class AutoPotionSettingsMessageSerialization
{
    public static void Write(PacketWriter writer, AutoPotionSettings settings)
    {
        writer.WriteByte(settings.Enabled ? (byte)1 : (byte)0);
        writer.WriteByte(settings.HealthThresholdPercent);
        writer.WriteByte(settings.ManaThresholdPercent);
        writer.WriteByte((byte)settings.Style);
    }

    public static AutoPotionSettings Read(ref PacketReader reader)
    {
        var enabled = reader.ReadByte();
        var settings = new AutoPotionSettings(
            enabled != 0, reader.ReadByte(), reader.ReadByte(), (AutoPotionStyle)reader.ReadByte());
        if (enabled > 1 || !settings.IsValid)
            throw new InvalidDataException("The Auto Potion settings are invalid.");
        return settings;
    }
}
