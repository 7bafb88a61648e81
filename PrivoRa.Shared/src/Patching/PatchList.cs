/*
 * Reads and writes the patch list in BinaryReader and BinaryWriter format: an Int32 count, then
 * for each entry a length-prefixed name, 16 checksum bytes and an Int64 compressed size.
 */
namespace PrivoRa.Shared.Patching;

public static class PatchList {
    public const string FileName = "PList.Bin";
    const int MaximumEntries = 1_000_000;

    public static PatchEntry[] Read(Stream stream) {
        using var reader = new BinaryReader(stream);
        int count = reader.ReadInt32();
        // Bounding the count keeps a corrupt header from allocating a huge array; for example, -1
        // and 2,000,000 are both rejected.
        if (count is < 0 or > MaximumEntries)
            throw new InvalidDataException($"The patch list count {count} is invalid.");
        var patch = new PatchEntry[count];
        for (int i = 0; i < count; i++) {
            string fileName = reader.ReadString();
            byte[] checksum = reader.ReadBytes(PatchEntry.ChecksumLength);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short checksum is turned into an exception here.
            if (checksum.Length != PatchEntry.ChecksumLength)
                throw new EndOfStreamException("The patch list ended unexpectedly.");

            patch[i] = new PatchEntry {
                FileName = fileName,
                Checksum = checksum,
                CompressedSize = reader.ReadInt64(),
            };
        }
        return patch;
    }

    public static byte[] Serialize(IReadOnlyList<PatchEntry> patch) {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) {
            writer.Write(patch.Count);
            foreach (PatchEntry entry in patch) {
                writer.Write(entry.FileName);
                writer.Write(entry.Checksum);
                writer.Write(entry.CompressedSize);
            }
            writer.Flush();
            return stream.ToArray();
        }
    }
}
