/*
 * Asks for the support-log content of one ticket. Write and Read use the same field order, and
 * both require an "N"-format GUID request id and a positive ticket id.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct AdministrativeTicketSupportLogContentRequestMessage(
    string RequestId,
    long TicketId)
{
    public void Write(PacketWriter writer)
    {
        Validate();
        writer.WriteString(RequestId);
        writer.WriteInt64(TicketId);
    }

    public static AdministrativeTicketSupportLogContentRequestMessage Read(
        ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        // C# evaluates constructor arguments left to right, so the string is read before the
        // Int64, matching the order Write uses.
        var message = new AdministrativeTicketSupportLogContentRequestMessage(
            reader.ReadString(32),
            reader.ReadInt64());
        reader.Complete();
        message.Validate();
        return message;
    }

    private void Validate()
    {
        if (!Guid.TryParseExact(RequestId, "N", out _) || TicketId <= 0)
        {
            throw new InvalidDataException(
                "The administrative ticket support-log request is invalid.");
        }
    }
}
