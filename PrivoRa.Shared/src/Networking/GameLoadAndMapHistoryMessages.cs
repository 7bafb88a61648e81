/*
 * Defines the binary messages for world-load completion, logout and incremental map-history
 * knowledge updates. Each message pairs a Write that emits its fields in a fixed order with a
 * static Read that parses the same order through PacketReader. Complete then refuses leftover
 * bytes, and out-of-range values raise InvalidDataException. A knowledge update opens with a begin
 * message that carries a revision and a reset flag. Batch messages then carry a revision and 1 to
 * 64 per-map changes, each either a full history row or a removal marker.
 */
using System;
using System.Collections.Generic;

namespace PrivoRa.Shared.Networking;

/// <summary>Announces that the world has finished loading, identified by a load id.</summary>
public readonly record struct GameLoadedMessage(long LoadId)
{
    /// <summary>Serializes the world-load identity.</summary>
    public void Write(PacketWriter writer) => writer.WriteInt64(LoadId);

    /// <summary>Rejects an impossible or partial load identity.</summary>
    public static GameLoadedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Only a positive load id is accepted, so 0 and negative values are rejected.
        long id = reader.ReadInt64(); if (id <= 0) throw new System.IO.InvalidDataException("The game-load identity is invalid.");
        reader.Complete(); return new GameLoadedMessage(id);
    }
}

/// <summary>Requests logging out of the game.</summary>
public readonly record struct GameLogoutMessage
{
    /// <summary>Serializes the payload-free logout command.</summary>
    public void Write(PacketWriter writer) { }

    /// <summary>Rejects any unexpected payload.</summary>
    public static GameLogoutMessage Read(ReadOnlySpan<byte> payload)
    {
        // With no fields to read, an empty payload is the only form this Read accepts.
        var reader = new PacketReader(payload); reader.Complete(); return new GameLogoutMessage();
    }
}

/// <summary>Begins a world-knowledge update at a given revision, optionally replacing all previously known state.</summary>
public readonly record struct WorldKnowledgeBeginMessage(long Revision, bool Reset)
{
    /// <summary>Serializes the revision and whether the following reports replace all known state.</summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(Revision); writer.WriteByte(Reset ? (byte)1 : (byte)0);
    }

    /// <summary>Rejects an invalid revision or boolean encoding.</summary>
    public static WorldKnowledgeBeginMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload); long revision = reader.ReadInt64(); byte reset = reader.ReadByte(); reader.Complete();
        // The reset byte must be exactly 0 or 1, so a value such as 2 is rejected rather than read
        // as true.
        if (revision <= 0 || reset > 1) throw new System.IO.InvalidDataException("The world-knowledge update is invalid.");
        return new WorldKnowledgeBeginMessage(revision, reset == 1);
    }
}

/// <summary>Carries one map's history or its removal.</summary>
public readonly record struct WorldMapHistoryChange(bool Removed, AccountMapHistory History)
{
    internal void Write(PacketWriter writer)
    {
        // A removal writes only the flag and the map id and stops there, and Read mirrors this by
        // returning after those two fields.
        writer.WriteByte(Removed ? (byte)1 : (byte)0); writer.WriteInt64(History.MapId); if (Removed) return;
        writer.WriteInt64(History.StatisticsId); writer.WriteByte((byte)History.Profile); writer.WriteString(History.Name); writer.WriteString(History.FileName); writer.WriteByte(History.AmbientLight);
        // TimeSpent travels as its tick count in 100-nanosecond units, and Read rebuilds it with
        // TimeSpan.FromTicks.
        writer.WriteInt64(History.TimeSpent.Ticks); writer.WriteInt64(History.DistanceTravelled); writer.WriteInt64(History.MonstersKilled); writer.WriteInt64(History.ExperienceGained);
        writer.WriteInt64(History.Deaths); writer.WriteInt64(History.DamageDealt); writer.WriteInt64(History.DamageTaken);
    }

    internal static WorldMapHistoryChange Read(ref PacketReader reader)
    {
        byte removed = reader.ReadByte(); long mapId = reader.ReadInt64();
        if (removed > 1 || mapId <= 0) throw new System.IO.InvalidDataException("The map-history change is invalid.");
        // For a removal, only MapId carries data, and every other history field is zero or empty.
        if (removed != 0) return new WorldMapHistoryChange(true, new AccountMapHistory(0, mapId, MirProfile.Mir2, string.Empty, string.Empty, 0, TimeSpan.Zero, 0, 0, 0, 0, 0, 0));
        // C# evaluates arguments left to right, so these reads consume fields in exactly the order
        // Write emitted them. Name and FileName are bounded by the limits passed to ReadString.
        var history = new AccountMapHistory(reader.ReadInt64(), mapId, (MirProfile)reader.ReadByte(), reader.ReadString(400), reader.ReadString(1040), reader.ReadByte(), TimeSpan.FromTicks(reader.ReadInt64()),
            reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt64());
        if (history.StatisticsId <= 0 || !Enum.IsDefined(history.Profile) || string.IsNullOrWhiteSpace(history.Name) || !IsValidMapFileName(history.FileName) || history.TimeSpent < TimeSpan.Zero || history.DistanceTravelled < 0 || history.MonstersKilled < 0 ||
            history.ExperienceGained < 0 || history.Deaths < 0 || history.DamageDealt < 0 || history.DamageTaken < 0) throw new System.IO.InvalidDataException("The map history is invalid.");
        return new WorldMapHistoryChange(false, history);
    }

    /// <summary>
    /// The name must equal its own Path.GetFileName result, so a value like "maps/a.map" fails
    /// because GetFileName returns "a.map".
    /// </summary>
    private static bool IsValidMapFileName(string value) => !string.IsNullOrWhiteSpace(value) && value == System.IO.Path.GetFileName(value) && value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
}

/// <summary>Carries between 1 and 64 map-history changes for one revision.</summary>
public readonly record struct WorldMapHistoryBatchMessage(long Revision, IReadOnlyList<WorldMapHistoryChange> Changes)
{
    /// <summary>Serializes a multi-row history update.</summary>
    public void Write(PacketWriter writer)
    {
        // The count is written before the rows so that Read can size its array before parsing
        // them.
        writer.WriteInt64(Revision); writer.WriteInt32(Changes.Count);
        foreach (var change in Changes) change.Write(writer);
    }

    /// <summary>Reads a multi-row history update.</summary>
    public static WorldMapHistoryBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload); long revision = reader.ReadInt64(); int count = reader.ReadInt32();
        // The count is checked before allocation, so 0 or 65 throws instead of creating an array.
        if (revision <= 0 || count is < 1 or > 64) throw new System.IO.InvalidDataException("The map-history batch is invalid.");
        // The reader is passed by ref, so each change continues from where the previous one
        // stopped.
        var changes = new WorldMapHistoryChange[count]; for (int index = 0; index < count; index++) changes[index] = WorldMapHistoryChange.Read(ref reader);
        // Complete runs only after every row is parsed, so surplus bytes after the last change are
        // rejected.
        reader.Complete(); return new WorldMapHistoryBatchMessage(revision, changes);
    }
}
