/*
 * Defines the fixed-layout binary messages of the ticket protocol. Each record's Write puts its
 * fields in order onto a PacketWriter, and its static Read takes them back in that same order from
 * a payload span, calls Complete on the reader, and throws InvalidDataException when an identifier
 * or enum value fails its checks. Nothing in the payload marks where a field starts, so Write and
 * Read must keep the same field order and widths. The two support-log decision messages also
 * validate before writing, so a sender cannot emit a value the receiver would reject.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct TicketSubmitResultMessage(TicketSubmitResult Result, long TicketId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Result);
        writer.WriteInt64(TicketId);
    }

    public static TicketSubmitResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Casting a byte to an enum never fails on its own; unknown values are caught by the
        // IsDefined check below.
        var result = (TicketSubmitResult)reader.ReadByte();
        var ticketId = reader.ReadInt64();
        reader.Complete();
        // The id is tied to the outcome: Success must carry a positive id and every other result
        // must carry zero. For example, (Success, 0) fails because true != false, (other, 5) fails
        // the same way, and any negative id fails outright.
        if (!Enum.IsDefined(result)
            || ticketId < 0
            || (result == TicketSubmitResult.Success) != (ticketId > 0))
            throw new InvalidDataException("The ticket submit result is invalid.");
        return new TicketSubmitResultMessage(result, ticketId);
    }
}

public readonly record struct TicketReplyMessage(long TicketId, string Message)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(TicketId); writer.WriteString(Message);
    }
    public static TicketReplyMessage Read(ReadOnlySpan<byte> payload)
    {
        // Arguments are evaluated left to right, so the id is read before the string, matching the
        // order in Write. The string is read with a limit of 2000.
        var reader = new PacketReader(payload); var value = new TicketReplyMessage(reader.ReadInt64(), reader.ReadString(2000));
        reader.Complete(); if (value.TicketId <= 0) throw new InvalidDataException("The ticket reply is invalid."); return value;
    }
}

public readonly record struct TicketStatusChangeMessage(long TicketId, TicketStatus Status)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(TicketId); writer.WriteByte((byte)Status);
    }
    public static TicketStatusChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        // The status byte follows the id, as in Write, and is accepted only if it names a defined
        // TicketStatus.
        var reader = new PacketReader(payload); var value = new TicketStatusChangeMessage(reader.ReadInt64(), (TicketStatus)reader.ReadByte());
        reader.Complete(); if (value.TicketId <= 0 || !Enum.IsDefined(value.Status)) throw new InvalidDataException("The ticket status change is invalid."); return value;
    }
}

public readonly record struct TicketDeleteMessage(long TicketId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(TicketId);
    public static TicketDeleteMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload); var identifier = reader.ReadInt64();
        // Here the id is checked before Complete runs, so a non-positive id throws before the rest
        // of the payload is looked at.
        if (identifier <= 0)
            throw new InvalidDataException("The ticket delete request is invalid.");

        reader.Complete(); return new TicketDeleteMessage(identifier);
    }
}

public readonly record struct TicketUpdatedMessage(TicketSummary Ticket)
{
    public void Write(PacketWriter writer) => Ticket.Write(writer);
    public static TicketUpdatedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // TicketSummary.Read advances this same reader by ref, so Complete sees the position after
        // the summary. This record adds no checks of its own.
        var ticket = TicketSummary.Read(ref reader);
        reader.Complete();
        return new TicketUpdatedMessage(ticket);
    }
}

public readonly record struct TicketRemovedMessage(long TicketId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(TicketId);
    public static TicketRemovedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var identifier = reader.ReadInt64();
        if (identifier <= 0)
            throw new InvalidDataException("The ticket removal is invalid.");

        reader.Complete();
        return new TicketRemovedMessage(identifier);
    }
}

public readonly record struct TicketSupportLogRequestMessage(long TicketId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(TicketId);
    public static TicketSupportLogRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var identifier = reader.ReadInt64();
        reader.Complete();
        if (identifier <= 0)
            throw new InvalidDataException("The ticket support-log request is invalid.");
        return new TicketSupportLogRequestMessage(identifier);
    }
}

public readonly record struct TicketSupportLogDecisionMessage(long TicketId, TicketSupportLogDecision Decision, string Content)
{
    public void Write(PacketWriter writer)
    {
        // Validating on write means an invalid decision throws at send time instead of being
        // rejected by the receiver.
        Validate();
        writer.WriteInt64(TicketId);
        writer.WriteByte((byte)Decision);
        writer.WriteString(Content);
    }
    public static TicketSupportLogDecisionMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var value = new TicketSupportLogDecisionMessage(
            reader.ReadInt64(),
            (TicketSupportLogDecision)reader.ReadByte(),
            reader.ReadString(49152));
        reader.Complete();
        value.Validate();
        return value;
    }
    /// <summary>
    /// Used by both Write and Read, so both directions apply the same rule.
    /// </summary>
    private void Validate()
    {
        if (TicketId <= 0 || !TicketRules.IsValidSupportLogDecision(Decision, Content))
            throw new InvalidDataException("The ticket support-log decision is invalid.");
    }
}

public readonly record struct TicketSupportLogDecisionResultMessage(long TicketId, TicketSupportLogDecisionResult Result)
{
    public void Write(PacketWriter writer)
    {
        Validate();
        writer.WriteInt64(TicketId);
        writer.WriteByte((byte)Result);
    }

    public static TicketSupportLogDecisionResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var value = new TicketSupportLogDecisionResultMessage(reader.ReadInt64(), (TicketSupportLogDecisionResult)reader.ReadByte());
        reader.Complete();
        value.Validate();
        return value;
    }

    private void Validate()
    {
        // The result byte is cast unchecked in Read, so this is the only place an undefined result
        // is rejected.
        if (TicketId <= 0 || !Enum.IsDefined(Result))
            throw new InvalidDataException("The ticket support-log decision result is invalid.");
    }
}
