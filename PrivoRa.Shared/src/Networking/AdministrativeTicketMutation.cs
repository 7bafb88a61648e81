/*
 * Encodes and decodes a batch of staff ticket mutations and the per-ticket results. The batch
 * writes its request id and operation count, then passes each operation to
 * AdministrativeTicketMutation. After the kind, ticket id and expected timestamp, what a mutation
 * writes depends on its kind: a reply text, a status byte, or nothing. Each type validates before
 * writing and after reading, so an invalid value throws InvalidDataException on either side.
 */
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// One staff ticket mutation inside a transactional administrative batch.
/// </summary>
public readonly record struct AdministrativeTicketMutation(
    AdministrativeTicketMutationKind Kind,
    long TicketId,
    DateTime ExpectedUpdatedUtc,
    TicketStatus Status,
    string Message)
{
    /// <summary>Writes the mutation to a protocol buffer.</summary>
    public void Write(PacketWriter writer)
    {
        // Validating first means a bad mutation throws before any of its bytes reach the writer.
        Validate();
        writer.WriteByte((byte)Kind);
        writer.WriteInt64(TicketId);
        // The timestamp is sent as DateTime ticks only; the reading side decodes it through
        // TicketSummary.ReadUtc.
        writer.WriteInt64(ExpectedUpdatedUtc.Ticks);
        // The kinds differ only in what follows the timestamp: Reply adds the message, SetStatus
        // adds one status byte, and RequestSupportLogs adds nothing.
        switch (Kind)
        {
            case AdministrativeTicketMutationKind.Reply:
                writer.WriteString(Message);
                break;
            case AdministrativeTicketMutationKind.SetStatus:
                writer.WriteByte((byte)Status);
                break;
            case AdministrativeTicketMutationKind.RequestSupportLogs:
                break;
            default:
                throw new InvalidDataException("The administrative ticket mutation kind is invalid.");
        }
    }

    /// <summary>Reads a mutation from a protocol buffer.</summary>
    public static AdministrativeTicketMutation Read(ref PacketReader reader)
    {
        var kind = (AdministrativeTicketMutationKind)reader.ReadByte();
        long ticketId = reader.ReadInt64();
        DateTime expectedUpdatedUtc = TicketSummary.ReadUtc(ref reader);
        // Fields that a kind does not send are filled with TicketStatus.Open and an empty message,
        // so the record is complete and Validate checks only the fields that kind uses.
        AdministrativeTicketMutation mutation = kind switch
        {
            AdministrativeTicketMutationKind.Reply => new(
                kind,
                ticketId,
                expectedUpdatedUtc,
                TicketStatus.Open,
                reader.ReadString(2_000)),
            AdministrativeTicketMutationKind.SetStatus => new(
                kind,
                ticketId,
                expectedUpdatedUtc,
                (TicketStatus)reader.ReadByte(),
                string.Empty),
            AdministrativeTicketMutationKind.RequestSupportLogs => new(
                kind,
                ticketId,
                expectedUpdatedUtc,
                TicketStatus.Open,
                string.Empty),
            _ => throw new InvalidDataException("The administrative ticket mutation kind is invalid.")
        };
        mutation.Validate();
        return mutation;
    }

    /// <summary>
    /// Shared by Write and Read. The ticket id must be positive and the timestamp must have
    /// DateTimeKind.Utc. A reply then needs non-blank text of at most 500 characters, and SetStatus
    /// needs a defined status. Undefined kinds fail through the default arm.
    /// </summary>
    private void Validate()
    {
        if (!Enum.IsDefined(Kind) || TicketId <= 0 || ExpectedUpdatedUtc.Kind != DateTimeKind.Utc)
            throw new InvalidDataException("The administrative ticket mutation is invalid.");
        bool valid = Kind switch
        {
            AdministrativeTicketMutationKind.Reply =>
                !string.IsNullOrWhiteSpace(Message) && Message.Length <= 500,
            AdministrativeTicketMutationKind.SetStatus => Enum.IsDefined(Status),
            AdministrativeTicketMutationKind.RequestSupportLogs => true,
            _ => false
        };
        if (!valid)
            throw new InvalidDataException("The administrative ticket mutation is invalid.");
    }
}

/// <summary>
/// The atomic staff command that can reply to, change the status of, and request support logs
/// for one or more tickets.
/// </summary>
public readonly record struct AdministrativeTicketMutationBatchMessage(
    string RequestId,
    IReadOnlyList<AdministrativeTicketMutation> Operations)
{
    /// <summary>Writes the batch to a protocol buffer.</summary>
    public void Write(PacketWriter writer)
    {
        Validate();
        writer.WriteString(RequestId);
        writer.WriteInt32(Operations.Count);
        foreach (AdministrativeTicketMutation operation in Operations)
            operation.Write(writer);
    }

    /// <summary>Reads a batch from one complete protocol payload.</summary>
    public static AdministrativeTicketMutationBatchMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        string requestId = reader.ReadString(32);
        int count = reader.ReadInt32();
        // The count is bounded to 1 to 100 before the array is allocated, so a zero or oversized
        // count fails without reading any operation.
        if (!Guid.TryParseExact(requestId, "N", out _) || count is < 1 or > 100)
            throw new InvalidDataException("The administrative ticket batch is invalid.");
        AdministrativeTicketMutation[] operations = new AdministrativeTicketMutation[count];
        for (int index = 0; index < operations.Length; index++)
            operations[index] = AdministrativeTicketMutation.Read(ref reader);
        reader.Complete();
        var batch = new AdministrativeTicketMutationBatchMessage(requestId, operations);
        // Revalidated after decoding to apply the duplicate-ticket rule, which reading one
        // operation at a time cannot see.
        batch.Validate();
        return batch;
    }

    private void Validate()
    {
        // Each ticket may appear only once per batch: operations on tickets 7, 7 and 9 give 2
        // distinct ids against a count of 3, so the batch is rejected.
        if (!Guid.TryParseExact(RequestId, "N", out _) || Operations.Count is < 1 or > 100 ||
            Operations.Select(operation => operation.TicketId).Distinct().Count() != Operations.Count)
            throw new InvalidDataException("The administrative ticket batch is invalid.");
    }
}

/// <summary>
/// The committed result of one ticket operation in an administrative batch.
/// </summary>
public readonly record struct AdministrativeTicketMutationResult(
    long TicketId,
    TicketStatus Status,
    DateTime UpdatedUtc,
    TicketSupportLogState SupportLogState,
    int ReplyCount)
{
    /// <summary>Writes the committed operation result to a buffer.</summary>
    public void Write(PacketWriter writer)
    {
        Validate();
        writer.WriteInt64(TicketId);
        writer.WriteByte((byte)Status);
        writer.WriteInt64(UpdatedUtc.Ticks);
        writer.WriteByte((byte)SupportLogState);
        writer.WriteInt32(ReplyCount);
    }

    /// <summary>Reads a committed operation result.</summary>
    public static AdministrativeTicketMutationResult Read(ref PacketReader reader)
    {
        // Arguments are evaluated left to right, so this reads ticket id, status, timestamp, log
        // state and reply count in the same order Write emits them.
        var result = new AdministrativeTicketMutationResult(
            reader.ReadInt64(),
            (TicketStatus)reader.ReadByte(),
            TicketSummary.ReadUtc(ref reader),
            (TicketSupportLogState)reader.ReadByte(),
            reader.ReadInt32());
        result.Validate();
        return result;
    }

    private void Validate()
    {
        // A result needs a positive ticket id, a defined status and log state, a UTC timestamp,
        // and a reply count from 0 to 20.
        if (TicketId <= 0 || !Enum.IsDefined(Status) || UpdatedUtc.Kind != DateTimeKind.Utc ||
            !Enum.IsDefined(SupportLogState) || ReplyCount is < 0 or > 20)
            throw new InvalidDataException("The administrative ticket result is invalid.");
    }
}
