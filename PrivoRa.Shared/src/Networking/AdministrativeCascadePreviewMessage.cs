/*
 * Encodes and decodes the staff preview of a cascade as a flat sequence of fields: request id,
 * revision, object kind, object id and plan token, followed by a counted list of impacts. Write
 * emits the fields without checks. Read checks the header fields together once they are read, and
 * checks each impact as it is read. Read throws InvalidDataException on the first rule that fails.
 */
using System.IO;
using System.Linq;

namespace PrivoRa.Shared.Networking;

/// <summary>
/// The staff-only preview of the objects affected by an administrative cascade.
/// </summary>
public readonly record struct AdministrativeCascadePreviewMessage(
    string RequestId,
    long Revision,
    AdministrativeObjectKind ObjectKind,
    long ObjectId,
    string PlanToken,
    IReadOnlyList<AdministrativeCascadeImpact> Impacts)
{
    /// <summary>
    /// Writes the cascade preview to the protocol buffer.
    /// </summary>
    /// <param name="writer">The writer that receives the preview.</param>
    public void Write(PacketWriter writer)
    {
        // Field order here is the wire format and must match the reading order in Read; each
        // impact becomes one kind byte, one effect byte and a 32-bit count.
        writer.WriteString(RequestId);
        writer.WriteInt64(Revision);
        writer.WriteByte((byte)ObjectKind);
        writer.WriteInt64(ObjectId);
        writer.WriteString(PlanToken);
        writer.WriteInt32(Impacts.Count);
        foreach (AdministrativeCascadeImpact impact in Impacts)
        {
            writer.WriteByte((byte)impact.ObjectKind);
            writer.WriteByte((byte)impact.Effect);
            writer.WriteInt32(impact.Count);
        }
    }

    /// <summary>
    /// Reads a cascade preview from a response body.
    /// </summary>
    /// <param name="payload">The response body.</param>
    /// <returns>The decoded cascade preview.</returns>
    public static AdministrativeCascadePreviewMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var requestId = reader.ReadString(32);
        long revision = reader.ReadInt64();
        var objectKind = (AdministrativeObjectKind)reader.ReadByte();
        long objectId = reader.ReadInt64();
        string token = reader.ReadString(64);
        int impactCount = reader.ReadInt32();
        // The request id must parse as a 32-digit hex GUID without hyphens, and the token must be
        // exactly 64 hex digits. The impact count must be 0 to 64 and is checked before the array
        // is sized, so a count of 65 fails without any allocation.
        if (!Guid.TryParseExact(requestId, "N", out _) || revision < 0 ||
            !Enum.IsDefined(objectKind) || objectId <= 0 ||
            token.Length != 64 || token.Any(character => !Uri.IsHexDigit(character)) ||
            impactCount is < 0 or > 64)
            throw new InvalidDataException("The administrative cascade preview is invalid.");
        var impacts = new AdministrativeCascadeImpact[impactCount];
        for (int i = 0; i < impactCount; i++)
        {
            var impactKind = (AdministrativeObjectKind)reader.ReadByte();
            var effect = (AdministrativeCascadeEffect)reader.ReadByte();
            int count = reader.ReadInt32();
            // Each impact must name defined enum values and affect at least one object, so an
            // impact with a count of 0 rejects the whole preview.
            if (!Enum.IsDefined(impactKind) || !Enum.IsDefined(effect) || count <= 0)
                throw new InvalidDataException("An administrative cascade impact is invalid.");
            impacts[i] = new AdministrativeCascadeImpact(impactKind, effect, count);
        }
        reader.Complete();
        return new AdministrativeCascadePreviewMessage(
            requestId,
            revision,
            objectKind,
            objectId,
            token,
            impacts);
    }
}
