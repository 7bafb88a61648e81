/*
 * Turns guild messages into bytes and back: each record's Write emits its fields in a fixed order
 * through a PacketWriter, and its Read takes them back in that same order. Readers cap string
 * lengths, and the message readers call Complete after their last field. Unknown enum values,
 * blank required names and out-of-range counts raise InvalidDataException. GuildStateMessage
 * carries the roster by handing each entry to GuildMemberRow, which shares the message's reader,
 * so Write and Read must keep matching field order and widths or every later field shifts.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct GuildMemberRow(
    long CharacterId,
    string Name,
    MirProfile Profile,
    CharacterClass Class,
    int Level,
    string Title,
    GuildPermissions Permissions,
    long PlayerObjectId)
{
    /// <summary>
    /// A zero object id means offline. Read rejects negative ids, so any parsed row with a positive
    /// id reports as online.
    /// </summary>
    public bool Online => PlayerObjectId != 0;

    /// <summary>
    /// Layout must mirror Read: an 8-byte id, the name, one byte each for profile and class, a
    /// 4-byte level, the title, 4-byte permissions and an 8-byte object id.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        writer.WriteString(Name);
        writer.WriteByte((byte)Profile);
        writer.WriteByte((byte)Class);
        writer.WriteInt32(Level);
        writer.WriteString(Title);
        writer.WriteInt32((int)Permissions);
        writer.WriteInt64(PlayerObjectId);
    }

    /// <summary>
    /// The reader comes in by ref so the caller's position moves past this row, which lets
    /// GuildStateMessage.Read parse rows back to back. There is no Complete call here because more
    /// rows may follow.
    /// </summary>
    public static GuildMemberRow Read(ref PacketReader reader)
    {
        // C# evaluates constructor arguments left to right, so these reads happen in wire order.
        GuildMemberRow row = new(
            reader.ReadInt64(),
            reader.ReadString(80),
            (MirProfile)reader.ReadByte(),
            (CharacterClass)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadString(80),
            (GuildPermissions)reader.ReadInt32(),
            reader.ReadInt64());
        // Checks run only after every field is consumed. A single bad row, such as a Level of 0, a
        // blank title or permission bits GuildRules does not accept, throws out of the whole
        // GuildStateMessage.Read.
        if (row.CharacterId <= 0
            || string.IsNullOrWhiteSpace(row.Name)
            || !Enum.IsDefined(row.Profile)
            || !Enum.IsDefined(row.Class)
            || row.Level <= 0
            || string.IsNullOrWhiteSpace(row.Title)
            || !GuildRules.AreDefinedPermissions(row.Permissions)
            || row.PlayerObjectId < 0)
        {
            throw new InvalidDataException("The guild member row is invalid.");
        }
        return row;
    }
}

public readonly record struct GuildCreateMessage(string Name)
{
    public void Write(PacketWriter writer) => writer.WriteString(Name);

    public static GuildCreateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        GuildCreateMessage message = new(reader.ReadString(80));
        reader.Complete();
        return message;
    }
}

public readonly record struct GuildCreateResultMessage(GuildCreateResult Result)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

    public static GuildCreateResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte result = reader.ReadByte();
        reader.Complete();
        // The raw byte is cast and checked with Enum.IsDefined, so a value the enum does not name
        // is rejected instead of passed on.
        if (!Enum.IsDefined((GuildCreateResult)result))
        {
            throw new InvalidDataException("The guild create result is invalid.");
        }
        return new((GuildCreateResult)result);
    }
}

public readonly record struct GuildStateMessage(
    string Name,
    string Notice,
    string NoticeAuthorName,
    DateTime CreatedUtc,
    IReadOnlyList<GuildMemberRow> Members)
{
    public void Write(PacketWriter writer)
    {
        // The 250-row ceiling matches the count check in Read.
        if (Members.Count > 250)
        {
            throw new InvalidDataException("The guild roster exceeds its boundary limit.");
        }
        writer.WriteString(Name);
        writer.WriteString(Notice);
        writer.WriteString(NoticeAuthorName);
        // Only the Ticks are sent, not the Kind; Read rebuilds the value as UTC. Read also rejects
        // ticks outside 0 to DateTime.MaxValue.Ticks, a range the DateTime constructor would not
        // accept.
        writer.WriteInt64(CreatedUtc.Ticks);
        writer.WriteInt32(Members.Count);
        foreach (GuildMemberRow member in Members)
        {
            member.Write(writer);
        }
    }

    public static GuildStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        string name = reader.ReadString(80);
        // The notice allows up to 1200 characters against 80 for names. Notice and author may be
        // blank; only the guild name must have content.
        string notice = reader.ReadString(1200);
        string author = reader.ReadString(80);
        long createdTicks = reader.ReadInt64();
        int count = reader.ReadInt32();
        if (string.IsNullOrWhiteSpace(name)
            || createdTicks < 0
            || createdTicks > DateTime.MaxValue.Ticks
            || count is < 1 or > 250)
        {
            throw new InvalidDataException("The guild state is invalid.");
        }
        // The array is sized from the count already checked to be 1 to 250, which bounds the
        // allocation before any row bytes are read.
        GuildMemberRow[] members = new GuildMemberRow[count];
        for (int index = 0; index < members.Length; index++)
        {
            members[index] = GuildMemberRow.Read(ref reader);
        }
        reader.Complete();
        return new(name, notice, author, new(createdTicks, DateTimeKind.Utc), members);
    }
}

public readonly record struct GuildStateClearedMessage(GuildClearReason Reason)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Reason);

    public static GuildStateClearedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte reason = reader.ReadByte();
        reader.Complete();
        if (!Enum.IsDefined((GuildClearReason)reason))
        {
            throw new InvalidDataException("The guild clear reason is invalid.");
        }
        return new((GuildClearReason)reason);
    }
}

public readonly record struct GuildInviteMessage(string CharacterName)
{
    public void Write(PacketWriter writer) => writer.WriteString(CharacterName);

    public static GuildInviteMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        GuildInviteMessage message = new(reader.ReadString(80));
        reader.Complete();
        return message;
    }
}

public readonly record struct GuildInviteReceivedMessage(string GuildName, string InviterName)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(GuildName);
        writer.WriteString(InviterName);
    }

    public static GuildInviteReceivedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        GuildInviteReceivedMessage message = new(
            reader.ReadString(80),
            reader.ReadString(80));
        reader.Complete();
        if (string.IsNullOrWhiteSpace(message.GuildName) || string.IsNullOrWhiteSpace(message.InviterName))
        {
            throw new InvalidDataException("The guild invite is invalid.");
        }
        return message;
    }
}

public readonly record struct GuildInviteAnswerMessage(bool Accept)
{
    public void Write(PacketWriter writer) => writer.WriteByte(Accept ? (byte)1 : (byte)0);

    public static GuildInviteAnswerMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte answer = reader.ReadByte();
        reader.Complete();
        // Only 0 and 1 are valid, so a byte such as 2 is rejected rather than being read as true.
        if (answer > 1)
        {
            throw new InvalidDataException("The guild invite answer is invalid.");
        }
        return new(answer != 0);
    }
}
