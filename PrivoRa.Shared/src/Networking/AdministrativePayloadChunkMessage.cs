/*
 * Carries one slice of a larger administrative payload: the stream identity, the whole payload's
 * length, where this slice starts, and its bytes. The bytes are preceded by a count that the
 * reader checks against the bytes left.
 */
using System.IO;

namespace PrivoRa.Shared.Networking
{
    public readonly record struct AdministrativePayloadChunkMessage(
        string StreamId,
        int TotalLength,
        int Offset,
        byte[] Data)
    {
        public void Write(PacketWriter writer)
        {
            writer.WriteString(StreamId);
            writer.WriteInt32(TotalLength);
            writer.WriteInt32(Offset);
            writer.WriteInt32(Data.Length);
            writer.WriteBytes(Data);
        }

        public static AdministrativePayloadChunkMessage Read(ReadOnlySpan<byte> payload)
        {
            var reader = new PacketReader(payload);
            var streamId = reader.ReadString(32);
            var totalLength = reader.ReadInt32();
            var offset = reader.ReadInt32();
            var count = reader.ReadInt32();
            // totalLength must be 1 to 268435456 and count 1 to 4194304. The slice must fit,
            // tested as offset > totalLength - count so no int sum can overflow: with totalLength
            // 10 and count 4, offset 6 passes and 7 throws. count must equal the remaining bytes
            // exactly.
            if (!Guid.TryParseExact(streamId, "N", out _)
                || totalLength is <= 0 or > 268435456
                || offset < 0
                || count is <= 0 or > 4194304
                || offset > totalLength - count
                || count != reader.RemainingLength)
            {
                throw new InvalidDataException("The administrative payload chunk is invalid.");
            }

            var data = reader.ReadBytes(count);
            reader.Complete();
            return new AdministrativePayloadChunkMessage(streamId, totalLength, offset, data);
        }
    }
}
