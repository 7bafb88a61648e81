/*
 * Holds its own copy of the PNG signature and a chunk writer that emits the length, type, data and
 * a CRC over type and data, all big-endian. Both members are private.
 */
using System.Buffers.Binary;
using System.IO;

namespace PrivoRa.AssetLibrary.Authoring;

public static class PngImageFile
{
    private static ReadOnlySpan<byte> Signature =>
        [137, 80, 78, 71, 13, 10, 26, 10];

    private static void WriteChunk(
        Stream output,
        ReadOnlySpan<byte> type,
        ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32BigEndian(word, checked((uint)data.Length));
        output.Write(word);
        output.Write(type);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(word, PngCrc32.Compute(type, data));
        output.Write(word);
    }
}
