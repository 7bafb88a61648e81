/*
 * Defines the wire formats for listing support tickets, opening one ticket's detail and submitting
 * a new ticket. Each message pairs a Write, which serializes fields in a fixed order through
 * PacketWriter, with a static Read, which parses that same order from a byte span through
 * PacketReader and throws InvalidDataException on malformed input. Nested entries are read from
 * one shared reader passed by ref, so its position advances across them. Each top-level Read calls
 * reader.Complete() after its fields. Collection counts are capped (100 tickets, 20 replies), and
 * optional timestamps travel as tick counts, with -1 meaning absent.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace PrivoRa.Shared.Networking
{
    /// <summary>
    /// Represents one immutable support-ticket reply.
    /// </summary>
    public readonly record struct TicketReplyEntry(
        long ReplyId,
        bool IsGameMaster,
        string ResponderName,
        string Message,
        DateTime CreatedUtc)
    {
        /// <summary>
        /// Field order must match Read exactly: id, GM flag byte, name, message, ticks; changing
        /// one side alone breaks the other.
        /// </summary>
        public void Write(PacketWriter writer)
        {
            writer.WriteInt64(ReplyId);
            writer.WriteByte(IsGameMaster ? (byte)1 : (byte)0);
            writer.WriteString(ResponderName);
            writer.WriteString(Message);
            // Only the tick count is written, not the DateTime kind; Read rebuilds the value
            // through TicketSummary.ReadUtc.
            writer.WriteInt64(CreatedUtc.Ticks);
        }

        /// <summary>
        /// Takes the reader by ref so the caller's position moves past this entry, which lets
        /// TicketDetailMessage.Read call it in a loop. Name and message reads are capped at 80 and
        /// 2000.
        /// </summary>
        public static TicketReplyEntry Read(ref PacketReader reader)
        {
            long replyID = reader.ReadInt64();
            byte gmFlag = reader.ReadByte();
            TicketReplyEntry reply = new TicketReplyEntry(
                replyID,
                gmFlag != 0,
                reader.ReadString(80),
                reader.ReadString(2000),
                TicketSummary.ReadUtc(ref reader));
            // Checks run after every field is read: the id must be positive, the flag 0 or 1, and
            // both strings non-blank. Write does not check these, so it can emit a reply that Read
            // rejects.
            if (replyID <= 0 || gmFlag > 1 ||
                string.IsNullOrWhiteSpace(reply.ResponderName) ||
                string.IsNullOrWhiteSpace(reply.Message))
            {
                throw new InvalidDataException("The ticket reply entry is invalid.");
            }
            return reply;
        }
    }

    /// <summary>
    /// Requests the caller's compact support-ticket list.
    /// </summary>
    public readonly record struct TicketsOpenMessage
    {
        /// <summary>
        /// Writes nothing; the message is identified by its empty payload.
        /// </summary>
        public void Write(PacketWriter writer)
        {
        }

        public static TicketsOpenMessage Read(ReadOnlySpan<byte> payload)
        {
            PacketReader reader = new PacketReader(payload);
            // Nothing is read, so Complete is the only check applied to the payload.
            reader.Complete();
            return new TicketsOpenMessage();
        }
    }

    /// <summary>
    /// Carries a bounded ticket list without reply bodies.
    /// </summary>
    public readonly record struct TicketListMessage(IReadOnlyList<TicketSummary> Tickets)
    {
        public void Write(PacketWriter writer)
        {
            // Checked before anything is written, so an oversized list throws without touching the
            // writer; 100 matches the limit in Read.
            if (Tickets.Count > 100)
            {
                throw new InvalidDataException("The ticket list exceeds its boundary limit.");
            }

            writer.WriteInt32(Tickets.Count);
            foreach (TicketSummary ticket in Tickets)
            {
                ticket.Write(writer);
            }
        }

        public static TicketListMessage Read(ReadOnlySpan<byte> payload)
        {
            PacketReader reader = new PacketReader(payload);
            int count = reader.ReadInt32();
            // The count is bounded before the array is allocated, so a large value from the wire
            // never sizes the array.
            if (count < 0 || count > 100)
            {
                throw new InvalidDataException("The ticket list count is invalid.");
            }
            TicketSummary[] tickets = new TicketSummary[count];
            for (int index = 0; index < tickets.Length; index++)
            {
                tickets[index] = TicketSummary.Read(ref reader);
            }
            reader.Complete();
            return new TicketListMessage(tickets);
        }
    }

    /// <summary>
    /// Requests the detail of one ticket.
    /// </summary>
    public readonly record struct TicketDetailRequestMessage(long TicketId)
    {
        public void Write(PacketWriter writer) => writer.WriteInt64(TicketId);

        public static TicketDetailRequestMessage Read(ReadOnlySpan<byte> payload)
        {
            PacketReader reader = new PacketReader(payload);
            long ticketID = reader.ReadInt64();
            // Ids of zero or below are rejected before Complete runs.
            if (ticketID <= 0)
            {
                throw new InvalidDataException("The ticket detail request is invalid.");
            }
            reader.Complete();
            return new TicketDetailRequestMessage(ticketID);
        }
    }

    /// <summary>
    /// Carries the overall detail and a bounded reply page.
    /// </summary>
    public readonly record struct TicketDetailMessage(
        TicketSummary Summary,
        string Description,
        bool ViewerOwnsTicket,
        TicketSupportLogState SupportLogState,
        DateTime? SupportLogRequestedUtc,
        DateTime? SupportLogRespondedUtc,
        IReadOnlyList<TicketReplyEntry> Replies,
        string SupportLogArchiveHash = "")
    {
        public void Write(PacketWriter writer)
        {
            // Refuses more than 20 replies or an inconsistent support-log timeline before writing
            // any bytes; Read enforces the same rules.
            if (Replies.Count > 20 ||
                !TicketRules.IsValidSupportLogTimeline(
                    SupportLogState,
                    SupportLogRequestedUtc,
                    SupportLogRespondedUtc))
            {
                throw new InvalidDataException("The ticket detail exceeds its boundary limit.");
            }
            Summary.Write(writer);
            writer.WriteString(Description);
            writer.WriteByte(ViewerOwnsTicket ? (byte)1 : (byte)0);
            writer.WriteByte((byte)SupportLogState);
            // Null timestamps are encoded as -1; ReadOptionalUtc turns -1 back into null, so null
            // round-trips as -1L and then null.
            writer.WriteInt64(SupportLogRequestedUtc?.Ticks ?? -1L);
            writer.WriteInt64(SupportLogRespondedUtc?.Ticks ?? -1L);
            writer.WriteInt32(Replies.Count);
            foreach (TicketReplyEntry reply in Replies)
            {
                reply.Write(writer);
            }
            // The archive hash comes last, after the replies, and is written even when empty,
            // which is its default.
            writer.WriteString(SupportLogArchiveHash);
        }

        public static TicketDetailMessage Read(ReadOnlySpan<byte> payload)
        {
            PacketReader reader = new PacketReader(payload);
            TicketSummary summary = TicketSummary.Read(ref reader);
            string description = reader.ReadString(3200);
            byte ownerFlag = reader.ReadByte();
            // The state byte is cast without its own range check; it is then passed to
            // IsValidSupportLogTimeline below.
            TicketSupportLogState state = (TicketSupportLogState)reader.ReadByte();
            DateTime? requested = ReadOptionalUtc(ref reader);
            DateTime? responded = ReadOptionalUtc(ref reader);
            int count = reader.ReadInt32();
            // All header checks run together before the reply array is allocated, so count is
            // already limited to 0 through 20.
            if (string.IsNullOrWhiteSpace(description) ||
                ownerFlag > 1 ||
                count < 0 ||
                count > 20 ||
                !TicketRules.IsValidSupportLogTimeline(state, requested, responded))
            {
                throw new InvalidDataException("The ticket detail is invalid.");
            }
            TicketReplyEntry[] replies = new TicketReplyEntry[count];
            for (int index = 0; index < replies.Length; index++)
            {
                replies[index] = TicketReplyEntry.Read(ref reader);
            }
            string archiveHash = reader.ReadString(64);
            // An empty hash is always accepted; a non-empty one, up to 64 characters, only when
            // the state is Uploaded and TicketLogArchiveRules.IsHash accepts it.
            if (archiveHash.Length != 0 &&
                (state != TicketSupportLogState.Uploaded ||
                 !TicketLogArchiveRules.IsHash(archiveHash)))
            {
                throw new InvalidDataException("The ticket archive identity is invalid.");
            }
            reader.Complete();
            return new TicketDetailMessage(
                summary, description, ownerFlag != 0, state,
                requested, responded, replies, archiveHash);
        }

        /// <summary>
        /// Only -1 maps to null. Other negative values, or values above DateTime.MaxValue.Ticks,
        /// would make the DateTime constructor throw, so they are rejected first with
        /// InvalidDataException. Valid values are tagged as UTC.
        /// </summary>
        private static DateTime? ReadOptionalUtc(ref PacketReader reader)
        {
            long ticks = reader.ReadInt64();
            if (ticks == -1) return null;
            if (ticks < 0 || ticks > DateTime.MaxValue.Ticks)
            {
                throw new InvalidDataException(
                    "The ticket support-log timestamp is invalid.");
            }
            return new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Submits exactly one new bounded ticket.
    /// </summary>
    public readonly record struct TicketSubmitMessage(
        TicketCategory Category,
        string Title,
        string Description,
        bool UploadAllLogs = false)
    {
        /// <summary>
        /// Category is sent as a single byte and the upload flag as 0 or 1, in the order Read
        /// expects.
        /// </summary>
        public void Write(PacketWriter writer)
        {
            writer.WriteByte((byte)Category);
            writer.WriteString(Title);
            writer.WriteString(Description);
            writer.WriteByte(UploadAllLogs ? (byte)1 : (byte)0);
        }

        public static TicketSubmitMessage Read(ReadOnlySpan<byte> payload)
        {
            PacketReader reader = new PacketReader(payload);
            // Built with UploadAllLogs false because the flag byte is read and validated
            // separately, then applied below.
            TicketSubmitMessage message = new TicketSubmitMessage(
                (TicketCategory)reader.ReadByte(),
                reader.ReadString(400),
                reader.ReadString(3200),
                false);
            byte upload = reader.ReadByte();
            // Complete runs before the category and flag checks, so trailing-byte errors are
            // reported first.
            reader.Complete();
            // IsDefined rejects a category byte that matches no named member; a flag byte of 2 or
            // more is rejected too.
            if (!Enum.IsDefined(message.Category) || upload > 1)
            {
                throw new InvalidDataException("The ticket category is invalid.");
            }
            // The with expression copies the parsed message and changes only the upload flag.
            return message with { UploadAllLogs = upload == 1 };
        }
    }
}
