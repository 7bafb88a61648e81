/*
 * Defines three wire messages for moving a ticket's log archive in chunks: an upload chunk, a
 * result reply and a download request at an offset. Each Write emits fields in a fixed order and
 * each static Read takes them back in exactly that order, so both sides must change together.
 * Upload and result messages apply the shared TicketLogArchiveRules check both when writing and
 * when reading.
 */
using System;
using System.IO;

namespace PrivoRa.Shared.Networking;
public readonly record struct TicketLogArchiveUploadMessage(
    long TicketId,
    int Offset,
    int Total,
    string Hash,
    byte[] Data)
{
    public void Write(PacketWriter writer)
    {
        TicketLogArchiveRules.Validate(TicketId, Offset, Total, Hash, Data.Length);
        // Unlike a result reply, an upload chunk must carry at least one byte, and Read repeats
        // this check on the receiving side.
        if (Data.Length == 0)
        {
            throw new InvalidDataException("Empty archive upload chunk.");
        }

        writer.WriteInt64(TicketId);
        writer.WriteInt32(Offset);
        writer.WriteInt32(Total);
        writer.WriteString(Hash);
        writer.WriteInt32(Data.Length);
        writer.WriteBytes(Data);
    }

    public static TicketLogArchiveUploadMessage Read(
        ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long ticketId = reader.ReadInt64();
        int offset = reader.ReadInt32();
        int total = reader.ReadInt32();
        string hash = reader.ReadString(64);
        int length = reader.ReadInt32();
        // The declared length is validated before ReadBytes, so a rejected header throws before
        // the data block is read.
        TicketLogArchiveRules.Validate(
            ticketId,
            offset,
            total,
            hash,
            length);
        if (length == 0)
        {
            throw new InvalidDataException("Empty archive upload chunk.");
        }

        byte[] data = reader.ReadBytes(length);
        reader.Complete();
        return new(ticketId, offset, total, hash, data);
    }
}

public readonly record struct TicketLogArchiveResultMessage(
    long TicketId,
    TicketLogArchiveResult Result,
    int Offset,
    int Total,
    string Hash,
    byte[] Data)
{
    public void Write(PacketWriter writer)
    {
        Validate();
        writer.WriteInt64(TicketId);
        writer.WriteByte((byte)Result);
        writer.WriteInt32(Offset);
        writer.WriteInt32(Total);
        writer.WriteString(Hash);
        writer.WriteInt32(Data.Length);
        writer.WriteBytes(Data);
    }

    public static TicketLogArchiveResultMessage Read(
        ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        long ticketId = reader.ReadInt64();
        TicketLogArchiveResult result = (TicketLogArchiveResult)
            reader.ReadByte();
        int offset = reader.ReadInt32();
        int total = reader.ReadInt32();
        string hash = reader.ReadString(64);
        int length = reader.ReadInt32();
        // The length is bounded to 0..49,152 (48 KiB, the same figure as
        // TicketRules.MaximumSupportLogBytes) before ReadBytes, so a bad prefix cannot request a
        // large buffer.
        if (length is < 0 or > 48 * 1024)
        {
            throw new InvalidDataException(
                "The archive response size is invalid.");
        }

        byte[] data = reader.ReadBytes(length);
        reader.Complete();
        TicketLogArchiveResultMessage message = new(
            ticketId,
            result,
            offset,
            total,
            hash,
            data);
        message.Validate();
        return message;
    }

    /// <summary>
    /// A Failed reply must be entirely empty. Other results go through the shared rules. Download
    /// must then carry data, and every other result must carry none. Complete requires Offset to
    /// equal Total, and the rest require Offset below Total. For example, Complete with Offset 1000
    /// and Total 1000 passes, but any other non-Download result with those numbers throws.
    /// </summary>
    private void Validate()
    {
        // The byte cast in Read accepts any value, so IsDefined is what rejects unknown result
        // codes.
        if (TicketId <= 0 || !Enum.IsDefined(Result))
        {
            throw new InvalidDataException("The archive response is invalid.");
        }

        if (Result == TicketLogArchiveResult.Failed)
        {
            if (Offset != 0 || Total != 0 || Hash.Length != 0 ||
                Data.Length != 0)
            {
                throw new InvalidDataException(
                    "The archive failure is invalid.");
            }

            return;
        }

        TicketLogArchiveRules.Validate(TicketId, Offset, Total, Hash,
            Data.Length);
        if (Result == TicketLogArchiveResult.Download
                ? Data.Length == 0
                : Data.Length != 0 ||
                  (Result == TicketLogArchiveResult.Complete
                      ? Offset != Total
                      : Offset >= Total))
        {
            throw new InvalidDataException(
                "The archive response is inconsistent.");
        }
    }
}

public readonly record struct TicketLogArchiveDownloadMessage(
    long TicketId, int Offset)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(TicketId);
        writer.WriteInt32(Offset);
    }

    public static TicketLogArchiveDownloadMessage Read(
        ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        TicketLogArchiveDownloadMessage message = new(
            reader.ReadInt64(),
            reader.ReadInt32());
        reader.Complete();
        // Offset must lie in 0..268,435,455 (below 256 MiB). Write sends the fields unchecked, so
        // only the receiving side enforces this.
        if (message.TicketId <= 0 ||
            message.Offset is < 0 or >= 256 * 1024 * 1024)
        {
            throw new InvalidDataException(
                "The archive download request is invalid.");
        }

        return message;
    }
}
