/*
 * Carries an administrative request to cancel one marketplace listing with a reason. Read decodes
 * the three fields, then checks the request id through the shared validator. It also requires a
 * positive listing id and a non-blank reason of at most 500 runes.
 */
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeMarketplaceCancelMessage(string RequestId, long ListingId, string Reason)
{
    public const int MaximumReasonLength = 500;

    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteInt64(ListingId);
        writer.WriteString(Reason);
    }

    public static AdministrativeMarketplaceCancelMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // The reason is read under a 2000 limit, and the tighter 500-rune rule is applied only
        // after decoding.
        AdministrativeMarketplaceCancelMessage message = new(reader.ReadString(32), reader.ReadInt64(),
            reader.ReadString(2000));
        reader.Complete();
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(message.RequestId);
        if (message.ListingId <= 0
            || string.IsNullOrWhiteSpace(message.Reason)
            || message.Reason.EnumerateRunes().Count() > MaximumReasonLength)
        {
            throw new InvalidDataException("The administrative marketplace cancellation is invalid.");
        }

        // The reason is trimmed only on return, after the checks ran on the untrimmed text, so
        // surrounding spaces still count toward the 500.
        return message with { Reason = message.Reason.Trim() };
    }
}
