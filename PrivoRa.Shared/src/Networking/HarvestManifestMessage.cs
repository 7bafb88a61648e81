namespace PrivoRa.Shared.Networking;

using System.Diagnostics.CodeAnalysis;
using System.IO;

/// <summary>Describes one item instance contained in a carcass.</summary>
/// <param name="ItemDefinitionId">The item definition identifier.</param>
/// <param name="Amount">The stack amount.</param>
/// <param name="CurrentDurability">The item's current durability.</param>
/// <param name="Colour">The item's colour.</param>
/// <param name="AddedStats">The stats added to the item instance.</param>
public readonly record struct HarvestManifestItem(long ItemDefinitionId, int Amount, int CurrentDurability, int Colour, Stats AddedStats);

/// <summary>Authoritatively reveals the aggregate contents of a carcass for its own client presentation.</summary>
/// <param name="ObjectId">The captured carcass identifier.</param>
/// <param name="ActionsRemaining">The number of completed hits remaining before the shell clears.</param>
/// <param name="Items">The item instances and allocated metals contributed by the monster.</param>
public readonly record struct HarvestManifestMessage(long ObjectId, int ActionsRemaining, IReadOnlyList<HarvestManifestItem> Items)
{
    /// <summary>
    /// Caps the count declared by the header, so a hostile count cannot force a huge array
    /// allocation before any item bytes are read.
    /// </summary>
    private const int MaximumItemCount = 4096;

    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(this.ObjectId);
        writer.WriteInt32(this.ActionsRemaining);
        // The count precedes the items so Read can size its array up front; each item is followed
        // by its stats block in the format that WriteStats emits.
        writer.WriteInt32(this.Items.Count);

        foreach (HarvestManifestItem item in this.Items)
        {
            writer.WriteInt64(item.ItemDefinitionId);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
        }
    }

    public static HarvestManifestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long objectId = reader.ReadInt64();
        int actionsRemaining = reader.ReadInt32();
        int itemCount = reader.ReadInt32();
        // The header is checked before allocating, so an out-of-range count fails without
        // reserving memory; actions remaining must lie between 0 and 3 inclusive.
        if (objectId <= 0 || actionsRemaining is < 0 or > 3 || itemCount is < 0 or > MaximumItemCount)
        {
            throw new InvalidDataException("The harvest manifest header is invalid.");
        }

        HarvestManifestItem[] items = new HarvestManifestItem[itemCount];
        for (int index = 0; index < itemCount; index++)
        {
            // The arguments are evaluated left to right, which keeps the reads in wire order: id,
            // amount, durability, colour, then stats.
            HarvestManifestItem item = new(reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), SystemSnapshotMessage.ReadStats(ref reader));
            // Colour and added stats are not range-checked here; only the id and amount must be
            // positive, and durability only non-negative.
            if (item.ItemDefinitionId <= 0 || item.Amount <= 0 || item.CurrentDurability < 0)
            {
                throw new InvalidDataException("The harvest manifest contains an invalid item.");
            }

            items[index] = item;
        }

        // Complete runs after every item has been read, so trailing bytes beyond the declared
        // count fail the whole message.
        reader.Complete();
        return new HarvestManifestMessage(objectId, actionsRemaining, items);
    }
}
