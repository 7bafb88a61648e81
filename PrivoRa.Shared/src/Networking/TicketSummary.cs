/*
 * Carries one ticket's list row. Write emits the fields in a fixed order and stores timestamps as
 * raw ticks. Read takes them back in that order and rejects any row that fails its checks.
 */
namespace PrivoRa.Shared.Networking;

using System;
using System.IO;

public readonly record struct TicketSummary(
    long TicketId,
    string CharacterName,
    string Title,
    TicketCategory Category,
    TicketStatus Status,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    int ReplyCount)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(TicketId);
        writer.WriteString(CharacterName);
        writer.WriteString(Title);
        writer.WriteByte((byte)Category);
        writer.WriteByte((byte)Status);
        // Only Ticks are written, so Kind is dropped: Read always returns Utc, and a Local value
        // comes back with the same ticks labeled Utc.
        writer.WriteInt64(CreatedUtc.Ticks);
        writer.WriteInt64(UpdatedUtc.Ticks);
        writer.WriteInt32(ReplyCount);
    }

    public static TicketSummary Read(ref PacketReader reader)
    {
        TicketSummary summary = new(
            reader.ReadInt64(),
            reader.ReadString(50 + 30),
            reader.ReadString(TicketRules.MaximumTitleLength + 300),
            (TicketCategory)reader.ReadByte(),
            (TicketStatus)reader.ReadByte(),
            ReadUtc(ref reader),
            ReadUtc(ref reader),
            reader.ReadInt32());
        // The enum casts above accept any byte, so IsDefined rejects unknown category or status
        // codes, and ReplyCount must be 0..20.
        if (summary.TicketId <= 0 ||
            string.IsNullOrWhiteSpace(summary.CharacterName) ||
            string.IsNullOrWhiteSpace(summary.Title) ||
            !Enum.IsDefined(summary.Category) ||
            !Enum.IsDefined(summary.Status) ||
            summary.ReplyCount is < 0 or > TicketRules.MaximumRepliesPerTicket)
        {
            throw new InvalidDataException("The ticket summary is invalid.");
        }
        return summary;
    }

    internal static DateTime ReadUtc(ref PacketReader reader)
    {
        long ticks = reader.ReadInt64();
        // Out-of-range ticks would make the DateTime constructor throw
        // ArgumentOutOfRangeException. Checking first turns that into the same
        // InvalidDataException as other bad data.
        if (ticks < 0 || ticks > DateTime.MaxValue.Ticks)
        {
            throw new InvalidDataException("The ticket timestamp is invalid.");
        }
        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
