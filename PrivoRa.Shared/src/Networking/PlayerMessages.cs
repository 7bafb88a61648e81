/*
 * Defines wire messages for player state: guild change, inspect request and result, PvP state, and
 * stats. Every record struct pairs a Write method, which emits its fields in a fixed order through
 * PacketWriter, with a static Read, which consumes the same order from a payload span via
 * PacketReader. Read calls Complete after the last field and then rejects out-of-range values with
 * InvalidDataException. Fields carry no tags, so Write and Read must stay in matching order.
 * Inspect results reuse the stat encoding from SystemSnapshotMessage, while PlayerStatsMessage
 * uses its own private stat encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct PlayerGuildChangedMessage(long ObjectId, string GuildName)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteString(GuildName);
    }

    public static PlayerGuildChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new PlayerGuildChangedMessage(
            reader.ReadInt64(),
            reader.ReadString(80));
        // Validation runs only after the whole payload has been read and Complete has been called.
        reader.Complete();

        // Only the object id is validated here; the guild name passes through exactly as
        // ReadString returned it.
        if (message.ObjectId <= 0)
        {
            throw new InvalidDataException("The player guild change is invalid.");
        }

        return message;
    }
}

public readonly record struct PlayerInspectRequestMessage(long ObjectId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(ObjectId);

    public static PlayerInspectRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new PlayerInspectRequestMessage(reader.ReadInt64());
        reader.Complete();

        // An id of zero or below is rejected, matching the rule in the guild change message.
        if (message.ObjectId <= 0)
        {
            throw new InvalidDataException("The player inspect request is invalid.");
        }

        return message;
    }
}

public readonly record struct PlayerInspectResultMessage(
    long ObjectId,
    string Name,
    CharacterClass Class,
    int Level,
    string GuildName,
    string GuildTitle,
    IReadOnlyList<EquipmentItemSnapshot> Equipment)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteString(Name);
        writer.WriteByte((byte)Class);
        writer.WriteInt32(Level);
        writer.WriteString(GuildName);
        writer.WriteString(GuildTitle);
        // The count is written as Int32 ahead of the items, and Read accepts it only from 0 to 64.
        writer.WriteInt32(Equipment.Count);

        foreach (var item in Equipment)
        {
            writer.WriteInt64(item.Id);
            writer.WriteInt64(item.ItemDefinitionId);
            writer.WriteByte((byte)item.Slot);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            // Stats here use the SystemSnapshotMessage encoding, not PlayerStatsMessage's private
            // one, so the two helpers are not interchangeable.
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
            SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
            // The flag is one byte of 0 or 1, which is the only pair of values ReadBoolean
            // accepts.
            writer.WriteByte((byte)(item.IsLocked ? 1 : 0));
            item.Progress.Write(writer);
        }
    }

    public static PlayerInspectResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var objectId = reader.ReadInt64();
        var name = reader.ReadString(80);
        var @class = (CharacterClass)reader.ReadByte();
        var level = reader.ReadInt32();
        var guildName = reader.ReadString(80);
        var guildTitle = reader.ReadString(80);
        var equipmentCount = reader.ReadInt32();

        // The count is bounded before the array is allocated, so a count of -1 or 65 throws before
        // any item bytes are read.
        if (equipmentCount is < 0 or > 64)
        {
            throw new InvalidDataException("The player inspect equipment count is invalid.");
        }

        var equipment = new EquipmentItemSnapshot[equipmentCount];
        // Tracks slots already seen, so a second item claiming the same slot makes Add return
        // false and the message is rejected.
        var slots = new HashSet<EquipmentSlot>();
        for (var index = 0; index < equipment.Length; index++)
        {
            var item = new EquipmentItemSnapshot(
                reader.ReadInt64(),
                reader.ReadInt64(),
                (EquipmentSlot)reader.ReadByte(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                SystemSnapshotMessage.ReadStats(ref reader),
                SystemSnapshotMessage.ReadStats(ref reader),
                ReadBoolean(ref reader),
                ItemProgress.Read(ref reader));
            // Short-circuiting puts the None and undefined-slot checks before Add, so an invalid
            // slot never enters the set.
            if (item.Id <= 0
                || item.ItemDefinitionId <= 0
                || item.Slot == EquipmentSlot.None
                || !Enum.IsDefined(item.Slot)
                || !slots.Add(item.Slot)
                || item.Amount <= 0
                || item.CurrentDurability < 0)
            {
                throw new InvalidDataException("The player inspect equipment is invalid.");
            }

            equipment[index] = item;
        }

        var message = new PlayerInspectResultMessage(
            objectId,
            name,
            @class,
            level,
            guildName,
            guildTitle,
            equipment);
        reader.Complete();

        // Header fields are checked only after the equipment loop and Complete, so a bad item
        // throws first even if the header is also bad. The guild name and title are not checked.
        if (message.ObjectId <= 0 || string.IsNullOrWhiteSpace(message.Name) ||
            !Enum.IsDefined(message.Class) || message.Level <= 0)
        {
            throw new InvalidDataException("The player inspect result is invalid.");
        }

        return message;
    }

    /// <summary>
    /// Any byte other than 0 or 1 throws instead of being treated as true.
    /// </summary>
    private static bool ReadBoolean(ref PacketReader reader) => reader.ReadByte() switch
    {
        0 => false,
        1 => true,
        _ => throw new InvalidDataException("The player inspect equipment contains an invalid Boolean value.")
    };
}

public readonly record struct PlayerPvpStateMessage(long MapId, int OwnedFireWallCasts, bool IsContestRoom)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(MapId);
        writer.WriteInt32(OwnedFireWallCasts);
        writer.WriteByte((byte)(IsContestRoom ? 1 : 0));
    }

    public static PlayerPvpStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var mapId = reader.ReadInt64();
        var casts = reader.ReadInt32();
        var isContestRoom = reader.ReadByte() switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException("The Contest Room flag is invalid.")
        };
        reader.Complete();

        // A map id of 0 requires zero casts and no Contest Room flag. For example, map 0 with 2
        // casts throws, while map 5 with 2 casts in a Contest Room is accepted.
        if (mapId < 0 || casts < 0 || (mapId == 0 && casts != 0) || (mapId == 0 && isContestRoom))
        {
            throw new InvalidDataException("The player PvP state is invalid.");
        }

        return new PlayerPvpStateMessage(mapId, casts, isContestRoom);
    }
}

public readonly record struct PlayerStatsMessage(Stats Stats, Stats HermitStats)
{
    public void Write(PacketWriter writer)
    {
        WriteStats(writer, Stats);
        WriteStats(writer, HermitStats);
    }

    public static PlayerStatsMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var stats = ReadStats(ref reader);
        var hermitStats = ReadStats(ref reader);
        reader.Complete();
        // Only the Hermit stats go through HermitRules; the main stats get just the per-entry
        // checks in ReadStats.
        if (!HermitRules.IsValidBonusStats(hermitStats))
        {
            throw new InvalidDataException("The Hermit stats update is invalid.");
        }

        return new PlayerStatsMessage(stats, hermitStats);
    }

    private static void WriteStats(PacketWriter writer, Stats stats)
    {
        // The checked cast throws OverflowException above 255 entries instead of writing a
        // truncated count.
        writer.WriteByte(checked((byte)stats.Entries.Count));
        foreach (var entry in stats.Entries)
        {
            writer.WriteByte((byte)entry.Type);
            writer.WriteInt32(entry.Amount);
        }
    }

    private static Stats ReadStats(ref PacketReader reader)
    {
        var count = reader.ReadByte();
        // The count must be below the number of StatType values, which includes None, so if
        // StatType had 10 members, at most 9 entries would be accepted.
        if (count >= Enum.GetValues<StatType>().Length)
        {
            throw new InvalidDataException("The player stats update is invalid.");
        }

        var entries = new ItemStat[count];
        for (var index = 0; index < entries.Length; index++)
        {
            var type = (StatType)reader.ReadByte();
            var amount = reader.ReadInt32();
            // Entries typed None, with an undefined type, or with a zero amount are rejected.
            if (type == StatType.None || !Enum.IsDefined(type) || amount == 0)
            {
                throw new InvalidDataException("The player stats update is invalid.");
            }

            entries[index] = new ItemStat(type, amount);
        }

        return new Stats(entries);
    }
}
