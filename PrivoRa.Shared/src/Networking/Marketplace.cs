using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Searches marketplace listings. Filters act as one conjunctive query.
/// 
/// <para><b>Wire:</b>
///   <c>Int32 searchId, Int32 page, String itemName≤320, String sellerName≤80,
///   Byte profile(Empty=255), Byte itemType(Empty=255),
///   Byte rarity(Empty=255), Byte usableOnly (0 | 1), Byte sort</c>.
///   Text filters are trimmed when read. Page numbers are zero-based.
/// </para></summary>
///<param name="SearchId">Echoed by the matching result.</param>
///<param name="Page">Zero-based page number.</param>
///<param name="ItemName">Optional item name filter.</param>
///<param name="SellerName">Optional seller name filter.</param>
///<param name="Profile">Optional profile filter.</param>
///<param name="Type">Optional equipment-type filter.</param>
///<param name="Rarity">Optional rarity filter.</param>
///<param name="UsableOnly">Show only listings the active character can equip.</param>
///<param name="Sort">Requested client sort.</param>
public readonly record struct MarketplaceSearchRequestMessage(
    int SearchId,
    int Page,
    string ItemName,
    string SellerName,
    MirProfile? Profile,
    ItemType? Type,
    ItemRarity? Rarity,
    bool UsableOnly,
    MarketplaceSortOrder Sort)
{
    public const int MaximumSearchLength = 80;

    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(SearchId);
        writer.WriteInt32(Page);
        writer.WriteString(ItemName);
        writer.WriteString(SellerName);
        // 255 is the "no filter" sentinel for profile, type and rarity, so an enum member with
        // value 255 can never be sent as a filter.
        writer.WriteByte(Profile.HasValue
            ? (byte)Profile.Value
            : (byte)255);
        writer.WriteByte(Type.HasValue
            ? (byte)Type.Value
            : (byte)255);
        writer.WriteByte(Rarity.HasValue
            ? (byte)Rarity.Value
            : (byte)255);
        // Only 0 or 1 is written, and Read rejects any other byte.
        writer.WriteByte((byte)(UsableOnly ? 1 : 0));
        writer.WriteByte((byte)Sort);
    }

    public static MarketplaceSearchRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var searchId = reader.ReadInt32();
        var page = reader.ReadInt32();
        // The item name may run to 320 characters on read, while the seller name is held to
        // MaximumSearchLength (80). Both limits apply before trimming, so surrounding spaces count
        // toward them.
        var itemName = reader.ReadString(320);
        var sellerName = reader.ReadString(MaximumSearchLength);
        var profileByte = reader.ReadByte();
        var typeByte = reader.ReadByte();
        var rarityByte = reader.ReadByte();
        var usableByte = reader.ReadByte();
        var sortByte = reader.ReadByte();
        // Trailing bytes are rejected before any field is checked, so a longer payload from a
        // mismatched layout fails here and is not half-accepted.
        reader.Complete();

        var profile = profileByte == 255
            ? (MirProfile?)null
            : (MirProfile)profileByte;
        var type = typeByte == 255
            ? (ItemType?)null
            : (ItemType)typeByte;
        var rarity = rarityByte == 255
            ? (ItemRarity?)null
            : (ItemRarity)rarityByte;
        // Every filter byte other than 255 must name a defined enum member, and searchId and page
        // must not be negative. Any failure rejects the whole request.
        if (searchId < 0 || page < 0 ||
            profile is not null && !Enum.IsDefined(typeof(MirProfile), profile) ||
            type is not null && !Enum.IsDefined(typeof(ItemType), type) ||
            rarity is not null && !Enum.IsDefined(typeof(ItemRarity), rarity) ||
            usableByte > 1 ||
            !Enum.IsDefined((MarketplaceSortOrder)sortByte))
            throw new InvalidDataException("The marketplace search request is invalid.");

        // Trimming happens only after validation, so a whitespace-only filter reaches callers as
        // an empty string.
        return new MarketplaceSearchRequestMessage(
            searchId, page, itemName.Trim(), sellerName.Trim(), profile, type,
            rarity, usableByte == 1, (MarketplaceSortOrder)sortByte);
    }
}

///<summary>One page of matching marketplace listings.</summary>
///<param name="SearchId">Echo of the request identifier.</param>
///<param name="Page">Echo of the requested page.</param>
///<param name="TotalListings">Total matching listings, independent of page size.</param>
///<param name="Listings">Up to 20 marketplace cards.</param>
public readonly record struct MarketplaceSearchResultMessage(
    int SearchId,
    int Page,
    int TotalListings,
    IReadOnlyList<MarketplaceListingSnapshot> Listings)
{
    public void Write(PacketWriter writer)
    {
        // This 20-card cap must stay equal to the limit passed to ReadListings in Read. Otherwise
        // a page that writes successfully would fail to read.
        if (Listings.Count > 20)
            throw new InvalidDataException("The marketplace search page is too large.");
        writer.WriteInt32(SearchId);
        writer.WriteInt32(Page);
        writer.WriteInt32(TotalListings);
        writer.WriteInt32(Listings.Count);
        foreach (var listing in Listings)
            listing.Write(writer);
    }

    public static MarketplaceSearchResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var searchId = reader.ReadInt32();
        var page = reader.ReadInt32();
        var total = reader.ReadInt32();
        var listings = MarketplaceAccountStateMessage.ReadListings(ref reader, 20);
        reader.Complete();
        // The total counts every match, so it can never be below this page's card count. For
        // example, 3 cards with a total of 2 is rejected, while 0 cards with a total of 0 is
        // accepted.
        if (searchId < 0 || page < 0 || total < listings.Length)
            throw new InvalidDataException("The marketplace search result is invalid.");
        return new MarketplaceSearchResultMessage(searchId, page, total, listings);
    }
}

///<summary>Requests that an item be offered for sale on the marketplace.</summary>
///<param name="ItemId">Item being listed.</param>
///<param name="Quantity">Number of items to list; must be positive.</param>
///<param name="UnitPrice">Gold cost for one item.</param>
public readonly record struct MarketplaceCreateListingMessage(long ItemId, int Quantity, long UnitPrice)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemId);
        writer.WriteInt32(Quantity);
        writer.WriteInt64(UnitPrice);
    }

    public static MarketplaceCreateListingMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Arguments are evaluated left to right, which matches the wire order ItemId, Quantity,
        // UnitPrice. Reordering the parameters would misread the payload.
        var message = new MarketplaceCreateListingMessage(
            reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt64());
        reader.Complete();
        // Zero and negative values are rejected for all three fields. No upper bound is checked
        // here.
        if (message.ItemId <= 0 || message.Quantity <= 0 || message.UnitPrice <= 0)
            throw new InvalidDataException("The marketplace listing request is invalid.");
        return message;
    }
}

///<summary>Requests the purchase of a marketplace listing.</summary>
///<param name="ListingId">Marketplace listing to purchase.</param>
///<param name="Quantity">Number of items to buy; must be positive.</param>
public readonly record struct MarketplaceBuyMessage(long ListingId, int Quantity)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ListingId);
        writer.WriteInt32(Quantity);
    }

    public static MarketplaceBuyMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Evaluation order follows the wire order: ListingId, then Quantity.
        var message = new MarketplaceBuyMessage(reader.ReadInt64(), reader.ReadInt32());
        reader.Complete();
        // A listing id of 0 or less is invalid, as is a quantity of 0 or less.
        if (message.ListingId <= 0 || message.Quantity <= 0)
            throw new InvalidDataException("The marketplace purchase request is invalid.");
        return message;
    }
}

///<summary>Withdraws a marketplace listing.</summary>
///<param name="ListingId">The listing to cancel.</param>
public readonly record struct MarketplaceCancelListingMessage(long ListingId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(ListingId);

    public static MarketplaceCancelListingMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var id = reader.ReadInt64();
        reader.Complete();
        // Only positive listing ids are accepted, matching the check on purchases.
        if (id <= 0)
            throw new InvalidDataException("The marketplace cancellation request is invalid.");
        return new MarketplaceCancelListingMessage(id);
    }
}
