/*
 * Defines a client error report, the rules that check it, and packet messages for uploading it,
 * acknowledging it and requesting a page of reports. The same Validate method checks a report
 * before it is serialized and after it is deserialized. On the wire a report travels as one JSON
 * string capped at MaximumBytes of UTF-8. The receipt and page-request readers decode fields in
 * the order Write emits them and reject bad values with InvalidDataException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrivoRa.Shared.Networking;

public sealed record ClientIncident(
    string Id,
    string SessionId,
    string Fingerprint,
    ClientIncidentKind Kind,
    string Build,
    int Protocol,
    DateTime FirstUtc,
    DateTime LastUtc,
    int Occurrences,
    string Context,
    string ErrorType,
    string Stack,
    string Environment,
    string Trace);

public static class ClientIncidentRules
{
    /// <summary>
    /// This limit applies twice: the sender counts the UTF-8 bytes of the serialized JSON, and the
    /// receiver reads the string with this same limit.
    /// </summary>
    public const int MaximumBytes = 49_152;
    public const int MaximumPending = 20;
    public const int RetentionDays = 7;
    public const int PageSize = 25;

    /// <summary>
    /// With Disallow, any JSON property that has no matching ClientIncident member makes
    /// deserialization throw JsonException. Read turns that into InvalidDataException.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Joins the kind name, error type and stack with newlines, hashes the UTF-8 bytes with
    /// SHA-256, and returns 64 uppercase hex characters. The kind is formatted by its enum member
    /// name, so renaming a member changes its fingerprints.
    /// </summary>
    public static string Fingerprint(ClientIncidentKind kind, string errorType, string stack)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{kind}\n{errorType}\n{stack}")));

    public static void Validate(ClientIncident? report)
    {
        // Both ids must be 32-digit GUIDs in N format. Both times must be UTC with FirstUtc not
        // after LastUtc, and Occurrences must be 1 to 1,000,000. Fingerprint must equal the hash
        // recomputed from kind, error type and stack, so it always matches the content.
        if (report is null || !Guid.TryParseExact(report.Id, "N", out _) ||
            !Guid.TryParseExact(report.SessionId, "N", out _) ||
            !Enum.IsDefined(report.Kind) || !Text(report.Build, 160) ||
            report.Protocol <= 0 || report.FirstUtc.Kind != DateTimeKind.Utc ||
            report.LastUtc.Kind != DateTimeKind.Utc || report.FirstUtc > report.LastUtc ||
            report.Occurrences < 1 || report.Occurrences > 1_000_000 ||
            !Text(report.Context, 1024) || !Text(report.ErrorType, 256) ||
            !Text(report.Stack, 8192) || !Text(report.Environment, 512) ||
            !Text(report.Trace, 20_000) || report.Fingerprint !=
            Fingerprint(report.Kind, report.ErrorType, report.Stack))
            throw new InvalidDataException("The client diagnostic report is invalid.");
    }

    /// <summary>
    /// A null value fails. The limit counts UTF-16 characters, not bytes.
    /// </summary>
    private static bool Text(string? value, int limit)
        => value is not null && value.Length <= limit;

    public static ClientIncident Read(string json)
    {
        try
        {
            var report = JsonSerializer.Deserialize<ClientIncident>(json, Json);
            Validate(report);
            // A JSON literal null deserializes to null, and Validate has already thrown in that
            // case.
            return report!;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The client diagnostic report is invalid.", exception);
        }
    }
}

public readonly record struct ClientIncidentUploadMessage(ClientIncident Report)
{
    public void Write(PacketWriter writer)
    {
        // Validating first means a malformed report is never serialized or sent.
        ClientIncidentRules.Validate(Report);
        var json = JsonSerializer.Serialize(Report, ClientIncidentRules.Json);
        if (Encoding.UTF8.GetByteCount(json) > ClientIncidentRules.MaximumBytes)
            throw new InvalidDataException("The client diagnostic report is too large.");
        writer.WriteString(json);
    }

    public static ClientIncidentUploadMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        var report = ClientIncidentRules.Read(reader.ReadString(ClientIncidentRules.MaximumBytes));
        reader.Complete();
        return new(report);
    }
}

public readonly record struct ClientIncidentReceiptMessage(
    string Id,
    int Occurrences,
    ClientIncidentReceipt Result)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(Id);
        writer.WriteInt32(Occurrences);
        writer.WriteByte((byte)Result);
    }

    public static ClientIncidentReceiptMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        ClientIncidentReceiptMessage message = new(
            reader.ReadString(32), reader.ReadInt32(), (ClientIncidentReceipt)reader.ReadByte());
        reader.Complete();
        if (!Guid.TryParseExact(message.Id, "N", out _) || message.Occurrences < 1 ||
            !Enum.IsDefined(message.Result))
            throw new InvalidDataException("The diagnostic receipt is invalid.");
        return message;
    }
}

public readonly record struct AdministrativeClientIncidentsRequestMessage(
    string RequestId,
    int Page)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteString(RequestId);
        writer.WriteInt32(Page);
    }

    public static AdministrativeClientIncidentsRequestMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        AdministrativeClientIncidentsRequestMessage message = new(
            reader.ReadString(32), reader.ReadInt32());
        reader.Complete();
        // Page must be 0 to 100 inclusive; for example, -1 or 101 throws.
        if (!Guid.TryParseExact(message.RequestId, "N", out _) ||
            message.Page is < 0 or > 100)
            throw new InvalidDataException("The diagnostic page request is invalid.");
        return message;
    }
}
