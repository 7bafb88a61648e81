using System;
using System.IO;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// Field order in Write and Read must stay identical, because nothing on the wire marks field
/// boundaries.
/// </summary>
public readonly record struct TradeOfferItemSnapshot(
    int OfferSlot,
    long Id,
    long ItemDefinitionId,
    int Amount,
    int CurrentDurability,
    int Colour,
    Stats AddedStats,
    Stats EnhancementStats,
    ItemProgress Progress = default)
{
    /// <summary>
    /// Encodes the server-owned identity and enhancement details of one offered item.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt32(OfferSlot);
        writer.WriteInt64(Id);
        writer.WriteInt64(ItemDefinitionId);
        writer.WriteInt32(Amount);
        writer.WriteInt32(CurrentDurability);
        writer.WriteInt32(Colour);
        SystemSnapshotMessage.WriteStats(writer, AddedStats);
        SystemSnapshotMessage.WriteStats(writer, EnhancementStats);
        // Progress is written last; a default Progress is still written, so every snapshot carries
        // it.
        Progress.Write(writer);
    }

    /// <summary>
    /// Decodes one strictly bounded signed item snapshot inside a confirmed trade state.
    /// </summary>
    public static TradeOfferItemSnapshot Read(ref PacketReader reader) => new(
        OfferSlot: reader.ReadInt32(),
        Id: reader.ReadInt64(),
        ItemDefinitionId: reader.ReadInt64(),
        Amount: reader.ReadInt32(),
        CurrentDurability: reader.ReadInt32(),
        Colour: reader.ReadInt32(),
        AddedStats: SystemSnapshotMessage.ReadStats(ref reader),
        EnhancementStats: SystemSnapshotMessage.ReadStats(ref reader),
        Progress: ItemProgress.Read(ref reader));
}

public readonly record struct TradeAllowChangeMessage(bool Allow)
{
    /// <summary>
    /// Encodes one client request to publicly advertise or conceal trade availability.
    /// </summary>
    public void Write(PacketWriter writer) => writer.WriteByte((byte)(Allow ? 1 : 0));

    /// <summary>
    /// Decodes one strictly bounded trade availability request before service dispatch.
    /// </summary>
    /// <param name="payload">Packet payload containing one boolean byte.</param>
    /// <returns>The validated trade availability request.</returns>
    /// <exception cref="InvalidDataException">The value is not zero or one, or trailing bytes are present.</exception>
    public static TradeAllowChangeMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte encoded = reader.ReadByte();
        // Trailing-byte rejection happens before the value check, so a two-byte payload fails even
        // if its first byte is valid.
        reader.Complete();
        // Only 0 and 1 are accepted, so each boolean has exactly one encoding.
        if (encoded > 1)
            throw new InvalidDataException("The trade allow change is invalid.");
        return new TradeAllowChangeMessage(encoded == 1);
    }
}

public readonly record struct TradeAllowStateMessage(bool Allow)
{
    /// <summary>
    /// Encodes one authoritative trade availability state for the owning session.
    /// </summary>
    public void Write(PacketWriter writer) => writer.WriteByte((byte)(Allow ? 1 : 0));

    /// <summary>
    /// Decodes one strictly bounded trade availability state.
    /// </summary>
    public static TradeAllowStateMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        byte encoded = reader.ReadByte();
        reader.Complete();
        // Uses the same 0/1 rule as the change request, so the state and the change message share
        // one byte encoding.
        if (encoded > 1)
            throw new InvalidDataException("The trade allow state is invalid.");
        return new TradeAllowStateMessage(encoded == 1);
    }
}

public readonly record struct TradeRequestMessage(long TargetObjectId)
{
    /// <summary>
    /// Encodes one bounded request to invite one explicit adjacent player to trade.
    /// </summary>
    public void Write(PacketWriter writer) => writer.WriteInt64(TargetObjectId);

    /// <summary>
    /// Decodes one strictly bounded trade invitation request.
    /// </summary>
    public static TradeRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        TradeRequestMessage value = new(reader.ReadInt64());
        reader.Complete();
        // Only positive object identifiers are valid targets; zero and negatives are rejected.
        if (value.TargetObjectId <= 0)
            throw new InvalidDataException("The trade request target is invalid.");
        return value;
    }
}

public readonly record struct TradeInviteReceivedMessage(long SessionId, string InviterName)
{
    /// <summary>
    /// Encodes one targeted invitation for exactly the recipient session.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(SessionId);
        writer.WriteString(InviterName);
    }

    /// <summary>
    /// Decodes one bounded invitation before recipient answer dispatch.
    /// </summary>
    public static TradeInviteReceivedMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        // Arguments are evaluated left to right, so the session identifier is read before the
        // name, matching Write's order.
        TradeInviteReceivedMessage value = new(reader.ReadInt64(), reader.ReadString(80));
        reader.Complete();
        // Names that are empty or only whitespace are rejected, as are non-positive session
        // identifiers.
        if (value.SessionId <= 0 || string.IsNullOrWhiteSpace(value.InviterName))
            throw new InvalidDataException("The trade invitation is invalid.");
        return value;
    }
}

public readonly record struct TradeInviteAnswerMessage(long SessionId, bool Accept)
{
    /// <summary>
    /// Encodes one recipient answer to a guarded pending trade invitation.
    /// </summary>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(SessionId);
        // The answer byte follows the 8-byte session identifier, so a valid payload is exactly 9
        // bytes.
        writer.WriteByte((byte)(Accept ? 1 : 0));
    }

    /// <summary>
    /// Decodes one strictly bounded trade invitation answer.
    /// </summary>
    public static TradeInviteAnswerMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long sessionId = reader.ReadInt64();
        byte encoded = reader.ReadByte();
        reader.Complete();
        // The session identifier and the answer byte are checked together; a failure in either
        // rejects the whole answer.
        if (sessionId <= 0 || encoded > 1)
            throw new InvalidDataException("The trade invitation answer is invalid.");
        return new TradeInviteAnswerMessage(sessionId, encoded == 1);
    }
}
