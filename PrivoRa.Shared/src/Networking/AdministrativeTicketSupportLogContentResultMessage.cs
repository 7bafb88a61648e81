/*
 * Returns a ticket's support-log content with its upload time, answering a request by its GUID
 * request id. Write validates and then emits the id, ticket id, upload ticks and content. Read
 * decodes them in that order, with the content read with a limit of 49152. It validates only after
 * Complete.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeTicketSupportLogContentResultMessage(
    string RequestId,
    long TicketId,
    DateTime UploadedUtc,
    string Content)
{
    public void Write(PacketWriter writer)
    {
        Validate();
        writer.WriteString(RequestId);
        writer.WriteInt64(TicketId);
        // Only the ticks are written, so the DateTime's Kind is not carried. Validate on read
        // therefore relies on TicketSummary.ReadUtc returning a UTC-kind value.
        writer.WriteInt64(UploadedUtc.Ticks);
        writer.WriteString(Content);
    }

    public static AdministrativeTicketSupportLogContentResultMessage Read(
        ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new AdministrativeTicketSupportLogContentResultMessage(
            reader.ReadString(32),
            reader.ReadInt64(),
            TicketSummary.ReadUtc(ref reader),
            reader.ReadString(49152));
        reader.Complete();
        message.Validate();
        return message;
    }

    private void Validate()
    {
        // A valid result also needs a positive ticket id and a UTC timestamp. The content must
        // pass TicketRules.IsValidSupportLogContent.
        if (!Guid.TryParseExact(RequestId, "N", out _) ||
            TicketId <= 0 ||
            UploadedUtc.Kind != DateTimeKind.Utc ||
            !TicketRules.IsValidSupportLogContent(Content))
        {
            throw new InvalidDataException(
                "The administrative ticket support-log result is invalid.");
        }
    }
}
