/*
 * Encodes and decodes the companion-window messages: a state snapshot of gold, the equipped
 * companion id, companion definitions with their unlock flags and owned companion instances, plus
 * open, unlock, unlock-result and select messages. Each record's Write appends its fields to a
 * PacketWriter, and its static Read parses them back from a payload with a PacketReader in the
 * same order. Each Read checks ranges, throws InvalidDataException on bad data, and calls Complete
 * before returning. Definitions and stats use the shared SystemSnapshotMessage helpers, so any
 * change to field order must be made in Write and Read together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Pairs a companion definition with its unlock state; on the wire it is the definition followed by
/// a single 0 or 1 byte.
/// </summary>
public readonly record struct CompanionWindowEntry(CompanionDefinition Definition, bool Unlocked);

/// <summary>
/// One owned companion, with separate bonus stats for levels 3, 5, 7 and 10; Read requires each
/// bonus to stay empty until the companion reaches that level.
/// </summary>
public readonly record struct CompanionInstanceEntry(long Id,
                                                    long AppearanceDefinitionId,
                                                    string AssignedCharacterName,
                                                    string Name,
                                                    int Level,
                                                    int Experience,
                                                    int Hunger,
                                                    Stats Level3Bonus,
                                                    Stats Level5Bonus,
                                                    Stats Level7Bonus,
                                                    Stats Level10Bonus);

public readonly record struct CompanionStateMessage(long Gold,
                                                    long EquippedCompanionId,
                                                    IReadOnlyList<CompanionWindowEntry> Companions,
                                                    IReadOnlyList<CompanionInstanceEntry> OwnedCompanions)
{
    /// <summary>
    /// Writes each list as an Int32 count followed by its items. Write does no range checks, so the
    /// limits enforced by Read (10,000 definitions, 10 owned) apply only on decode.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Gold);
        writer.WriteInt64(EquippedCompanionId);
        writer.WriteInt32(Companions.Count);
        foreach (CompanionWindowEntry entry in Companions)
        {
            SystemSnapshotMessage.WriteCompanion(writer, entry.Definition);
            // Read rejects any byte other than 0 or 1 here.
            writer.WriteByte(entry.Unlocked ? (byte)1 : (byte)0);
        }

        writer.WriteInt32(OwnedCompanions.Count);
        foreach (CompanionInstanceEntry companion in OwnedCompanions)
        {
            writer.WriteInt64(companion.Id);
            writer.WriteInt64(companion.AppearanceDefinitionId);
            // Read caps the assigned character name at 80 and the name at 32 through ReadString's
            // limit, so longer values written here fail to decode.
            writer.WriteString(companion.AssignedCharacterName);
            writer.WriteString(companion.Name);
            writer.WriteInt32(companion.Level);
            writer.WriteInt32(companion.Experience);
            writer.WriteInt32(companion.Hunger);
            SystemSnapshotMessage.WriteStats(writer, companion.Level3Bonus);
            SystemSnapshotMessage.WriteStats(writer, companion.Level5Bonus);
            SystemSnapshotMessage.WriteStats(writer, companion.Level7Bonus);
            SystemSnapshotMessage.WriteStats(writer, companion.Level10Bonus);
        }
    }

    public static CompanionStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long gold = reader.ReadInt64();
        long equipped = reader.ReadInt64();
        int count = reader.ReadInt32();
        // Zero is accepted for gold and the equipped id, while negatives are rejected. The count
        // is bounded before the array is allocated, so a corrupt count cannot request a huge
        // allocation.
        if (gold < 0 || equipped < 0 || count is < 0 or > 10_000)
        {
            throw new InvalidDataException("The companion state is invalid.");
        }

        CompanionWindowEntry[] companions = new CompanionWindowEntry[count];
        for (int i = 0; i < count; i++)
        {
            // The shared reader is passed by ref so the helper advances the same position that the
            // following ReadByte continues from.
            CompanionDefinition definition = SystemSnapshotMessage.ReadCompanion(ref reader, false);
            byte unlocked = reader.ReadByte();
            if (unlocked > 1)
            {
                throw new InvalidDataException("The companion unlock state is invalid.");
            }

            companions[i] = new CompanionWindowEntry(definition, unlocked == 1);
        }

        int ownedCount = reader.ReadInt32();
        // Owned companions have a much tighter cap than definitions: at most 10.
        if (ownedCount is < 0 or > 10)
        {
            throw new InvalidDataException("The owned companion count is invalid.");
        }

        CompanionInstanceEntry[] owned = new CompanionInstanceEntry[ownedCount];
        for (int i = 0; i < ownedCount; i++)
        {
            // C# evaluates arguments left to right, so these reads consume fields in exactly the
            // order Write emitted them: two ids, two strings, three ints, then four stats blocks.
            owned[i] = new CompanionInstanceEntry(reader.ReadInt64(),
                                                  reader.ReadInt64(),
                                                  reader.ReadString(80),
                                                  reader.ReadString(32),
                                                  reader.ReadInt32(),
                                                  reader.ReadInt32(),
                                                  reader.ReadInt32(),
                                                  SystemSnapshotMessage.ReadStats(ref reader),
                                                  SystemSnapshotMessage.ReadStats(ref reader),
                                                  SystemSnapshotMessage.ReadStats(ref reader),
                                                  SystemSnapshotMessage.ReadStats(ref reader));

            // Level must be 1 to 10, with experience below the threshold for the current level, or
            // exactly 0 at level 10, and hunger between 0 and that level's maximum. For example, a
            // level 4 companion may carry a non-empty Level3Bonus, but its level 5, 7 and 10
            // bonuses must have zero entries. Each bonus must also pass CompanionBonusRules for
            // its milestone.
            if (owned[i].Id <= 0 || owned[i].AppearanceDefinitionId <= 0
                || string.IsNullOrWhiteSpace(owned[i].Name) || owned[i].Name.Any(char.IsControl)
                || owned[i].Level is < 1 or > 10
                || owned[i].Experience < 0
                || (owned[i].Level == 10 && owned[i].Experience != 0)
                || (owned[i].Experience >= CompanionProgressionRules.RequiredExperience(owned[i].Level)
                    && owned[i].Level < 10)
                || owned[i].Hunger < 0
                || owned[i].Hunger > CompanionProgressionRules.MaximumHunger(owned[i].Level)
                || !CompanionBonusRules.IsValid(3, owned[i].Level3Bonus)
                || !CompanionBonusRules.IsValid(5, owned[i].Level5Bonus)
                || !CompanionBonusRules.IsValid(7, owned[i].Level7Bonus)
                || !CompanionBonusRules.IsValid(10, owned[i].Level10Bonus)
                || (owned[i].Level < 3 && owned[i].Level3Bonus.Entries.Count != 0)
                || (owned[i].Level < 5 && owned[i].Level5Bonus.Entries.Count != 0)
                || (owned[i].Level < 7 && owned[i].Level7Bonus.Entries.Count != 0)
                || (owned[i].Level < 10 && owned[i].Level10Bonus.Entries.Count != 0))
            {
                throw new InvalidDataException("The owned companion is invalid.");
            }
        }

        // Complete runs only after every field has been read and validated, as in each Read in
        // this file.
        reader.Complete();
        return new CompanionStateMessage(gold, equipped, companions, owned);
    }
}

/// <summary>
/// Carries no data: Write emits nothing, and Read only calls Complete on the empty payload.
/// </summary>
public readonly record struct CompanionOpenMessage
{
    public void Write(PacketWriter writer)
    {
    }

    public static CompanionOpenMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        reader.Complete();
        return new CompanionOpenMessage();
    }
}

public readonly record struct CompanionUnlockMessage(long CompanionId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CompanionId);
    }

    public static CompanionUnlockMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long companionId = reader.ReadInt64();
        // An unlock target must be a positive id; zero and negatives are rejected.
        if (companionId <= 0)
        {
            throw new InvalidDataException("The companion unlock request is invalid.");
        }

        reader.Complete();
        return new CompanionUnlockMessage(companionId);
    }
}

public readonly record struct CompanionUnlockResultMessage(CompanionUnlockResult Result)
{
    public void Write(PacketWriter writer)
    {
        // The enum is sent as one byte, so its values must fit in 0 to 255.
        writer.WriteByte((byte)Result);
    }

    public static CompanionUnlockResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte result = reader.ReadByte();
        // Enum.IsDefined rejects any byte that does not match a declared CompanionUnlockResult
        // member.
        if (!Enum.IsDefined((CompanionUnlockResult)result))
        {
            throw new InvalidDataException("The companion unlock result is invalid.");
        }

        reader.Complete();
        return new CompanionUnlockResultMessage((CompanionUnlockResult)result);
    }
}

public readonly record struct CompanionSelectMessage(long CompanionId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CompanionId);
    }

    public static CompanionSelectMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long companionId = reader.ReadInt64();
        // Unlike the unlock request, zero is accepted here; only negative ids are rejected.
        if (companionId < 0)
        {
            throw new InvalidDataException("The companion selection request is invalid.");
        }

        reader.Complete();
        return new CompanionSelectMessage(companionId);
    }
}
