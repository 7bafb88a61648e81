/*
 * Defines the byte layouts for magic packets: the full magic window state for one character, a
 * preference change, one changed learned record and an attack toggle. Each Write emits fields in a
 * fixed order through PacketWriter. The matching Read takes them back in the same order from a
 * byte span, rejects out-of-range values with InvalidDataException, and calls Complete on the
 * reader. MagicMessageSerialization holds the learned-record layout shared by the state and
 * changed messages, so both encode learned magic identically.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct MagicStateMessage(
    long CharacterId,
    IReadOnlyList<MagicWindowEntry> Entries)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        writer.WriteInt32(Entries.Count);
        foreach (var entry in Entries)
        {
            SystemSnapshotMessage.WriteMagic(writer, entry.Definition);
            // A presence byte of 1 means a learned record follows and 0 means none does; Read
            // rejects any other byte and reads a record only when the byte is 1.
            writer.WriteByte(entry.Learned is null ? (byte)0 : (byte)1);
            if (entry.Learned is { } magic)
            {
                MagicMessageSerialization.WriteLearned(writer, magic);
            }
        }
    }

    public static MagicStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        var entryCount = reader.ReadInt32();
        // Bounds the count before it sizes the entries array; a count of 0 is allowed and yields
        // an empty list, while -1 or 1,001 fails.
        if (characterId <= 0 ||
            entryCount is < 0 or > 1_000)
        {
            throw new InvalidDataException("The Magic state is invalid.");
        }

        // Definitions must be unique by both Id and Type across all entries, so a later entry that
        // repeats either one makes the whole read fail.
        var magicIds = new HashSet<long>();
        var magicTypes = new HashSet<MagicType>();
        var entries = new MagicWindowEntry[entryCount];
        for (var index = 0; index < entryCount; index++)
        {
            var definition = SystemSnapshotMessage.ReadMagic(ref reader, false);
            var learnedState = reader.ReadByte();
            if (learnedState > 1 ||
                !magicIds.Add(definition.Id) ||
                !magicTypes.Add(definition.Type))
            {
                throw new InvalidDataException("The Magic state is invalid.");
            }

            var learned = learnedState == 0
                ? (LearnedMagic?)null
                : MagicMessageSerialization.ReadLearned(ref reader);
            // A learned record must point back to this message's character and this entry's
            // definition. AttackEnabled is allowed only for types MagicToggleRules treats as
            // persistent. The trigger percent is checked here against the definition's type, in
            // addition to the type-free check inside ReadLearned.
            if (learned is { } magic &&
                (magic.CharacterId != characterId ||
                 magic.MagicDefinitionId != definition.Id ||
                 (magic.AttackEnabled && !MagicToggleRules.IsPersistent(definition.Type)) ||
                 !MagicAutoUseRules.IsValidTriggerPercent(definition.Type, magic.AutoUseTriggerPercent)))
            {
                throw new InvalidDataException("The learned Magic state is invalid.");
            }

            entries[index] = new MagicWindowEntry(definition, learned);
        }

        reader.Complete();
        return new MagicStateMessage(characterId, entries);
    }
}

public readonly record struct MagicPreferenceChangeMessage(
    long LearnedMagicId,
    int ShortcutId,
    bool AutoUse,
    int AutoUseTriggerPercent)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(LearnedMagicId);
        writer.WriteInt32(ShortcutId);
        writer.WriteByte(AutoUse ? (byte)1 : (byte)0);
        writer.WriteInt32(AutoUseTriggerPercent);
    }

    public static MagicPreferenceChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var learnedId = reader.ReadInt64();
        var shortcutId = reader.ReadInt32();
        var autoUse = reader.ReadByte();
        var autoUseTriggerPercent = reader.ReadInt32();
        reader.Complete();
        // The AutoUse byte must be exactly 0 or 1; a value such as 2 is rejected rather than read
        // as true. The trigger percent is checked without a magic type because the message carries
        // none.
        if (learnedId <= 0 ||
            !MagicShortcutRules.IsValid(shortcutId) ||
            autoUse > 1 ||
            !MagicAutoUseRules.IsValidTriggerPercent(autoUseTriggerPercent))
        {
            throw new InvalidDataException("The Magic preference change is invalid.");
        }

        return new MagicPreferenceChangeMessage(
            learnedId,
            shortcutId,
            autoUse != 0,
            autoUseTriggerPercent);
    }
}

public readonly record struct LearnedMagicChangedMessage(LearnedMagic Magic)
{
    public void Write(PacketWriter writer)
        => MagicMessageSerialization.WriteLearned(writer, Magic);

    /// <summary>
    /// Uses the shared learned layout with requireTemporaryId left false, so the record's Id must
    /// be positive.
    /// </summary>
    public static LearnedMagicChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var magic = MagicMessageSerialization.ReadLearned(ref reader);
        reader.Complete();
        return new LearnedMagicChangedMessage(magic);
    }
}

public readonly record struct MagicAttackToggleMessage(long LearnedMagicId)
{
    public void Write(PacketWriter writer)
        => writer.WriteInt64(LearnedMagicId);

    public static MagicAttackToggleMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var learnedId = reader.ReadInt64();
        reader.Complete();
        // Zero and negative ids are rejected; any positive id is accepted here.
        if (learnedId <= 0)
        {
            throw new InvalidDataException("The Magic toggle is invalid.");
        }

        return new MagicAttackToggleMessage(learnedId);
    }
}

/// <summary>
/// Keeps the learned-record field order in one place: Id, CharacterId, MagicDefinitionId, Level,
/// Experience, ShortcutId, AutoUse byte, trigger percent, then AttackEnabled byte.
/// </summary>
internal static class MagicMessageSerialization
{
    public static void WriteLearned(PacketWriter writer, LearnedMagic magic)
    {
        writer.WriteInt64(magic.Id);
        writer.WriteInt64(magic.CharacterId);
        writer.WriteInt64(magic.MagicDefinitionId);
        writer.WriteInt32(magic.Level);
        writer.WriteInt64(magic.Experience);
        writer.WriteInt32(magic.ShortcutId);
        writer.WriteByte(magic.AutoUse ? (byte)1 : (byte)0);
        writer.WriteInt32(magic.AutoUseTriggerPercent);
        writer.WriteByte(magic.AttackEnabled ? (byte)1 : (byte)0);
    }

    public static LearnedMagic ReadLearned(
        ref PacketReader reader,
        bool requireTemporaryId = false)
    {
        var id = reader.ReadInt64();
        var characterId = reader.ReadInt64();
        var definitionId = reader.ReadInt64();
        var level = reader.ReadInt32();
        var experience = reader.ReadInt64();
        var shortcut = reader.ReadInt32();
        var autoUse = reader.ReadByte();
        var autoUseTriggerPercent = reader.ReadInt32();
        var attackEnabled = reader.ReadByte();
        // AttackEnabled is applied through an initializer because it is not one of the constructor
        // arguments. The raw flag bytes stay in locals so the checks below can reject values above
        // 1.
        var magic = new LearnedMagic(
            id,
            characterId,
            definitionId,
            level,
            experience,
            shortcut,
            autoUse != 0,
            autoUseTriggerPercent) { AttackEnabled = attackEnabled != 0 };
        // With requireTemporaryId the Id must be negative, so -1 passes and 0 fails; otherwise it
        // must be positive. Level must lie in 0 through 3, and Experience must not be negative.
        if ((requireTemporaryId
                ? magic.Id >= 0
                : magic.Id <= 0) ||
            magic.CharacterId <= 0 ||
            magic.MagicDefinitionId <= 0 ||
            magic.Level is < 0 or > 3 ||
            magic.Experience < 0 ||
            !MagicShortcutRules.IsValid(magic.ShortcutId) ||
            autoUse > 1 ||
            attackEnabled > 1 ||
            !MagicAutoUseRules.IsValidTriggerPercent(autoUseTriggerPercent))
        {
            throw new InvalidDataException("The learned Magic state is invalid.");
        }

        return magic;
    }
}
