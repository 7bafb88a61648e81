using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct TicketSupportLogContentRequestMessage(long TicketId)
{
    /// <summary>
    /// Encodes the requested ticket whose persisted support log is to be recovered.
    /// </summary>
    public void Write(PacketWriter writer) => writer.WriteInt64(TicketId);

    /// <summary>
    /// Decodes one strictly bounded support-log recovery request before service dispatch.
    /// </summary>
    /// <param name="payload">Packet payload containing one positive ticket identifier.</param>
    /// <returns>The validated support-log content request.</returns>
    /// <exception cref="InvalidDataException">The identifier is missing, malformed, or trailing.</exception>
    public static TicketSupportLogContentRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long ticketId = reader.ReadInt64();
        // The reader is completed before the identifier check, so trailing bytes are rejected even
        // when the identifier itself is also invalid.
        reader.Complete();
        // Zero and negative identifiers are rejected, so only positive ticket identifiers reach
        // dispatch.
        if (ticketId <= 0)
            throw new InvalidDataException("The ticket support-log content request is invalid.");

        return new TicketSupportLogContentRequestMessage(ticketId);
    }
}

public readonly record struct TicketSupportLogContentMessage(
    long TicketId,
    DateTime UploadedUtc,
    string Content)
{
    /// <summary>
    /// Encodes the exact persisted support log for one ticket owner or authorized ticket operator.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        // Writing runs the same validation as reading, so the encoder never emits a log that the
        // decoder would reject.
        Validate();
        writer.WriteInt64(TicketId);
        // The timestamp goes out as raw ticks; its UTC kind is checked in Validate rather than
        // encoded.
        writer.WriteInt64(UploadedUtc.Ticks);
        writer.WriteString(Content);
    }

    /// <summary>
    /// Decodes one bounded persisted support log before service-window dispatch.
    /// </summary>
    /// <param name="payload">Packet payload containing one ticket identifier, one UTC timestamp, and bounded diagnostic text.</param>
    /// <returns>The validated server response for requested support-log content.</returns>
    /// <exception cref="InvalidDataException">The identifier, timestamp, or diagnostic text is invalid or trailing.</exception>
    public static TicketSupportLogContentMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        TicketSupportLogContentMessage message = new(
            TicketId: reader.ReadInt64(),
            UploadedUtc: TicketSummary.ReadUtc(ref reader),
            Content: reader.ReadString(49152));
        reader.Complete();
        message.Validate();
        return message;
    }

    private void Validate()
    {
        // A non-UTC timestamp is rejected even if its ticks are in range, so local or unspecified
        // kinds never round-trip.
        if (TicketId <= 0 || UploadedUtc.Kind != DateTimeKind.Utc || !TicketRules.IsValidSupportLogContent(Content))
            throw new InvalidDataException("The ticket support-log content is invalid.");
    }
}
