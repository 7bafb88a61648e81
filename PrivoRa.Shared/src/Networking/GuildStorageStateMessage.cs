/*
 * Sends the full contents of guild storage, up to 80 items, as a 32-bit count followed by each
 * item's fields in a fixed order. This order includes two stat blocks handled by
 * SystemSnapshotMessage and an ItemProgress block. Read must consume the fields in exactly that
 * order, check each item as it goes, and run Complete only after the last item.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct GuildStorageStateMessage(IReadOnlyList<StorageItemSnapshot> Items)
{
    public void Write(PacketWriter writer)
    {
        // Write keeps the same 80-item cap that Read checks, so the count it writes passes Read's
        // range test.
        if (Items.Count > 80) throw new InvalidDataException("The guild storage exceeds its boundary limit.");

        writer.WriteInt32(Items.Count);
        foreach (var item in Items)
        {
            writer.WriteInt64(item.Id);
            writer.WriteInt64(item.ItemDefinitionId);
            writer.WriteInt32(item.Slot);
            writer.WriteInt32(item.Amount);
            writer.WriteInt32(item.CurrentDurability);
            writer.WriteInt32(item.Colour);
            SystemSnapshotMessage.WriteStats(writer, item.AddedStats);
            SystemSnapshotMessage.WriteStats(writer, item.EnhancementStats);
            // The lock flag is sent as one byte, 1 or 0, matching the strict decode in
            // ReadBoolean.
            writer.WriteByte(item.IsLocked ? (byte)1 : (byte)0);
            item.Progress.Write(writer);
        }
    }

    public static GuildStorageStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var count = reader.ReadInt32();
        if (count is < 0 or > 80) throw new InvalidDataException("The guild storage count is invalid.");

        var items = new StorageItemSnapshot[count];
        // Both sets reject repeats, so a duplicated item id or two items in one slot fails the
        // whole message.
        var identifiers = new HashSet<long>();
        var slots = new HashSet<int>();
        for (var index = 0; index < items.Length; index++)
        {
            // C# evaluates arguments left to right, so the argument order here is the wire order
            // and must follow Write.
            var item = new StorageItemSnapshot(reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), SystemSnapshotMessage.ReadStats(ref reader), SystemSnapshotMessage.ReadStats(ref reader), ReadBoolean(ref reader), ItemProgress.Read(ref reader));
            // Slots must fall from 0 to 79. A stack with an amount of 0 fails, while a durability
            // of 0 passes.
            if (item.Id <= 0 || item.ItemDefinitionId <= 0 || item.Slot is < 0 or >= 80 || item.Amount <= 0 || item.CurrentDurability < 0 || !identifiers.Add(item.Id) || !slots.Add(item.Slot))
            {
                throw new InvalidDataException("The guild storage contains an invalid item.");
            }

            items[index] = item;
        }

        reader.Complete();
        return new GuildStorageStateMessage(items);
    }

    /// <summary>
    /// Any byte other than 0 or 1 throws rather than being treated as true.
    /// </summary>
    private static bool ReadBoolean(ref PacketReader reader) => reader.ReadByte() switch
    {
        0 => false,
        1 => true,
        _ => throw new InvalidDataException("The guild storage contains an invalid Boolean value."),
    };
}
