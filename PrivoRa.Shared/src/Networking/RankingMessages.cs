/*
 * Defines the binary wire messages for a ranking board and an observable-player preference. Each
 * message's Write appends its fields to a PacketWriter in a fixed order, and its static Read
 * consumes the same order from a byte span, checks ranges, and throws InvalidDataException on bad
 * data. RankingPageMessage carries its rows inline and reads them one after another through one
 * shared PacketReader. Nothing on the wire names a field, so the field order in Write and Read
 * must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct RankingRow(
    int Rank,
    long CharacterId,
    string Name,
    MirProfile Profile,
    CharacterClass Class,
    int Level,
    long Experience,
    long DamageLastMinute,
    bool Online,
    bool Observable,
    bool IsTopRanked)
{
    /// <summary>
    /// Booleans go out as a single byte, 1 or 0, and enums as their byte value, matching what Read
    /// expects.
    /// </summary>
    internal void Write(PacketWriter writer)
    {
        writer.WriteInt32(Rank);
        writer.WriteInt64(CharacterId);
        writer.WriteString(Name);
        writer.WriteByte((byte)Profile);
        writer.WriteByte((byte)Class);
        writer.WriteInt32(Level);
        writer.WriteInt64(Experience);
        writer.WriteInt64(DamageLastMinute);
        writer.WriteByte(Online ? (byte)1 : (byte)0);
        writer.WriteByte(Observable ? (byte)1 : (byte)0);
        writer.WriteByte(IsTopRanked ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// The reader is passed by ref so the caller's position moves past this row; the page reader
    /// relies on that to read the next row where this one ends.
    /// </summary>
    internal static RankingRow Read(ref PacketReader reader)
    {
        int rank = reader.ReadInt32();
        long characterId = reader.ReadInt64();
        // 80 is passed to ReadString as its limit for the name.
        string name = reader.ReadString(80);
        MirProfile profile = (MirProfile)reader.ReadByte();
        CharacterClass characterClass = (CharacterClass)reader.ReadByte();
        int level = reader.ReadInt32();
        long experience = reader.ReadInt64();
        long damageLastMinute = reader.ReadInt64();
        byte online = reader.ReadByte();
        byte observable = reader.ReadByte();
        byte topRanked = reader.ReadByte();

        // Checks run only after every field has been consumed. Rank, id and level must be
        // positive, experience and damage must not be negative, and each flag must be exactly 0 or
        // 1, so a flag byte of 2 is rejected rather than read as true.
        if (rank <= 0
            || characterId <= 0
            || string.IsNullOrWhiteSpace(name)
            || !Enum.IsDefined(profile)
            || !Enum.IsDefined(characterClass)
            || level <= 0
            || experience < 0
            || damageLastMinute < 0
            || online > 1
            || observable > 1
            || topRanked > 1)
        {
            throw new InvalidDataException("A ranking row is invalid.");
        }

        return new RankingRow(
            rank,
            characterId,
            name,
            profile,
            characterClass,
            level,
            experience,
            damageLastMinute,
            online == 1,
            observable == 1,
            topRanked == 1);
    }
}

public readonly record struct RankingPageMessage(
    byte ProfileFilter,
    byte ClassFilter,
    bool OnlineOnly,
    int PageIndex,
    int TotalRows,
    int PageSize,
    int RefreshSeconds,
    IReadOnlyList<RankingRow> Rows)
{
    /// <summary>
    /// 255 means "no filter". A ProfileFilter of 255 yields null, while any other byte is cast
    /// straight to MirProfile.
    /// </summary>
    public MirProfile? Profile => ProfileFilter == 255
        ? null
        : (MirProfile)ProfileFilter;

    public CharacterClass? CharacterClass => ClassFilter == 255
        ? null
        : (CharacterClass)ClassFilter;

    public void Write(PacketWriter writer)
    {
        writer.WriteByte(ProfileFilter);
        writer.WriteByte(ClassFilter);
        writer.WriteByte(OnlineOnly ? (byte)1 : (byte)0);
        writer.WriteInt32(PageIndex);
        writer.WriteInt32(TotalRows);
        writer.WriteInt32(PageSize);
        writer.WriteInt32(RefreshSeconds);
        // The row count is written ahead of the rows so Read knows how many to read. It comes from
        // Rows.Count, not PageSize.
        writer.WriteInt32(Rows.Count);
        foreach (RankingRow row in Rows)
        {
            row.Write(writer);
        }
    }

    public static RankingPageMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte profileFilter = reader.ReadByte();
        byte classFilter = reader.ReadByte();
        byte onlineOnly = reader.ReadByte();
        int pageIndex = reader.ReadInt32();
        int totalRows = reader.ReadInt32();
        int pageSize = reader.ReadInt32();
        int refreshSeconds = reader.ReadInt32();
        int rowCount = reader.ReadInt32();
        // A filter byte passes if it is the 255 sentinel or a defined enum value. For example, a
        // class byte with no matching CharacterClass member fails unless it is 255.
        bool invalidFilter = (profileFilter != 255
                && !Enum.IsDefined((MirProfile)profileFilter))
            || (classFilter != 255
                && !Enum.IsDefined((CharacterClass)classFilter))
            || onlineOnly > 1;
        // The page size must be 1 to 20, and rowCount may not exceed it, which caps the array
        // below at 20 entries before any row is read. For example, a rowCount of 25 with a
        // pageSize of 20 throws. TotalRows is not compared with rowCount or pageIndex.
        if (invalidFilter
            || pageSize is <= 0 or > 20
            || pageIndex < 0
            || totalRows < 0
            || refreshSeconds <= 0
            || rowCount < 0
            || rowCount > pageSize)
        {
            throw new InvalidDataException("The ranking page is invalid.");
        }

        RankingRow[] rows = new RankingRow[rowCount];
        for (int index = 0; index < rows.Length; index++)
        {
            rows[index] = RankingRow.Read(ref reader);
        }
        // Complete runs only after every row has been read, so it sees the reader's final
        // position.
        reader.Complete();
        return new RankingPageMessage(
            profileFilter,
            classFilter,
            onlineOnly == 1,
            pageIndex,
            totalRows,
            pageSize,
            refreshSeconds,
            rows);
    }
}

public readonly record struct ObservableChangeMessage(bool Observable)
{
    public void Write(PacketWriter writer)
        => writer.WriteByte(Observable ? (byte)1 : (byte)0);

    /// <summary>
    /// Complete is called before the value check here, the same order as in
    /// ObservableStateMessage.Read.
    /// </summary>
    public static ObservableChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte observable = reader.ReadByte();
        reader.Complete();
        if (observable > 1)
        {
            throw new InvalidDataException("The observable preference is invalid.");
        }
        return new ObservableChangeMessage(observable == 1);
    }
}

public readonly record struct ObservableStateMessage(
    bool FeatureAvailable,
    bool Observable,
    bool CanChange,
    int ExperienceBonusPercent,
    int DropBonusPercent,
    int GoldBonusPercent)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte(FeatureAvailable ? (byte)1 : (byte)0);
        writer.WriteByte(Observable ? (byte)1 : (byte)0);
        writer.WriteByte(CanChange ? (byte)1 : (byte)0);
        writer.WriteInt32(ExperienceBonusPercent);
        writer.WriteInt32(DropBonusPercent);
        writer.WriteInt32(GoldBonusPercent);
    }

    public static ObservableStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte featureAvailable = reader.ReadByte();
        byte observable = reader.ReadByte();
        byte canChange = reader.ReadByte();
        int experienceBonus = reader.ReadInt32();
        int dropBonus = reader.ReadInt32();
        int goldBonus = reader.ReadInt32();
        reader.Complete();
        // The bonus percentages only need to be zero or more; no upper bound is checked.
        if (featureAvailable > 1 || observable > 1 || canChange > 1
            || experienceBonus < 0 || dropBonus < 0 || goldBonus < 0)
        {
            throw new InvalidDataException("The observable state is invalid.");
        }
        return new ObservableStateMessage(
            featureAvailable == 1,
            observable == 1,
            canChange == 1,
            experienceBonus,
            dropBonus,
            goldBonus);
    }
}
