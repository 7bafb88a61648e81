/*
 * Carries an offer from a named caster together with its remaining lifetime. The fields are
 * written and read back as id, name, then expiry.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct ReincarnationOfferMessage(long OfferId, string CasterName, int ExpiresInMilliseconds)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(OfferId);
        writer.WriteString(CasterName);
        writer.WriteInt32(ExpiresInMilliseconds);
    }

    public static ReincarnationOfferMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new ReincarnationOfferMessage(
            reader.ReadInt64(),
            reader.ReadString(80),
            reader.ReadInt32());
        reader.Complete();

        // The name must be non-blank and at most 20 characters, whatever ReadString itself
        // accepted. The id and expiry must be positive.
        if (message.OfferId <= 0
            || string.IsNullOrWhiteSpace(message.CasterName)
            || message.CasterName.Length > 20
            || message.ExpiresInMilliseconds <= 0)
        {
            throw new InvalidDataException("The reincarnation offer is invalid.");
        }

        return message;
    }
}
