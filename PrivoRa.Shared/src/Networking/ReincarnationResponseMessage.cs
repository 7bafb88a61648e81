/*
 * Carries a yes or no answer to the offer named by OfferId, with the answer encoded as a single
 * byte.
 */
namespace PrivoRa.Shared.Networking;

public readonly record struct ReincarnationResponseMessage(long OfferId, bool Accepted)
{
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(OfferId);
        writer.WriteByte(Accepted ? (byte)1 : (byte)0);
    }

    public static ReincarnationResponseMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var offerId = reader.ReadInt64();
        var acceptedByte = reader.ReadByte();
        reader.Complete();

        // The answer byte must be exactly 0 or 1, so a value such as 2 is rejected rather than
        // read as true.
        if (offerId <= 0 || acceptedByte > 1)
        {
            throw new InvalidDataException("The reincarnation response is invalid.");
        }

        return new ReincarnationResponseMessage(offerId, acceptedByte == 1);
    }
}
