/*
 * Defines the binary payloads for party messages. Each record struct writes its fields in a fixed
 * order through a PacketWriter, and its static Read parses them back in the same order from a byte
 * span with a PacketReader. Every Read calls Complete once all fields are read, then range-checks
 * the decoded values and throws InvalidDataException when an id, coordinate, count, enum byte or
 * boolean byte is out of range. Member rows are laid out by GroupMemberRow, which reads through
 * the caller's reader.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

public readonly record struct GroupInviteAnswerMessage(bool Accept)
{
    public void Write(PacketWriter writer) =>
        writer.WriteByte(Accept ? (byte)1 : (byte)0);

    public static GroupInviteAnswerMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var accepted = reader.ReadByte();
        reader.Complete();

        // Booleans travel as one byte, and only 0 or 1 is accepted, so a byte of 2 is rejected
        // rather than read as true.
        if (accepted > 1)
            throw new InvalidDataException("The group invite answer is invalid.");

        return new(accepted != 0);
    }
}

public readonly record struct GroupLeaveMessage
{
    /// <summary>
    /// The message has no fields, so nothing is written, and Read reads nothing before calling
    /// Complete.
    /// </summary>
    public void Write(PacketWriter writer) { }

    public static GroupLeaveMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        reader.Complete();
        return new();
    }
}

public readonly record struct GroupKickMessage(long CharacterId)
{
    public void Write(PacketWriter writer) =>
        writer.WriteInt64(CharacterId);

    public static GroupKickMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        reader.Complete();

        // Character ids must be positive, so zero and negative ids are rejected.
        if (characterId <= 0)
            throw new InvalidDataException("The group kick request is invalid.");

        return new(characterId);
    }
}

public readonly record struct GroupStateMessage(IReadOnlyList<GroupMemberRow> Members)
{
    public void Write(PacketWriter writer)
    {
        // The wire layout is an Int32 count followed by that many rows, and the cap of 10 matches
        // Read's upper bound.
        if (Members.Count > 10)
            throw new InvalidDataException("The group roster exceeds its boundary limit.");

        writer.WriteInt32(Members.Count);

        foreach (var member in Members)
            member.Write(writer);
    }

    public static GroupStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var countValue = reader.ReadInt32();

        // The count is checked before the array is allocated, so a huge value read from the
        // payload never sets the array size; valid rosters hold 1 to 10 rows.
        if (countValue is < 1 or > 10)
            throw new InvalidDataException("The group state is invalid.");

        var members = new GroupMemberRow[countValue];

        // All rows share one reader passed by ref, so each row starts where the previous one
        // ended.
        for (var index = 0; index < members.Length; index++)
            members[index] = GroupMemberRow.Read(ref reader);

        reader.Complete();

        // Exactly one row may have IsLeader set; a three-member roster with no leader or with two
        // leaders both throw.
        if (members.Count(static member => member.IsLeader) != 1)
            throw new InvalidDataException("The group state must contain exactly one leader.");

        return new(members);
    }
}

public readonly record struct GroupStateClearedMessage(GroupClearReason Reason)
{
    public void Write(PacketWriter writer) =>
        writer.WriteByte((byte)Reason);

    public static GroupStateClearedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var reasonValue = reader.ReadByte();
        reader.Complete();

        // The raw byte is cast and then checked with Enum.IsDefined, so a value that matches no
        // named GroupClearReason member throws instead of becoming an unnamed enum value.
        if (!Enum.IsDefined((GroupClearReason)reasonValue))
            throw new InvalidDataException("The group clear reason is invalid.");

        return new((GroupClearReason)reasonValue);
    }
}

public readonly record struct GroupMemberUpdatedMessage(GroupMemberRow Member)
{
    public void Write(PacketWriter writer) =>
        Member.Write(writer);

    public static GroupMemberUpdatedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var member = GroupMemberRow.Read(ref reader);
        reader.Complete();
        return new(member);
    }
}

public readonly record struct GroupMemberRemovedMessage(
    long CharacterId,
    GroupMemberRemovalReason Reason)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        writer.WriteByte((byte)Reason);
    }

    public static GroupMemberRemovedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // The argument order fixes the wire order: the Int64 id is read before the reason byte,
        // the same order Write uses.
        var message = new GroupMemberRemovedMessage(
            reader.ReadInt64(),
            (GroupMemberRemovalReason)reader.ReadByte());
        reader.Complete();

        if (message.CharacterId <= 0 ||
            !Enum.IsDefined(message.Reason))
        {
            throw new InvalidDataException(
                "The group member removal is invalid.");
        }

        return message;
    }
}

public readonly record struct GroupMemberLocationMessage(
    long CharacterId,
    long MapId,
    int X,
    int Y,
    bool IsDead,
    bool PortalTransitionExpected)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(CharacterId);
        writer.WriteInt64(MapId);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteByte(IsDead ? (byte)1 : (byte)0);
        writer.WriteByte(PortalTransitionExpected ? (byte)1 : (byte)0);
    }

    public static GroupMemberLocationMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var characterId = reader.ReadInt64();
        var mapId = reader.ReadInt64();
        var x = reader.ReadInt32();
        var y = reader.ReadInt32();
        var deadValue = reader.ReadByte();
        var portalValue = reader.ReadByte();

        var message = new GroupMemberLocationMessage(
            characterId,
            mapId,
            x,
            y,
            deadValue != 0,
            portalValue != 0);

        reader.Complete();

        // A MapId or coordinate of 0 passes, but negative values fail. The raw dead and portal
        // bytes are checked here because the bools built above already turned any nonzero byte
        // into true.
        if (message.CharacterId <= 0 ||
            message.MapId < 0 ||
            message.X < 0 ||
            message.Y < 0 ||
            deadValue > 1 ||
            portalValue > 1)
        {
            throw new InvalidDataException(
                "The group member location is invalid.");
        }

        return message;
    }
}
