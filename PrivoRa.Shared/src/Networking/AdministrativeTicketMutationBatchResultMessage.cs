/*
 * Carries the outcome of a batch of administrative ticket mutations, tied to the request by a
 * GUID-based request id, across the packet format. Write validates first and then emits the id,
 * the count and each result in order. Read decodes those fields in the same order and rejects the
 * message unless Validate passes. The batch must hold 1 to 100 results with no ticket id repeated.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeTicketMutationBatchResultMessage(
    string RequestId,
    IReadOnlyList<AdministrativeTicketMutationResult> Results)
{
    public void Write(PacketWriter writer)
    {
        Validate();
        writer.WriteString(RequestId);
        writer.WriteInt32(Results.Count);
        foreach (var result in Results)
        {
            result.Write(writer);
        }
    }

    public static AdministrativeTicketMutationBatchResultMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var requestId = reader.ReadString(32);
        var count = reader.ReadInt32();
        // The id and count are checked before the array is allocated, so a corrupt count such as
        // 1,000,000 is rejected before anything sizes the array from it. The "N" format is 32 hex
        // digits with no hyphens, which matches the 32 passed to ReadString.
        if (!Guid.TryParseExact(requestId, "N", out _) || count is <= 0 or > 100)
        {
            throw new InvalidDataException("The administrative ticket batch result is invalid.");
        }

        var results = new AdministrativeTicketMutationResult[count];
        for (var index = 0; index < results.Length; index++)
        {
            results[index] = AdministrativeTicketMutationResult.Read(ref reader);
        }

        reader.Complete();
        var message = new AdministrativeTicketMutationBatchResultMessage(requestId, results);
        message.Validate();
        return message;
    }

    private void Validate()
    {
        // Beyond the id and size checks, ticket ids must be unique. For example, ids 7, 9 and 7
        // give 2 distinct values against a count of 3, so the batch throws.
        if (!Guid.TryParseExact(RequestId, "N", out _) ||
            Results.Count is <= 0 or > 100 ||
            Results.Select(result => result.TicketId).Distinct().Count() !=
                Results.Count)
        {
            throw new InvalidDataException("The administrative ticket batch result is invalid.");
        }
    }
}
