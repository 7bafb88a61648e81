/*
 * Lays out, writes and reads back a binary library file: a 12-byte header (four magic bytes, a
 * version and an entry count, little-endian), a fixed-size index, then, for version 2, a block of
 * encoded names, then the records. Writers first call CreateNumericPlan or CreateNamedPlan to work
 * out every offset and the final file length. They then pass that length to WriteAtomic, whose
 * callback writes the header, the index and the content. Open reads the file back and rebuilds the
 * index with ReadIndex, checking that names and records lie end to end with no gaps and no
 * trailing bytes.
 */
using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace PrivoRa.AssetLibrary.Runtime;

/// <summary>
/// Shared container header, index, safety, and atomic-writing logic for runtime libraries.
/// </summary>
internal static class RuntimeLibraryContainer
{
    /// <summary>
    /// Version 1 has an index of offset/length pairs only; version 2 adds per-entry name offsets
    /// and lengths.
    /// </summary>
    public const uint NumericVersion = 1;
    public const uint NamedVersion = 2;

    public const int HeaderLength = 12;
    public const int NumericIndexEntryLength = 8;
    public const int NamedIndexEntryLength = 16;

    /// <summary>
    /// Records are placed in item order directly after the header and the 8-byte index entries. An
    /// item whose length is null gets no space and keeps a (0,0) entry, which the reader accepts
    /// only when sparse entries are allowed. For example, lengths 10, null and 20 start at 12 + 3*8
    /// = 36, giving entries (36,10), (0,0) and (46,20) and a file length of 66.
    /// </summary>
    public static NumericPlan CreateNumericPlan<T>(
        IReadOnlyList<T> items,
        Func<T, int?> getRecordLength,
        string contentType)
    {
        ValidateEntryCount(items.Count, contentType);

        IndexEntry[] entries = new IndexEntry[items.Count];
        var offset = HeaderLength
                     + checked((long)items.Count * NumericIndexEntryLength);
        // Offsets are stored as 32-bit values, so the index end and every record end must fit in a
        // uint.
        EnsureVersionSize(offset, contentType, NumericVersion, "index");

        for (var i = 0; i < items.Count; i++)
        {
            var recordLength = getRecordLength(items[i]);

            if (recordLength is null)
                continue;

            ValidateRecordLength(recordLength.Value, contentType);

            var nextOffset = checked(offset + recordLength.Value);
            EnsureVersionSize(nextOffset, contentType, NumericVersion);

            entries[i] = new IndexEntry(checked((uint)offset), checked((uint)recordLength.Value));
            offset = nextOffset;
        }

        return new NumericPlan(entries, offset);
    }

    /// <summary>
    /// Names are laid out first, then records, so this needs two passes. The first pass fixes name
    /// positions and leaves each record offset at zero; the second fills the offsets in once the
    /// end of the names is known. For example, two names of 3 and 5 bytes with records of 10 and 4
    /// bytes: the names sit at 44 (12 + 2*16) and 47, the data starts at 52, the records sit at
    /// (52,10) and (62,4), and the file length is 66.
    /// </summary>
    public static NamedPlan CreateNamedPlan<T>(
        IReadOnlyList<T> items,
        Func<T, string> getName,
        Func<T, int> getRecordLength,
        string contentType)
    {
        ValidateEntryCount(items.Count, contentType);

        var names = new byte[items.Count][];
        var entries = new NamedIndexEntry[items.Count];
        // Duplicates are compared by the original string, ignoring case, which matches the
        // case-insensitive lookup built by CreateNameIndex on read.
        var uniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long offset = HeaderLength + ((long)items.Count * NamedIndexEntryLength);
        long nameBytes = 0;

        for (var i = 0; i < items.Count; i++)
        {
            var name = getName(items[i]);
            var encoded = RuntimeLibraryName.Encode(name, contentType);

            // The 1024-byte cap per name and the 64 MiB cap on total name bytes mirror the limits
            // ReadNamedIndex enforces.
            if (encoded.Length > 1024)
                throw new InvalidDataException($"The runtime {contentType} name is too long.");

            if (!uniqueNames.Add(name))
                throw new InvalidDataException($"The runtime {contentType} name '{name}' is duplicated.");

            nameBytes = checked(nameBytes + encoded.Length);
            if (nameBytes > 64 * 1024 * 1024)
                throw new InvalidDataException($"The runtime {contentType} names exceed the supported size.");

            var nextOffset = checked(offset + encoded.Length);
            EnsureVersionSize(nextOffset, contentType, NamedVersion, "index");

            names[i] = encoded;
            entries[i] = new NamedIndexEntry(0, 0, checked((uint)offset), checked((uint)encoded.Length));
            offset = nextOffset;
        }

        long dataOffset = offset;
        for (var i = 0; i < items.Count; i++)
        {
            var recordLength = getRecordLength(items[i]);
            ValidateRecordLength(recordLength, contentType);

            var nextOffset = checked(dataOffset + recordLength);
            EnsureVersionSize(nextOffset, contentType, NamedVersion);

            // The with-expression keeps the name offset and length from the first pass and sets
            // only the record position.
            entries[i] = entries[i] with { Offset = checked((uint)dataOffset), Length = checked((uint)recordLength) };
            dataOffset = nextOffset;
        }

        return new NamedPlan(names, entries, dataOffset);
    }

    /// <summary>
    /// The content goes into a uniquely named hidden temporary file in the target directory and is
    /// moved over the target only after the stream is closed. Readers therefore see either the old
    /// file or the complete new one.
    /// </summary>
    public static void WriteAtomic(string path, long fileLength, Action<Stream> writeContent)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);

        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       65536,
                       FileOptions.SequentialScan))
            {
                // Setting the planned length up front reserves the file size before the callback
                // writes the content.
                stream.SetLength(fileLength);
                writeContent(stream);
            }

            // File.Replace needs an existing destination, so a first write uses File.Move instead.
            if (File.Exists(fullPath))
                File.Replace(temporaryPath, fullPath, null);
            else
                File.Move(temporaryPath, fullPath);
        }
        finally
        {
            // After a successful replace or move the temporary file no longer exists, and
            // File.Delete does nothing for a missing file, so this line only cleans up after a
            // failure.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Only the first four bytes of the header hold the magic value; ReadIndex compares exactly
    /// those four bytes.
    /// </summary>
    public static void WriteHeader(Stream output, ReadOnlySpan<byte> magic, uint version, int count)
    {
        Span<byte> header = stackalloc byte[HeaderLength];
        magic.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], version);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], (uint)count);
        output.Write(header);
    }

    public static void WriteIndex(Stream output, IReadOnlyList<IndexEntry> entries)
    {
        Span<byte> encoded = stackalloc byte[NumericIndexEntryLength];

        foreach (var entry in entries)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(encoded, entry.Offset);
            BinaryPrimitives.WriteUInt32LittleEndian(encoded[4..], entry.Length);
            output.Write(encoded);
        }
    }

    /// <summary>
    /// Each 16-byte entry holds the record offset and length, then the name offset and length, in
    /// the order ReadNamedIndex decodes them.
    /// </summary>
    public static void WriteIndex(Stream output, IReadOnlyList<NamedIndexEntry> entries)
    {
        Span<byte> encoded = stackalloc byte[NamedIndexEntryLength];

        foreach (var entry in entries)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(encoded, entry.Offset);
            BinaryPrimitives.WriteUInt32LittleEndian(encoded[4..], entry.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(encoded[8..], entry.NameOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(encoded[12..], entry.NameLength);
            output.Write(encoded);
        }
    }

    /// <summary>
    /// The handle is shared for reading and deletion, so an open library does not block WriteAtomic
    /// from replacing the file. On success ownership of the handle passes to the object returned by
    /// createLibrary; if reading the index or the factory throws, the handle is disposed here
    /// before the exception is rethrown.
    /// </summary>
    public static T Open<T>(
        string path,
        ReadOnlySpan<byte> magic,
        int minimumRecordLength,
        bool allowsSparseEntries,
        string contentType,
        Func<SafeFileHandle, Index, T> createLibrary)
    {
        SafeFileHandle handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            FileOptions.RandomAccess);

        try
        {
            Index index = ReadIndex(
                handle,
                RandomAccess.GetLength(handle),
                magic,
                minimumRecordLength,
                allowsSparseEntries,
                contentType);

            return createLibrary(handle, index);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private static Index ReadIndex(
        SafeFileHandle handle,
        long fileLength,
        ReadOnlySpan<byte> magic,
        int minimumRecordLength,
        bool allowsSparseEntries,
        string contentType)
    {
        Span<byte> header = stackalloc byte[HeaderLength];
        ReadExactly(handle, header, 0);

        if (!header[..4].SequenceEqual(magic))
            throw new InvalidDataException($"The file is not a PrivoRa {contentType} library.");

        var version = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        var entryLength = version switch
        {
            NumericVersion => NumericIndexEntryLength,
            NamedVersion => NamedIndexEntryLength,
            _ => throw new InvalidDataException($"Unsupported runtime {contentType} library version {version}.")
        };
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]);

        // The count is checked against int.MaxValue before the cast to int, so a large unsigned
        // value cannot turn negative and slip past ValidateEntryCount.
        if (count > int.MaxValue)
            throw new InvalidDataException($"The runtime {contentType} library contains too many index entries.");

        ValidateEntryCount((int)count, contentType);

        var indexLength = checked((long)count * entryLength);
        var dataOffset = HeaderLength + indexLength;
        // The whole index must fit inside the file before it is allocated and read in one piece,
        // which bounds the buffer by the real file size.
        if (dataOffset > fileLength || indexLength > int.MaxValue)
            throw new InvalidDataException($"The runtime {contentType} library index is incomplete.");

        var encodedIndex = GC.AllocateUninitializedArray<byte>((int)indexLength);
        ReadExactly(handle, encodedIndex, HeaderLength);

        if (version == NumericVersion)
        {
            var entries = ReadNumericIndex(
                encodedIndex,
                dataOffset,
                fileLength,
                minimumRecordLength,
                allowsSparseEntries,
                contentType);

            // Numeric libraries carry no names, so an empty names array is returned and IsNamed is
            // false.
            return new Index(entries, [], false);
        }

        return ReadNamedIndex(handle, encodedIndex, dataOffset, fileLength, minimumRecordLength, contentType);
    }

    /// <summary>
    /// Builds a case-insensitive lookup from name to index position; duplicates throw instead of
    /// being silently overwritten.
    /// </summary>
    public static Dictionary<string, int> CreateNameIndex(IReadOnlyList<string> names, string contentType)
    {
        var result = new Dictionary<string, int>(names.Count, StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < names.Count; i++)
        {
            if (!result.TryAdd(names[i], i))
                throw new InvalidDataException($"The runtime {contentType} library contains duplicate name '{names[i]}'.");
        }

        return result;
    }

    /// <summary>
    /// RandomAccess.Read may return fewer bytes than requested, so the loop continues from the
    /// advanced file offset until the span is full. A zero-byte read means the file ended first.
    /// </summary>
    public static void ReadExactly(SafeFileHandle handle, Span<byte> destination, long fileOffset)
    {
        var read = 0;

        while (read < destination.Length)
        {
            var count = RandomAccess.Read(handle, destination[read..], fileOffset + read);

            if (count == 0)
                throw new EndOfStreamException("The runtime library ended unexpectedly.");

            read += count;
        }
    }

    /// <summary>
    /// Records must follow one another without gaps, starting right after the index, and the last
    /// one must end exactly at the file length. A sparse (0,0) entry is skipped without moving the
    /// expected offset and stays a default entry in the result.
    /// </summary>
    private static IndexEntry[] ReadNumericIndex(
        ReadOnlySpan<byte> encodedIndex,
        long dataOffset,
        long fileLength,
        int minimumRecordLength,
        bool allowsSparseEntries,
        string contentType)
    {
        var entries = new IndexEntry[encodedIndex.Length / NumericIndexEntryLength];
        long expectedOffset = dataOffset;

        for (var i = 0; i < entries.Length; i++)
        {
            ReadOnlySpan<byte> encoded = encodedIndex.Slice(i * NumericIndexEntryLength, NumericIndexEntryLength);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(encoded);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(encoded[4..]);

            if (allowsSparseEntries && offset == 0 && length == 0)
                continue;

            ValidateRecord(offset, length, ref expectedOffset, fileLength, minimumRecordLength, contentType);
            entries[i] = new IndexEntry(offset, length);
        }

        EnsureFullyIndexed(expectedOffset, fileLength, contentType);
        return entries;
    }

    /// <summary>
    /// The first pass decodes names, which must follow one another without gaps from the end of the
    /// index. The second pass checks records, which must start where the names end. Both passes
    /// read the same encoded entries: bytes 0–7 hold the record position and bytes 8–15 hold the
    /// name position.
    /// </summary>
    private static Index ReadNamedIndex(
        SafeFileHandle handle,
        ReadOnlySpan<byte> encodedIndex,
        long nameDataOffset,
        long fileLength,
        int minimumRecordLength,
        string contentType)
    {
        var count = encodedIndex.Length / NamedIndexEntryLength;
        var entries = new IndexEntry[count];
        var names = new string[count];
        long expectedNameOffset = nameDataOffset;

        for (var i = 0; i < count; i++)
        {
            ReadOnlySpan<byte> encoded = encodedIndex.Slice(i * NamedIndexEntryLength, NamedIndexEntryLength);
            var nameOffset = BinaryPrimitives.ReadUInt32LittleEndian(encoded[8..]);
            var nameLength = BinaryPrimitives.ReadUInt32LittleEndian(encoded[12..]);

            // Every named entry needs a non-empty name, so named libraries have no sparse entries.
            if (nameLength == 0 || nameOffset != expectedNameOffset || nameLength > 1024)
                throw new InvalidDataException($"The runtime {contentType} library contains an invalid name entry.");

            expectedNameOffset = checked((long)nameOffset + nameLength);

            // The 64 MiB limit applies to the running total of name bytes measured from the start
            // of the name block.
            if (expectedNameOffset > fileLength || expectedNameOffset - nameDataOffset > 64 * 1024 * 1024)
                throw new InvalidDataException($"A runtime {contentType} name exceeds the library length.");

            var encodedName = GC.AllocateUninitializedArray<byte>((int)nameLength);
            ReadExactly(handle, encodedName, nameOffset);
            names[i] = RuntimeLibraryName.Decode(encodedName, contentType);
        }

        long expectedDataOffset = expectedNameOffset;

        for (var i = 0; i < count; i++)
        {
            ReadOnlySpan<byte> encoded = encodedIndex.Slice(i * NamedIndexEntryLength, NamedIndexEntryLength);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(encoded);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(encoded[4..]);

            ValidateRecord(offset, length, ref expectedDataOffset, fileLength, minimumRecordLength, contentType);
            entries[i] = new IndexEntry(offset, length);
        }

        EnsureFullyIndexed(expectedDataOffset, fileLength, contentType);
        return new Index(entries, names, true);
    }

    /// <summary>
    /// Checks one record against the running expected offset and, on success, advances that offset
    /// to the record's end so the next record must start there.
    /// </summary>
    private static void ValidateRecord(
        uint offset,
        uint length,
        ref long expectedOffset,
        long fileLength,
        int minimumRecordLength,
        string contentType)
    {
        // The minimum length is chosen by the caller; the 256 MiB upper bound is the same one
        // ValidateRecordLength enforces when writing.
        if (length < minimumRecordLength || length > 256 * 1024 * 1024 || offset != expectedOffset)
            throw new InvalidDataException($"The runtime {contentType} library contains an invalid index entry.");

        expectedOffset = checked((long)offset + length);
        if (expectedOffset > fileLength)
            throw new InvalidDataException($"A runtime {contentType} record exceeds the library length.");
    }

    /// <summary>
    /// A mismatch means either a gap after the last record or extra bytes at the end of the file.
    /// </summary>
    private static void EnsureFullyIndexed(long expectedOffset, long fileLength, string contentType)
    {
        if (expectedOffset != fileLength)
            throw new InvalidDataException($"The runtime {contentType} library contains trailing or unindexed data.");
    }

    private static void EnsureVersionSize(long length, string contentType, uint version, string section = "library")
    {
        if (length > uint.MaxValue)
            throw new InvalidDataException($"The runtime {contentType} library {section} exceeds the version {version} size limit.");
    }

    private static void ValidateEntryCount(int count, string contentType)
    {
        // Negative counts are rejected as well, so the limit check covers both directions.
        if (count is < 0 or > 1_000_000)
            throw new InvalidDataException(
                $"The runtime {contentType} library cannot contain more than {1_000_000:N0} entries.");
    }

    private static void ValidateRecordLength(int length, string contentType)
    {
        if (length is < 0 or > 256 * 1024 * 1024)
            throw new InvalidDataException($"A runtime {contentType} record exceeds the supported size.");
    }

    /// <summary>
    /// Offset is an absolute file position. In numeric libraries, a (0,0) entry marks an empty
    /// slot.
    /// </summary>
    public readonly record struct IndexEntry(uint Offset, uint Length);

    public readonly record struct NamedIndexEntry(uint Offset, uint Length, uint NameOffset, uint NameLength);

    public readonly record struct NumericPlan(IndexEntry[] Entries, long FileLength);

    public readonly record struct NamedPlan(byte[][] Names, NamedIndexEntry[] Entries, long FileLength);

    /// <summary>
    /// For numeric libraries Names is empty. For named libraries Names[i] belongs to Entries[i].
    /// </summary>
    public readonly record struct Index(IndexEntry[] Entries, string[] Names, bool IsNamed);
}
