/*
 * Encodes and decodes the reply to a marketplace page request: the request id, view and page, a
 * total across pages, then a counted list of listings followed by a counted list of activities.
 * Read checks the header before allocating, reads the listings, then checks the activity count
 * against the view and total before reading the activities.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeMarketplaceResultMessage(string RequestId, AdministrativeMarketplaceView View,
    int Page, int TotalEntries, IReadOnlyList<AdministrativeMarketplaceListing> Listings,
    IReadOnlyList<AdministrativeMarketplaceActivity> Activities)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteByte((byte)View);
        writer.WriteInt32(Page);
        writer.WriteInt32(TotalEntries);
        // Each list is prefixed by its count; Read rejects more than PageSize entries in either
        // list, so writing a longer list produces a payload the reader refuses.
        writer.WriteInt32(Listings.Count);
        foreach (var listing in Listings)
        {
            listing.Write(writer);
        }

        writer.WriteInt32(Activities.Count);
        foreach (var activity in Activities)
        {
            activity.Write(writer);
        }
    }

    public static AdministrativeMarketplaceResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var requestId = reader.ReadString(32);
        var view = (AdministrativeMarketplaceView)reader.ReadByte();
        var page = reader.ReadInt32();
        var total = reader.ReadInt32();
        var listingCount = reader.ReadInt32();
        // The listing count is bounded before the array is created, so a count of 101 or -1 throws
        // before any listing is read or any memory is sized from it.
        if (!Enum.IsDefined(view) || page < 0 || total < 0 || listingCount is < 0 or > AdministrativeMarketplaceRequestMessage.PageSize)
        {
            throw new InvalidDataException("The administrative marketplace result is invalid.");
        }

        var listings = new AdministrativeMarketplaceListing[listingCount];
        for (var index = 0; index < listings.Length; index++)
        {
            listings[index] = AdministrativeMarketplaceListing.Read(ref reader);
        }

        var activityCount = reader.ReadInt32();
        // TotalEntries counts across all pages and so can never be smaller than this page's
        // entries. For example, 40 listings with 0 activities needs a total of at least 40. A
        // listings view carries no activities, and an Activity view carries no listings.
        if (activityCount is < 0 or > AdministrativeMarketplaceRequestMessage.PageSize || total < listingCount + activityCount ||
            (view == AdministrativeMarketplaceView.ActiveListings && activityCount != 0) ||
            (view == AdministrativeMarketplaceView.Activity && listingCount != 0))
        {
            throw new InvalidDataException("The administrative marketplace result is inconsistent.");
        }

        var activities = new AdministrativeMarketplaceActivity[activityCount];
        for (var index = 0; index < activities.Length; index++)
        {
            // Each record advances the shared reader, so activities are read starting where the
            // last listing ended.
            activities[index] = AdministrativeMarketplaceActivity.Read(ref reader);
        }

        reader.Complete();
        // The request id is checked only after the whole payload has been read, so a malformed
        // body throws its own error before an invalid id is reported.
        AdministrativeServerSettingsRequestMessage.ValidateRequestId(requestId);
        return new AdministrativeMarketplaceResultMessage(requestId, view, page, total, listings, activities);
    }
}
