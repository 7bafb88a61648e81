/*
 * Writes one page of PvP log rows for a character and an opponent to a packet, and parses such a
 * page back with range and enum checks. Write and Read must keep the same field order: both ids,
 * page, total rows, page totals, row count, then each row's fields followed by that row's own
 * totals. Any change to one side must be made on the other too.
 */
using System;
using System.Collections.Generic;

namespace PrivoRa.Shared.Networking;

public readonly record struct PvpLogRow(
    long OpponentId,
    string Name,
    MirProfile Profile,
    CharacterClass Class,
    CharacterGender Gender,
    MagicType Magic,
    bool Pet,
    PvpLogTotals Totals);

public readonly record struct PvpLogPageMessage(
    long CharacterId,
    long OpponentId,
    int Page,
    int TotalRows,
    PvpLogTotals Totals,
    IReadOnlyList<PvpLogRow> Rows)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId); writer.WriteInt64(OpponentId);
        writer.WriteInt32(Page); writer.WriteInt32(TotalRows);
        Totals.Write(writer);
        // The row count goes before the rows so that Read can size its array before reading them.
        writer.WriteInt32(Rows.Count);
        foreach (var row in Rows)
        { writer.WriteInt64(row.OpponentId); writer.WriteString(row.Name); writer.WriteByte((byte)row.Profile); writer.WriteByte((byte)row.Class); writer.WriteByte((byte)row.Gender); writer.WriteUInt16((ushort)row.Magic); writer.WriteByte((byte)(row.Pet ? 1 : 0)); row.Totals.Write(writer); }
    }

    public static PvpLogPageMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var character = reader.ReadInt64();
        var opponent = reader.ReadInt64();
        var page = reader.ReadInt32();
        var total = reader.ReadInt32();
        var totals = PvpLogTotals.Read(ref reader);
        var count = reader.ReadInt32();
        // A page holds at most 16 rows and never more than the total row count. The header accepts
        // an opponent id of zero, but the character id must be positive.
        if (character <= 0 || opponent < 0 || page < 0 || total < 0 || count < 0 ||
            count > 16 || count > total)
            throw new System.IO.InvalidDataException("Invalid PvP log page.");
        var rows = new PvpLogRow[count];
        for (var i = 0; i < count; i++)
        {
            var id = reader.ReadInt64();
            var name = reader.ReadString(80);
            var profile = (MirProfile)reader.ReadByte();
            var cls = (CharacterClass)reader.ReadByte();
            var gender = (CharacterGender)reader.ReadByte();
            var magic = (MagicType)reader.ReadUInt16();
            var pet = reader.ReadByte();
            // Enum.IsDefined rejects bytes that cast to no named member, the pet flag must be
            // exactly 0 or 1, and each row's opponent id must be positive.
            if (id <= 0 || string.IsNullOrWhiteSpace(name) || !Enum.IsDefined(typeof(MirProfile), profile) ||
                !Enum.IsDefined(typeof(CharacterClass), cls) || !Enum.IsDefined(typeof(CharacterGender), gender) ||
                !Enum.IsDefined(typeof(MagicType), magic) || pet > 1)
                throw new System.IO.InvalidDataException("Invalid PvP log row.");
            // The row's totals are read only after its other fields pass the checks, matching
            // Write, which puts them last.
            rows[i] = new(id, name, profile, cls, gender, magic, pet == 1, PvpLogTotals.Read(ref reader));
        }
        reader.Complete();
        return new PvpLogPageMessage(character, opponent, page, total, totals, rows);
    }
}
