/*
 * Defines an open request with no fields and an account-state message holding a policy followed by
 * a counted list of listing snapshots. Both Read methods end with reader.Complete. The policy and
 * listing helpers are internal, take the reader by ref, and let the caller set the listing cap.
 */
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct MarketplaceOpenMessage
{
    public void Write(PacketWriter writer)
    {
    }

    /// <summary>
    /// No fields are read before Complete, and the result is always the default instance.
    /// </summary>
    public static MarketplaceOpenMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        reader.Complete();
        return default;
    }
}

public readonly record struct MarketplaceAccountStateMessage(MarketplacePolicy Policy, IReadOnlyList<MarketplaceListingSnapshot> Listings)
{
    public const int MaximumListings = 100;

    public void Write(PacketWriter writer)
    {
        // Both checks run before any byte is written, so an invalid policy or 101 listings throws
        // without a partial message in the writer.
        if (!Policy.IsValid || Listings.Count > MaximumListings)
        {
            throw new InvalidDataException("The marketplace account state exceeds its boundary limits.");
        }
        WritePolicy(writer, Policy);
        writer.WriteInt32(Listings.Count);
        foreach (MarketplaceListingSnapshot listing in Listings)
        {
            listing.Write(writer);
        }
    }

    public static MarketplaceAccountStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // The policy is judged only after the listings are read, so a bad listing section throws
        // first.
        MarketplacePolicy policy = ReadPolicy(ref reader);
        MarketplaceListingSnapshot[] listings = ReadListings(ref reader, MaximumListings);
        if (!policy.IsValid)
        {
            throw new InvalidDataException("The marketplace account state is invalid.");
        }
        reader.Complete();
        return new(policy, listings);
    }

    internal static void WritePolicy(PacketWriter writer, MarketplacePolicy policy)
    {
        // This field order must match the argument order in ReadPolicy.
        writer.WriteInt64(policy.ListingFee);
        writer.WriteInt32(policy.TaxBasisPoints);
        writer.WriteInt32(policy.DurationDays);
        writer.WriteInt32(policy.ListingLimit);
        writer.WriteInt64(policy.MinimumUnitPrice);
        writer.WriteInt64(policy.MaximumUnitPrice);
        writer.WriteInt32(policy.ActivityRetentionDays);
    }

    internal static MarketplacePolicy ReadPolicy(ref PacketReader reader)
    {
        return new(reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt64(), reader.ReadInt64(),
            reader.ReadInt32());
    }

    internal static MarketplaceListingSnapshot[] ReadListings(ref PacketReader reader, int maximum)
    {
        int count = reader.ReadInt32();
        // The count is bounded before the array is allocated, so a negative count or 101 against a
        // cap of 100 throws instead of allocating.
        if (count < 0 || count > maximum)
        {
            throw new InvalidDataException("The marketplace listing count is invalid.");
        }
        MarketplaceListingSnapshot[] listings = new MarketplaceListingSnapshot[count];
        HashSet<long> identities = [];
        for (int index = 0; index < listings.Length; index++)
        {
            listings[index] = MarketplaceListingSnapshot.Read(ref reader);
            // Add returns false for a ListingId already seen, so two listings with id 7 reject the
            // whole list.
            if (!identities.Add(listings[index].ListingId))
            {
                throw new InvalidDataException("The marketplace listings contain duplicate identities.");
            }
        }
        return listings;
    }
}
