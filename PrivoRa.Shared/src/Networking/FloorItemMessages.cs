/*
 * Floor-item messages cover an item spawning on the floor, a request to pick one up and its
 * result, and a request to drop an item and its result. Each record's Write emits its fields in
 * declaration order, and its static Read parses them back in the same order, calls Complete on the
 * reader, then validates. Read throws InvalidDataException for ids or amounts at or below zero,
 * negative coordinates, and enum bytes that name no member. Write performs none of these checks.
 */
using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct FloorItemSpawnMessage(
    long ObjectId,
    long ItemDefinitionId,
    int Amount,
    int X,
    int Y,
    bool IsPlayerDrop)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt64(ItemDefinitionId);
        writer.WriteInt32(Amount);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        // The flag goes out as a single byte: 1 for true, 0 for false.
        writer.WriteByte((byte)(IsPlayerDrop ? 1 : 0));
    }

    public static FloorItemSpawnMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long objectId = reader.ReadInt64();
        long itemDefinitionId = reader.ReadInt64();
        int amount = reader.ReadInt32();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        // This is kept as the raw byte rather than converted at once, so a value above 1 can be
        // rejected below instead of being read as true.
        byte ownership = reader.ReadByte();
        reader.Complete();
        FloorItemSpawnMessage message = new(
            objectId,
            itemDefinitionId,
            amount,
            x,
            y,
            ownership != 0);
        // Zero is allowed for X and Y but not for the ids or the amount; for example, X = 0
        // passes, Y = -1 throws, and an ownership byte of 2 throws.
        if (message.ObjectId <= 0 ||
            message.ItemDefinitionId <= 0 ||
            message.Amount <= 0 ||
            message.X < 0 ||
            message.Y < 0 ||
            ownership > 1)
            throw new InvalidDataException("The floor-item spawn is invalid.");
        return message;
    }
}

public readonly record struct FloorItemPickupRequestMessage(long ObjectId)
{
    public void Write(PacketWriter writer) => writer.WriteInt64(ObjectId);

    public static FloorItemPickupRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long objectId = reader.ReadInt64();
        reader.Complete();
        if (objectId <= 0)
            throw new InvalidDataException("The floor-item pickup request is invalid.");
        return new FloorItemPickupRequestMessage(objectId);
    }
}

public readonly record struct FloorItemPickupResultMessage(
    long ObjectId,
    FloorItemPickupResult Result)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteByte((byte)Result);
    }

    public static FloorItemPickupResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // The arguments are evaluated left to right, so the id is read before the result byte,
        // matching Write.
        FloorItemPickupResultMessage message = new(
            reader.ReadInt64(),
            (FloorItemPickupResult)reader.ReadByte());
        reader.Complete();
        // Enum.IsDefined fails for any byte that is not the value of a named FloorItemPickupResult
        // member.
        if (message.ObjectId <= 0 || !Enum.IsDefined(message.Result))
            throw new InvalidDataException("The floor-item pickup result is invalid.");
        return message;
    }
}

public readonly record struct ItemDropRequestMessage(long ItemId, int Amount)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemId);
        writer.WriteInt32(Amount);
    }

    public static ItemDropRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // Item id and amount are read in the order Write emits them, and both must be positive.
        ItemDropRequestMessage message = new(reader.ReadInt64(), reader.ReadInt32());
        reader.Complete();
        if (message.ItemId <= 0 || message.Amount <= 0)
            throw new InvalidDataException("The item-drop request is invalid.");
        return message;
    }
}

public readonly record struct ItemDropResultMessage(ItemDropResult Result)
{
    public void Write(PacketWriter writer) => writer.WriteByte((byte)Result);

    public static ItemDropResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte result = reader.ReadByte();
        reader.Complete();
        // The byte is cast only for this check; a value with no named ItemDropResult member throws
        // before any message is built.
        if (!Enum.IsDefined((ItemDropResult)result))
            throw new InvalidDataException("The item-drop result is invalid.");
        return new ItemDropResultMessage((ItemDropResult)result);
    }
}
