/*
 * Computes the CRC-32 that PNG chunks carry over a chunk's type followed by its data. It starts
 * from all ones and inverts the result. The 256-entry table is built once by the static
 * initializer, and Update handles one byte per table lookup.
 */
namespace PrivoRa.AssetLibrary.Authoring;

internal static class PngCrc32
{
    private static readonly uint[] Table = CreateTable();

    public static uint Compute(ReadOnlySpan<byte> chunkType, ReadOnlySpan<byte> data) =>
        ~Update(Update(uint.MaxValue, chunkType), data);

    private static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var value in data)
        {
            // Indexes the table with the low byte of crc XOR the input byte, then folds in the
            // remaining 24 bits shifted down.
            crc = Table[(int)((crc ^ value) & byte.MaxValue)] ^ (crc >> 8);
        }

        return crc;
    }

    private static uint[] CreateTable()
    {
        var table = new uint[byte.MaxValue + 1];
        for (uint index = 0; index < table.Length; index++)
        {
            var value = index;
            // Eight shift steps per entry, XOR-ing in the constant whenever the bit shifted out is
            // 1.
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) == 0
                    ? value >> 1
                    : 0xedb88320 ^ (value >> 1);
            }

            table[(int)index] = value;
        }

        return table;
    }
}
