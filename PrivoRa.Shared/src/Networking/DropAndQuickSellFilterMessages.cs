/*
 * Defines request messages that act on account filters: deleting, renaming or changing an item in
 * a drop filter, and selecting, creating, deleting, renaming or changing an item in a Quick Sell
 * filter. Each is a record struct that serializes itself. Write emits its fields through a
 * PacketWriter, and the matching static Read decodes a payload with a PacketReader in the same
 * field order, calls Complete on the reader, then checks the values and throws
 * InvalidDataException when any is out of range. Both sides must therefore agree on layout: ids as
 * Int64, rule or mode as one byte, and names as strings read back with a limit of 40.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>Identifies the account-local filter that may be deleted.</summary>
public readonly record struct DropFilterDeleteMessage(long FilterId)
{
    /// <summary>
    /// The payload is just the 64-bit id, and Read rejects zero or negative ids, so writing
    /// FilterId 0 produces a message the receiver refuses.
    /// </summary>
    public void Write(PacketWriter writer) => writer.WriteInt64(FilterId);

    public static DropFilterDeleteMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new DropFilterDeleteMessage(reader.ReadInt64());
        reader.Complete();
        if (message.FilterId <= 0) throw new InvalidDataException("The deleted drop filter is invalid.");
        return message;
    }
}

/// <summary>Renames the selected account-local drop filter.</summary>
public readonly record struct DropFilterRenameMessage(long FilterId, string Name)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(FilterId);
        writer.WriteString(Name);
    }

    public static DropFilterRenameMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Arguments are evaluated left to right, so the id is consumed before the name, which
        // matches the order Write uses.
        var message = new DropFilterRenameMessage(reader.ReadInt64(), reader.ReadString(40));
        reader.Complete();
        // A name made only of spaces fails IsNullOrWhiteSpace just as an empty one does, so
        // renaming to "   " throws.
        if (message.FilterId <= 0 || string.IsNullOrWhiteSpace(message.Name))
            throw new InvalidDataException("The renamed drop filter is invalid.");
        return message;
    }
}

/// <summary>Changes one catalog item's drop handling within the selected account-local filter.</summary>
public readonly record struct DropFilterChangeMessage(
    long FilterId,
    long ItemId,
    DropFilterRule Rule)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(FilterId);
        writer.WriteInt64(ItemId);
        writer.WriteByte((byte)Rule);
    }

    public static DropFilterChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // The rule byte is cast without a range check here; the IsDefined test below is what
        // rejects a byte that names no DropFilterRule member.
        var message = new DropFilterChangeMessage(reader.ReadInt64(), reader.ReadInt64(), (DropFilterRule)reader.ReadByte());
        reader.Complete();
        // For example, ids 3 and 12 with a defined rule pass, while ItemId 0 or a byte matching no
        // enum member throws.
        if (message.FilterId <= 0 || message.ItemId <= 0 || !Enum.IsDefined(message.Rule))
            throw new InvalidDataException("The drop-filter change is invalid.");
        return message;
    }
}

/// <summary>Selects one of the account's Quick Sell filters.</summary>
public readonly record struct QuickSellFilterSelectMessage(long FilterId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(FilterId);

    public static QuickSellFilterSelectMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new QuickSellFilterSelectMessage(reader.ReadInt64());
        reader.Complete();
        if (message.FilterId <= 0) throw new InvalidDataException("The selected Quick Sell filter is invalid.");
        return message;
    }
}

/// <summary>Creates an account-local Quick Sell filter, optionally copying its current settings.</summary>
public readonly record struct QuickSellFilterCreateMessage(string Name, long SourceFilterId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteInt64(SourceFilterId);
    }

    public static QuickSellFilterCreateMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // Unlike the rename messages, the name comes before the id here, so Create and Rename
        // payloads are not interchangeable even though both carry a string and an Int64.
        var message = new QuickSellFilterCreateMessage(reader.ReadString(40), reader.ReadInt64());
        reader.Complete();
        // A SourceFilterId of zero is accepted, whereas every other filter id in these messages
        // must be positive; only negative values are refused here.
        if (string.IsNullOrWhiteSpace(message.Name) || message.SourceFilterId < 0)
            throw new InvalidDataException("The new Quick Sell filter is invalid.");
        return message;
    }
}

/// <summary>Identifies the account-local Quick Sell filter that may be deleted.</summary>
public readonly record struct QuickSellFilterDeleteMessage(long FilterId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(FilterId);

    public static QuickSellFilterDeleteMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new QuickSellFilterDeleteMessage(reader.ReadInt64());
        reader.Complete();
        if (message.FilterId <= 0) throw new InvalidDataException("The deleted Quick Sell filter is invalid.");
        return message;
    }
}

/// <summary>Renames an account-local Quick Sell filter.</summary>
public readonly record struct QuickSellFilterRenameMessage(long FilterId, string Name)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(FilterId);
        writer.WriteString(Name);
    }

    public static QuickSellFilterRenameMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new QuickSellFilterRenameMessage(reader.ReadInt64(), reader.ReadString(40));
        reader.Complete();
        if (message.FilterId <= 0 || string.IsNullOrWhiteSpace(message.Name))
            throw new InvalidDataException("The renamed Quick Sell filter is invalid.");
        return message;
    }
}

/// <summary>Changes one catalog item's Quick Sell behavior within a filter.</summary>
public readonly record struct QuickSellFilterChangeMessage(
    long FilterId,
    long ItemId,
    QuickSellMode Mode)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(FilterId);
        writer.WriteInt64(ItemId);
        writer.WriteByte((byte)Mode);
    }

    public static QuickSellFilterChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // This uses the same layout as DropFilterChangeMessage, two Int64 ids followed by one
        // byte, but the byte is decoded as QuickSellMode.
        var message = new QuickSellFilterChangeMessage(reader.ReadInt64(), reader.ReadInt64(), (QuickSellMode)reader.ReadByte());
        reader.Complete();
        // A mode byte outside the defined QuickSellMode values, or a non-positive filter or item
        // id, throws instead of returning a message.
        if (message.FilterId <= 0 || message.ItemId <= 0 || !Enum.IsDefined(message.Mode))
            throw new InvalidDataException("The Quick Sell filter change is invalid.");
        return message;
    }
}
