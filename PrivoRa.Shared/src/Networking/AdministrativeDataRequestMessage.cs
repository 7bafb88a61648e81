/*
 * Carries a request identity and a dataset selection, written as a string and then a 64-bit
 * integer and read back in that same order.
 */
using System.IO;

namespace PrivoRa.Shared.Networking
{
    public readonly record struct AdministrativeDataRequestMessage(
        string RequestId,
        AdministrativeDataSet DataSets)
    {
        public void Write(PacketWriter writer)
        {
            writer.WriteString(RequestId);
            writer.WriteInt64((long)DataSets);
        }

        public static AdministrativeDataRequestMessage Read(ReadOnlySpan<byte> payload)
        {
            var reader = new PacketReader(payload);
            var request = new AdministrativeDataRequestMessage(
                reader.ReadString(32),
                (AdministrativeDataSet)reader.ReadInt64());
            // The identity must parse as a Guid in N format (32 hex digits, no hyphens), and the
            // selection must name only known datasets and at least one.
            if (!Guid.TryParseExact(request.RequestId, "N", out _))
                throw new InvalidDataException("The administrative data request identity is invalid.");
            AdministrativeDataSets.Validate(request.DataSets);
            reader.Complete();
            return request;
        }
    }
}
