/*
 * Carries one page of grouped client incident reports inside a packet as a single JSON string.
 * Write serializes the whole record with the shared ClientIncidentRules.Json options, and Read
 * reverses that and checks the result before returning it.
 */
using System.Text.Json;

namespace PrivoRa.Shared.Networking;

public sealed record ClientIncidentGroup(
    long Occurrences,
    int AffectedAccounts,
    DateTime FirstReceivedUtc,
    DateTime LastReceivedUtc,
    ClientIncident Latest);

public readonly record struct AdministrativeClientIncidentsResultMessage(
    string RequestId,
    int Page,
    int TotalGroups,
    IReadOnlyList<ClientIncidentGroup> Groups)
{
    public const int MaximumBytes = 2097152;

    public void Write(PacketWriter writer)
    { writer.WriteString(JsonSerializer.Serialize(this, ClientIncidentRules.Json)); }

    public static AdministrativeClientIncidentsResultMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload); string value = reader.ReadString(MaximumBytes); reader.Complete();
        var message = JsonSerializer.Deserialize<AdministrativeClientIncidentsResultMessage>(value, ClientIncidentRules.Json);
        // The "N" format requires 32 hex digits with no hyphens. A page with null Groups or more
        // than 25 groups is rejected before any single group is checked.
        if (!Guid.TryParseExact(message.RequestId, "N", out _) || message.Page < 0 || message.TotalGroups < 0 ||
            message.Groups == null || message.Groups.Count > 25) throw new InvalidDataException("The diagnostic page is invalid.");
        foreach (ClientIncidentGroup group in message.Groups) ClientIncidentRules.Validate(group.Latest);
        return message;
    }
}
