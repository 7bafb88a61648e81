/*
 * Defines the wire format for Belt shortcut messages: a server snapshot of ten item definition ids
 * for a profile, a client request to replace those ten ids, a one-byte configure result, and a
 * request to use one slot. The snapshot and the configure request share WriteDefinitions and
 * ReadDefinitions, so both put the same ten 64-bit values on the wire. No count prefix is written,
 * so both sides rely on the fixed length of ten. Enum and slot checks run after the reader is
 * finished.
 */
namespace PrivoRa.Shared.Networking;

/// <summary>Authoritative ten-slot Belt assignment snapshot.</summary>
public readonly record struct BeltShortcutSnapshotMessage(
    MirProfile Profile,
    IReadOnlyList<long> ItemDefinitionIds)
{
    public void Write(PacketWriter writer)
    {
        // The profile byte precedes the ten definitions, and Read follows the same order.
        writer.WriteByte((byte)Profile);
        WriteDefinitions(writer, ItemDefinitionIds);
    }

    public static BeltShortcutSnapshotMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var profile = reader.ReadByte();
        var definitions = ReadDefinitions(ref reader);
        reader.Complete();
        // The profile is validated after the definitions are read, so a malformed definition
        // throws before a bad profile is reported.
        if (!Enum.IsDefined(typeof(MirProfile), (MirProfile)profile))
        {
            throw new InvalidDataException("The belt-shortcut profile is invalid.");
        }

        return new BeltShortcutSnapshotMessage((MirProfile)profile, definitions);
    }

    internal static void WriteDefinitions(PacketWriter writer, IReadOnlyList<long> definitions)
    {
        // Writing throws unless there are exactly ten entries and none is negative. Zero passes
        // this check.
        if (definitions.Count != 10 || definitions.Any(value => value < 0))
        {
            throw new InvalidDataException("The belt-shortcut definitions are invalid.");
        }

        foreach (var definition in definitions) writer.WriteInt64(definition);
    }

    /// <summary>
    /// Always returns a new array of ten. The first negative value throws immediately and leaves
    /// any remaining entries unread.
    /// </summary>
    internal static long[] ReadDefinitions(ref PacketReader reader)
    {
        var result = new long[10];
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = reader.ReadInt64();
            if (result[index] < 0) throw new InvalidDataException("The belt-shortcut definition is invalid.");
        }

        return result;
    }
}

/// <summary>Client request to replace the active profile's ten-slot Belt assignments.</summary>
public readonly record struct BeltShortcutConfigureMessage(IReadOnlyList<long> ItemDefinitionIds)
{
    /// <summary>
    /// Unlike the snapshot, this request has no profile byte, so its payload is the ten ids alone.
    /// </summary>
    public void Write(PacketWriter writer) => BeltShortcutSnapshotMessage.WriteDefinitions(
        writer, ItemDefinitionIds);

    public static BeltShortcutConfigureMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var definitions = BeltShortcutSnapshotMessage.ReadDefinitions(ref reader);
        reader.Complete();
        return new BeltShortcutConfigureMessage(definitions);
    }
}

/// <summary>Result of a client request to configure Belt assignments.</summary>
public readonly record struct BeltShortcutConfigureResultMessage(
    BeltShortcutConfigureResult Result)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

    public static BeltShortcutConfigureResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var result = reader.ReadByte();
        reader.Complete();
        // Any byte that is not a declared BeltShortcutConfigureResult value is rejected.
        if (!Enum.IsDefined(typeof(BeltShortcutConfigureResult), (BeltShortcutConfigureResult)result))
        {
            throw new InvalidDataException("The belt-shortcut result is invalid.");
        }

        return new BeltShortcutConfigureResultMessage((BeltShortcutConfigureResult)result);
    }
}

/// <summary>Client request to use an occupied ten-slot Belt shortcut.</summary>
public readonly record struct BeltUseRequestMessage(int Slot)
{
    /// <summary>
    /// The checked cast throws OverflowException for a slot outside 0 to 255, for example 300.
    /// Write does not apply BeltShortcutRules, so an out-of-rule slot inside that range is caught
    /// only when the message is read.
    /// </summary>
    public void Write(PacketWriter writer) => writer.WriteByte(checked((byte)Slot));

    public static BeltUseRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var slot = reader.ReadByte();
        reader.Complete();
        if (!BeltShortcutRules.IsValidSlot(slot))
        {
            throw new InvalidDataException("The belt shortcut slot is invalid.");
        }

        return new BeltUseRequestMessage(slot);
    }
}
