/*
 * Reports the outcome of an administrative listing cancellation, echoing the request id and
 * listing id beside a MarketplaceOperationResult byte. Read applies the same request-id check and
 * positive-id rule as the cancel request.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeMarketplaceCancelledMessage(
    string RequestId,
    long ListingId,
    MarketplaceOperationResult Result)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteInt64(ListingId);
        writer.WriteByte((byte)Result);
    }

    public static AdministrativeMarketplaceCancelledMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // The byte is cast to the enum without a range check here. An undefined value is caught by
        // the Enum.IsDefined test after Complete.
        AdministrativeMarketplaceCancelledMessage message = new(reader.ReadString(32), reader.ReadInt64(),
            (MarketplaceOperationResult)reader.ReadByte());
        reader.Complete();
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(message.RequestId);
        if (message.ListingId <= 0 || !Enum.IsDefined(message.Result))
        {
            throw new InvalidDataException("The administrative marketplace cancellation result is invalid.");
        }

        return message;
    }
}
