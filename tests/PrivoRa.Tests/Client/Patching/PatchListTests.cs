/*
 * Checks that PatchList.Read rejects damaged input: an entry count outside its range, and a list
 * that ends partway through its last entry.
 */
using PrivoRa.Shared.Patching;
using Xunit;

namespace PrivoRa.Tests.Client.Patching;

public sealed class PatchListTests
{
    /// <summary>
    /// A two-entry list with zeroed checksums, serialized once and then copied or cut by each test.
    /// </summary>
    private static readonly byte[] List = PatchList.Serialize(
    [
        new PatchEntry { FileName = "Data/Shared/Interface.maim", Checksum = new byte[PatchEntry.ChecksumLength], CompressedSize = 124 },
        new PatchEntry { FileName = "PrivoRa.Client.exe", Checksum = new byte[PatchEntry.ChecksumLength], CompressedSize = 9 }
    ]);

    [Theory]
    [InlineData(-1)]
    [InlineData(1_000_001)]
    public void Read_RejectsACountOutOfRange(int count)
    {
        var list = (byte[])List.Clone();
        // Overwrites the leading four bytes, which hold the entry count, with the test's value.
        BitConverter.GetBytes(count).CopyTo(list, 0);

        Assert.Throws<InvalidDataException>(() => PatchList.Read(new MemoryStream(list)));
    }

    [Theory]
    [InlineData(11)] // ends inside the last entry's checksum
    [InlineData(3)] // ends inside the last entry's size
    public void Read_RejectsATruncatedEntry(int cut) =>
        Assert.Throws<EndOfStreamException>(() => PatchList.Read(new MemoryStream(List, 0, List.Length - cut)));
}
