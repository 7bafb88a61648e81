/*
 * Defines the wire format for two Auto Town messages: a server snapshot of a character's settings
 * and recognised town, and a client request to change the settings. Both message types write and
 * read their settings through one shared helper, so the nine flag bytes are laid out the same way
 * in both. Each Read pulls every field in the order its Write emits them, finishes the reader, and
 * only then checks the values.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>Authoritative Auto Town settings and server-recognised Town location.</summary>
public readonly record struct AutoTownSettingsSnapshotMessage(
    long CharacterId,
    AutoTownSettings Settings,
    RecognizedTown Town,
    bool IsInTown)
{
    public void Write(PacketWriter writer)
    {
        // The character id comes first, before the settings, because Read consumes the fields in
        // exactly this sequence.
        writer.WriteInt64(CharacterId);
        AutoTownSettingsMessageSerialization.Write(writer, Settings);
        writer.WriteInt64(Town.SafeZoneId);
        writer.WriteInt64(Town.MapId);
        writer.WriteInt32(Town.X);
        writer.WriteInt32(Town.Y);
        // The bool is encoded as 0 or 1, which is the only byte range Read accepts for this field.
        writer.WriteByte(IsInTown ? (byte)1 : (byte)0);
    }

    public static AutoTownSettingsSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        var settings = AutoTownSettingsMessageSerialization.Read(ref reader);
        // These four reads must keep the order Write uses: SafeZoneId, MapId, X, Y.
        var town = new RecognizedTown(
            reader.ReadInt64(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32());
        var inTown = reader.ReadByte();
        reader.Complete();

        // Validation runs only after the whole payload has been read. Ids must be positive and
        // coordinates non-negative, while zero is still allowed for X and Y. The in-town byte must
        // be 0 or 1, so a payload carrying 2 there is rejected.
        if (characterId <= 0 || town.SafeZoneId <= 0 || town.MapId <= 0 ||
            town.X < 0 || town.Y < 0 || inTown > 1)
        {
            throw new InvalidDataException("The Auto Town settings snapshot is invalid.");
        }

        return new AutoTownSettingsSnapshotMessage(characterId, settings, town, inTown != 0);
    }
}

/// <summary>Client-requested Auto Town settings update.</summary>
public readonly record struct AutoTownSettingsChangeMessage(AutoTownSettings Settings)
{
    /// <summary>
    /// This message carries only the nine setting bytes, with no character id.
    /// </summary>
    public void Write(PacketWriter writer) => AutoTownSettingsMessageSerialization.Write(writer, Settings);

    public static AutoTownSettingsChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var settings = AutoTownSettingsMessageSerialization.Read(ref reader);
        reader.Complete();
        return new AutoTownSettingsChangeMessage(settings);
    }
}

/// <summary>
/// Keeps one flag order for both Auto Town messages.
/// </summary>
internal static class AutoTownSettingsMessageSerialization
{
    public static void Write(PacketWriter writer, AutoTownSettings settings)
    {
        writer.WriteByte(settings.CanAutoSell ? (byte)1 : (byte)0);
        writer.WriteByte(settings.CanAutoRepair ? (byte)1 : (byte)0);
        writer.WriteByte(settings.CanAutoBuy ? (byte)1 : (byte)0);
        writer.WriteByte(settings.ReturnWhenNoHealthPotions ? (byte)1 : (byte)0);
        writer.WriteByte(settings.ReturnWhenNoManaPotions ? (byte)1 : (byte)0);
        writer.WriteByte(settings.ReturnWhenZeroDurability ? (byte)1 : (byte)0);
        writer.WriteByte(settings.ReturnWhenNoPoison ? (byte)1 : (byte)0);
        writer.WriteByte(settings.ReturnWhenNoAmulets ? (byte)1 : (byte)0);
        writer.WriteByte(settings.ReturnWhenNoFreeSlots ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// Each of the nine bytes is checked as soon as it is read. If the third byte is 2, the loop
    /// throws at index 2 without reading the rest. Buffer position i becomes constructor argument
    /// i, so Write's field order and the AutoTownSettings parameter order must stay in step.
    /// </summary>
    public static AutoTownSettings Read(ref PacketReader reader)
    {
        Span<byte> values = stackalloc byte[9];
        for (var index = 0; index < values.Length; index++)
        {
            values[index] = reader.ReadByte();
            if (values[index] > 1) throw new InvalidDataException("The Auto Town settings are invalid.");
        }

        return new AutoTownSettings(
            values[0] != 0, values[1] != 0, values[2] != 0,
            values[3] != 0, values[4] != 0, values[5] != 0,
            values[6] != 0, values[7] != 0, values[8] != 0);
    }
}
