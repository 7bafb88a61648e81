/*
 * Keeps a case-insensitive map from file name to 16-byte checksum and stores it as a binary file.
 * Load reads the whole file and checks it strictly, while Record, Remove and Matches work on the
 * in-memory map. Save writes the map, sorted by name, to a temporary file and then moves that over
 * the target.
 */
using System.IO;

namespace PrivoRa.Shared.Patching;

public readonly record struct PatchStateEntry(string FileName, byte[] Checksum);

public sealed class PatchState
{
    /// <summary>
    /// Each checksum is read as exactly this many bytes.
    /// </summary>
    public const int ChecksumLength = 16;
    private readonly string _path;
    private readonly Dictionary<string, byte[]> _checksums = new(StringComparer.OrdinalIgnoreCase);

    private PatchState(string path)
    {
        _path = path;
    }

    public static PatchState Create(string path) => new(path);

    /// <summary>
    /// A missing file gives an empty state unless required is true. The format is an Int32 count
    /// from 0 to 10000, then for each entry a length-prefixed BinaryWriter string and 16 raw
    /// checksum bytes. A bad count, a short checksum or bytes left after the last entry throw.
    /// Names that differ only in case collapse into one entry, and the later one wins.
    /// </summary>
    public static PatchState Load(string path, bool required = false)
    {
        var file = new PatchState(path);
        if (!File.Exists(path))
        {
            if (required)
                throw new FileNotFoundException("The staged update state is missing.", path);
            return file;
        }

        using var buffer = new MemoryStream(File.ReadAllBytes(path));
        using var reader = new BinaryReader(buffer);
        var count = reader.ReadInt32();
        if (count is < 0 or > 10000)
            throw new InvalidDataException("The patch state entry count is invalid.");

        for (var index = 0; index < count; ++index)
        {
            var fileName = reader.ReadString();
            var checksum = reader.ReadBytes(ChecksumLength);
            if (checksum.Length != ChecksumLength)
                throw new EndOfStreamException("The patch state ended unexpectedly.");
            file._checksums[fileName] = checksum;
        }

        if (buffer.Position != buffer.Length)
            throw new InvalidDataException("The patch state contains trailing data.");
        return file;
    }

    public int Count => _checksums.Count;

    /// <summary>
    /// Entries come in dictionary order, not the sorted order that Save writes.
    /// </summary>
    public PatchStateEntry[] Snapshot() => [.. _checksums
        .Select(pair => new PatchStateEntry(pair.Key, pair.Value))];

    /// <summary>
    /// Adds or replaces the entry. The checksum array is stored as given, without a length check.
    /// </summary>
    public void Record(PatchStateEntry entry) => _checksums[entry.FileName] = entry.Checksum;

    public void Record(PatchEntry entry) => _checksums[entry.FileName] = entry.Checksum;

    /// <summary>
    /// True when the state holds the entry's file with the same checksum.
    /// </summary>
    public bool Matches(PatchEntry entry) =>
        _checksums.TryGetValue(entry.FileName, out var checksum) && checksum.AsSpan().SequenceEqual(entry.Checksum);

    public void Remove(string fileName) => _checksums.Remove(fileName);

    public void Save()
    {
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer);
        writer.Write(_checksums.Count);
        foreach (var (fileName, checksum) in _checksums.OrderBy(pair => pair.Key))
        {
            writer.Write(fileName);
            writer.Write(checksum);
        }
        writer.Flush();

        // Writing to .tmp and then moving it with overwrite replaces the file by a rename instead
        // of truncating it in place.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, buffer.ToArray());
        File.Move(temporary, _path, overwrite: true);
    }
}
