/*
 * Carries an administrator's request for one page of a marketplace view, encoding and decoding the
 * request id, view and page number in that order.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeMarketplaceRequestMessage(string RequestId, AdministrativeMarketplaceView View,
    int Page)
{
    /// <summary>
    /// The result message also uses this as the upper bound for its listing and activity counts on
    /// one page.
    /// </summary>
    public const int PageSize = 100;

    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteByte((byte)View);
        writer.WriteInt32(Page);
    }

    public static AdministrativeMarketplaceRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var value = new AdministrativeMarketplaceRequestMessage(reader.ReadString(32),
            (AdministrativeMarketplaceView)reader.ReadByte(), reader.ReadInt32());
        reader.Complete();
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(value.RequestId);
        // Page 0 is accepted and -1 throws; no upper bound on the page is checked here.
        if (!Enum.IsDefined(value.View) || value.Page < 0)
        {
            throw new InvalidDataException("The administrative marketplace request is invalid.");
        }

        return value;
    }
}
