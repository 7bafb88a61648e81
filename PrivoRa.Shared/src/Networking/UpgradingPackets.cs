/*
 * Serializes and parses two upgrading messages as fixed-order binary payloads. Each Write emits
 * fields in exactly the order its Read consumes them, so the two must change together. Read parses
 * the whole payload first, then range-checks the values and throws InvalidDataException on any
 * rejected field. The request adds a count-prefixed id batch and, only for ItemRefine, a trailing
 * refine selection.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct UpgradeRequestMessage(
    UpgradeOperation Operation,
    long ItemId = 0,
    int ExpectedLevel = 0,
    WeaponRefineType Bonus = WeaponRefineType.DC,
    int Ore = 0,
    int Fragments = 0,
    bool RefinerOre = false,
    int SourceGrade = 1,
    int Quantity = 1,
    IReadOnlyList<long>? ItemIds = null,
    ItemRefineSelection? ItemRefine = null)
{
    /// <summary>
    /// Writes nine scalar fields, then the id count and ids, then the selection when the operation
    /// is ItemRefine.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Operation);
        writer.WriteInt64(ItemId);
        writer.WriteInt32(ExpectedLevel);
        writer.WriteByte((byte)Bonus);
        writer.WriteInt32(Ore);
        writer.WriteInt32(Fragments);
        writer.WriteByte(RefinerOre ? (byte)1 : (byte)0);
        writer.WriteInt32(SourceGrade);
        writer.WriteInt32(Quantity);
        // A null list is written as count 0 with no entries, and Read turns count 0 back into
        // null.
        writer.WriteInt32(ItemIds?.Count ?? 0);
        foreach (var itemId in ItemIds ?? [])
            writer.WriteInt64(itemId);
        if (Operation == UpgradeOperation.ItemRefine)
        {
            // Throws rather than emit an ItemRefine payload without the fields Read expects; other
            // operations never write a selection even if one is set.
            var selected = ItemRefine ?? throw new InvalidDataException("Missing item refine selection.");
            writer.WriteInt64(selected.FirstCopyId);
            writer.WriteInt64(selected.SecondCopyId);
            writer.WriteByte((byte)selected.Bonus);
            writer.WriteInt64(selected.OreId);
        }
    }

    public static UpgradeRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var operation = (UpgradeOperation)reader.ReadByte();
        var itemId = reader.ReadInt64();
        var expectedLevel = reader.ReadInt32();
        var bonus = (WeaponRefineType)reader.ReadByte();
        var ore = reader.ReadInt32();
        var fragments = reader.ReadInt32();
        var refinerOre = reader.ReadByte();
        var sourceGrade = reader.ReadInt32();
        var quantity = reader.ReadInt32();
        var count = reader.ReadInt32();
        // Fragment needs 1 to 15 ids and every other operation exactly zero; Fragment with count 0
        // throws, as does any other operation with count 3.
        if (count < 0 || count > 15 ||
            (operation == UpgradeOperation.Fragment ? count == 0 : count != 0))
            throw new InvalidDataException("Invalid fragmentation batch size.");
        var itemIds = count == 0 ? null : new long[count];
        for (var i = 0; i < count; i++)
        {
            var value = reader.ReadInt64();
            // Each id must be positive and absent from the first i entries; for ids 7, 9, 7 the
            // third read finds 7 at index 0 and throws.
            if (value <= 0 || Array.IndexOf(itemIds!, value, 0, i) >= 0)
                throw new InvalidDataException("Invalid fragmentation item.");
            itemIds![i] = value;
        }
        // Constructor arguments evaluate left to right, so both copy ids, the bonus byte and the
        // ore id come off in wire order.
        ItemRefineSelection? itemRefine = operation != UpgradeOperation.ItemRefine
            ? null
            : new ItemRefineSelection(
                reader.ReadInt64(),
                reader.ReadInt64(),
                (ItemRefineType)reader.ReadByte(),
                reader.ReadInt64());
        reader.Complete();
        // Ranges are checked only after the whole payload is read: ids, level, ore and fragments
        // non-negative, refiner ore 0 or 1, source grade 1 to 4, quantity 1 to 85899345, both enum
        // bytes defined.
        if (!Enum.IsDefined(operation) || itemId < 0 || expectedLevel < 0 ||
            !Enum.IsDefined(bonus) || ore < 0 || fragments < 0 || refinerOre > 1 ||
            sourceGrade is < 1 or > 4 || quantity is < 1 or > 85899345)
            throw new InvalidDataException("Invalid upgrading request.");
        // Only a present selection is checked, against the parsed item id.
        if (itemRefine is { } selection && !selection.IsValid(itemId))
            throw new InvalidDataException("Invalid item refine selection.");
        return new UpgradeRequestMessage(operation, itemId, expectedLevel, bonus,
            ore, fragments, refinerOre != 0, sourceGrade, quantity, itemIds, itemRefine);
    }
}

public readonly record struct UpgradingStateMessage(
    long PointsTenths,
    long Gold,
    string Result)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(PointsTenths);
        writer.WriteInt64(Gold);
        writer.WriteString(Result);
    }

    public static UpgradingStateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Points, gold and then the string are read in wire order, with 512 passed as the string
        // limit.
        var value = new UpgradingStateMessage(reader.ReadInt64(), reader.ReadInt64(), reader.ReadString(512));
        reader.Complete();
        // Negative points or gold are rejected; Result gets no further check here.
        if (value.PointsTenths < 0 || value.Gold < 0)
            throw new InvalidDataException("Invalid upgrading balance.");
        return value;
    }
}
