/*
 * Defines fixed-layout network messages for moving, locking and using items, and for safe-zone
 * access and geometry. Each message's Write sends its fields through a PacketWriter in declaration
 * order. Its static Read parses a payload with a PacketReader in that same order, so the two
 * methods must change together. Read rejects malformed values with InvalidDataException instead of
 * returning a partial message. Booleans travel as a single byte that must be 0 or 1.
 */
using System.Buffers;

namespace PrivoRa.Shared.Networking;

public readonly record struct ItemMoveRequestMessage(
    long ItemId,
    ItemOwnerType DestinationOwnerType,
    int DestinationSlot)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemId);
        writer.WriteByte((byte)DestinationOwnerType);
        writer.WriteInt32(DestinationSlot);
    }

    public static ItemMoveRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new ItemMoveRequestMessage(
            reader.ReadInt64(),
            (ItemOwnerType)reader.ReadByte(),
            reader.ReadInt32());
        reader.Complete();

        // Only the six listed owner types are accepted, and any other byte value fails. Slot 0 is
        // valid, while negative slots are rejected, as is any item id of 0 or below.
        if (message.ItemId <= 0 ||
            message.DestinationOwnerType is not (
                ItemOwnerType.CharacterInventory or
                ItemOwnerType.CharacterEquipment or
                ItemOwnerType.AccountStorage or
                ItemOwnerType.GuildStorage or
                ItemOwnerType.CompanionBag or
                ItemOwnerType.CompanionEquipment) ||
            message.DestinationSlot < 0)
        {
            throw new InvalidDataException("The item-move request is invalid.");
        }

        return message;
    }
}

public readonly record struct SafeZoneAccessMessage(bool CanUseServices)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte(CanUseServices ? (byte)1 : (byte)0);
    }

    public static SafeZoneAccessMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var value = reader.ReadByte();
        reader.Complete();
        // Rejecting byte values 2 to 255 keeps the field a strict boolean, so writing the parsed
        // message back produces the same byte.
        if (value > 1)
        {
            throw new InvalidDataException("The safe-zone access value is invalid.");
        }
        return new SafeZoneAccessMessage(value != 0);
    }
}

public readonly record struct ItemLockChangeMessage(long ItemId, bool IsLocked)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemId);
        writer.WriteByte(IsLocked ? (byte)1 : (byte)0);
    }

    public static ItemLockChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var itemId = reader.ReadInt64();
        var locked = reader.ReadByte();
        reader.Complete();
        // Both checks run together after Complete. A locked byte of 2 fails just as an item id of
        // 0 does.
        if (itemId <= 0 || locked > 1)
        {
            throw new InvalidDataException("The item-lock change is invalid.");
        }
        return new ItemLockChangeMessage(itemId, locked != 0);
    }
}

public readonly record struct SafeZoneArea(int X, int Y, int Size);

public readonly record struct SafeZoneGeometryMessage(
    long MapId,
    IReadOnlyList<SafeZoneArea> Areas)
{
    private const int MaximumAreaCount = 4096;

    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(MapId);
        // The count goes before the areas so that Read can size its array before reading any area.
        writer.WriteInt32(Areas.Count);
        foreach (var area in Areas)
        {
            writer.WriteInt32(area.X);
            writer.WriteInt32(area.Y);
            writer.WriteInt32(area.Size);
        }
    }

    public static SafeZoneGeometryMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var mapId = reader.ReadInt64();
        var count = reader.ReadInt32();
        // The header is checked before the array is allocated, so the count caps the allocation at
        // 4096 areas. A map id of 0 is accepted only with no areas: map 0 with count 0 passes, but
        // map 0 with count 3 fails.
        if (mapId < 0 || count is < 0 or > MaximumAreaCount ||
            (mapId == 0 && count != 0))
        {
            throw new InvalidDataException("The safe-zone geometry header is invalid.");
        }
        var areas = new SafeZoneArea[count];
        for (var index = 0; index < areas.Length; index++)
        {
            areas[index] = new SafeZoneArea(
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            // Each area is checked as soon as it is read, so a bad entry stops parsing before
            // later areas are read. A Size of 0 passes.
            if (areas[index].X < 0 || areas[index].Y < 0 || areas[index].Size < 0)
            {
                throw new InvalidDataException("A safe-zone area is invalid.");
            }
        }
        // Complete runs after the loop here because the area fields have to be read first.
        reader.Complete();
        return new SafeZoneGeometryMessage(mapId, areas);
    }
}

public readonly record struct ItemMoveResultMessage(ItemMoveResult Result)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteByte((byte)Result);
    }

    public static ItemMoveResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var result = reader.ReadByte();
        reader.Complete();
        // The byte is cast to ItemMoveResult and kept only if it names a defined member.
        if (!Enum.IsDefined((ItemMoveResult)result))
        {
            throw new InvalidDataException("The item-move result is invalid.");
        }
        return new ItemMoveResultMessage((ItemMoveResult)result);
    }
}

/// <summary>
/// The defaults let a caller build a plain use request from ItemId alone, but Read still expects
/// every field to be present in the payload.
/// </summary>
public readonly record struct ItemUseRequestMessage(
    long ItemId,
    string Name = "",
    int Hair = 0,
    int Colour = 0,
    long TargetItemId = 0)
{
    private const int MaximumNameLength = 20;

    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemId);
        writer.WriteString(Name);
        writer.WriteInt32(Hair);
        writer.WriteInt32(Colour);
        writer.WriteInt64(TargetItemId);
    }

    public static ItemUseRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var itemId = reader.ReadInt64();
        // The name is read with the 20 limit passed to the reader.
        var name = reader.ReadString(MaximumNameLength);
        var hair = reader.ReadInt32();
        var colour = reader.ReadInt32();
        var targetItemId = reader.ReadInt64();
        reader.Complete();
        // A TargetItemId of 0 passes, matching the default, while negative target ids fail. ItemId
        // must be positive, and Hair must not be negative.
        if (itemId <= 0 || hair < 0 || targetItemId < 0)
        {
            throw new InvalidDataException("The item-use request is invalid.");
        }
        return new ItemUseRequestMessage(itemId, name, hair, colour, targetItemId);
    }
}
