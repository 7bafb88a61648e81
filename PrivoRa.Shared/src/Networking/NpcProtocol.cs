/*
 * Defines the NPC network messages as record structs. Each has a Write that puts its fields into a
 * PacketWriter and a static Read that takes them back out of a payload with a PacketReader in the
 * same order, so both sides must keep the same field order and types. Every Read calls Complete on
 * the reader and throws InvalidDataException when a decoded value breaks that message's rules,
 * such as an id that is zero or negative, or a blank name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PrivoRa.Shared.Networking;

public readonly record struct NpcBuyBackPurchaseMessage(long ItemId, int Amount)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ItemId);
        writer.WriteInt32(Amount);
    }

    public static NpcBuyBackPurchaseMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new NpcBuyBackPurchaseMessage(reader.ReadInt64(), reader.ReadInt32());
        // Both values must be positive. This check runs before Complete, unlike the other
        // messages, so a bad id or amount is reported even if the payload has extra bytes after
        // it.
        if (message.ItemId <= 0 || message.Amount <= 0)
        {
            throw new InvalidDataException("The NPC buyback request is invalid.");
        }

        reader.Complete();
        return message;
    }
}

public readonly record struct NpcSpawnMessage(
    long ObjectId,
    long PlacementId,
    NpcService Service,
    int Image,
    int X,
    int Y,
    string Name)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteInt64(PlacementId);
        writer.WriteByte((byte)Service);
        writer.WriteInt32(Image);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteString(Name);
    }

    public static NpcSpawnMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new NpcSpawnMessage(
            reader.ReadInt64(),
            reader.ReadInt64(),
            (NpcService)reader.ReadByte(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadString(100));
        reader.Complete();
        // Image, X and Y may be zero but not negative. Both ids must be positive, and the name
        // must contain something other than whitespace.
        if (message.ObjectId <= 0 || message.PlacementId <= 0 || !Enum.IsDefined(message.Service) ||
            message.Image < 0 || message.X < 0 || message.Y < 0 || string.IsNullOrWhiteSpace(message.Name))
        {
            throw new InvalidDataException("The NPC spawn is invalid.");
        }
        return message;
    }
}

public readonly record struct NpcNameChangedMessage(long ObjectId, string Name)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteString(Name);
    }

    public static NpcNameChangedMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new NpcNameChangedMessage(reader.ReadInt64(), reader.ReadString(100));
        reader.Complete();
        if (message.ObjectId <= 0 || string.IsNullOrWhiteSpace(message.Name))
        {
            throw new InvalidDataException("The NPC name change is invalid.");
        }
        return message;
    }
}

public readonly record struct NpcInteractMessage(long ObjectId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
    }

    public static NpcInteractMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new NpcInteractMessage(reader.ReadInt64());
        reader.Complete();
        if (message.ObjectId <= 0)
        {
            throw new InvalidDataException("The NPC interaction request is invalid.");
        }
        return message;
    }
}

public readonly record struct NpcButtonMessage(int ButtonId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(ButtonId);
    }

    public static NpcButtonMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new NpcButtonMessage(reader.ReadInt32());
        reader.Complete();
        // Only positive ids are accepted. This matches NpcPageMessage, where a segment with a
        // positive ButtonId is a button and zero means plain text.
        if (message.ButtonId <= 0)
        {
            throw new InvalidDataException("The NPC button request is invalid.");
        }
        return message;
    }
}

public readonly record struct NpcPageSegment(string Text, int ButtonId)
{
    /// <summary>
    /// A ButtonId of zero marks plain text. NpcPageMessage.Read rejects negative ids, so a button
    /// segment always carries a positive id.
    /// </summary>
    public bool IsButton => ButtonId != 0;
}

public readonly record struct NpcPageMessage(
    long ObjectId,
    string Name,
    IReadOnlyList<NpcPageSegment> Segments)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(ObjectId);
        writer.WriteString(Name);
        // The count is written as a prefix with no checks. Read only accepts 1 to 512 segments, so
        // writing an empty list or more than 512 segments produces a payload that Read will
        // reject.
        writer.WriteInt32(Segments.Count);
        foreach (var segment in Segments)
        {
            writer.WriteString(segment.Text);
            writer.WriteInt32(segment.ButtonId);
        }
    }

    public static NpcPageMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var objectId = reader.ReadInt64();
        var name = reader.ReadString(100);
        var count = reader.ReadInt32();
        if (count is < 1 or > 512)
        {
            throw new InvalidDataException("The NPC page segment count is invalid.");
        }

        var segments = new NpcPageSegment[count];
        // Tracks button ids already seen so that each button id on a page is unique. Text segments
        // with id zero are never added to the set, so a page can have any number of them.
        var buttons = new HashSet<int>();
        for (var index = 0; index < count; index++)
        {
            segments[index] = new NpcPageSegment(reader.ReadString(8192), reader.ReadInt32());
            // Because && binds tighter than ||, the duplicate check only runs for nonzero ids. For
            // example, the segments ("Hi",0), ("Buy",3), ("Sell",3) throw when the second 3 fails
            // to be added to the set.
            if (segments[index].Text.Length == 0 || segments[index].ButtonId < 0 ||
                segments[index].ButtonId != 0 && !buttons.Add(segments[index].ButtonId))
            {
                throw new InvalidDataException("The NPC page segment is invalid.");
            }
        }
        reader.Complete();
        // The object id and name are read first but only checked after all segments are parsed and
        // Complete has run.
        if (objectId <= 0 || string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidDataException("The NPC page is invalid.");
        }
        return new NpcPageMessage(objectId, name, segments);
    }
}

public readonly record struct NpcGuideMessage(long PlacementId)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(PlacementId);
    }

    public static NpcGuideMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new NpcGuideMessage(reader.ReadInt64());
        reader.Complete();
        if (message.PlacementId <= 0)
        {
            throw new InvalidDataException("The NPC guide destination is invalid.");
        }
        return message;
    }
}

public readonly record struct NpcDialogueCloseMessage
{
    /// <summary>
    /// Carries no fields: Write emits no bytes, and Read does no field reads before calling
    /// Complete.
    /// </summary>
    public void Write(PacketWriter writer) { }

    public static NpcDialogueCloseMessage Read(ReadOnlySpan<byte> payload)
    {
        new PacketReader(payload).Complete();
        return new NpcDialogueCloseMessage();
    }
}
