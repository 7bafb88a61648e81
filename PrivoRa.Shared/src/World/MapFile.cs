/*
 * Converts between MapData and a little-endian binary layout with four parts: a 16-byte header
 * (magic, version, width, height), one collision byte per cell, a table of cellCount + 1 uint32
 * payload offsets, and variable-length cell payloads. Write makes two passes over the cells: the
 * first sizes the whole buffer and the second fills it. Read parses the header through ReadLayout
 * and checks the collision bytes and offset table with ValidateIndex before it slices any payload.
 * It then decodes each cell from its own slice and passes the array to MapData.FromOwnedCells,
 * which checks that floor layers sit on even anchors.
 */
using System.Buffers.Binary;

namespace PrivoRa.Shared.World;

/// <summary>
/// Ametrine-native map file format.
/// </summary>
public static class MapFile
{
    /// <summary>
    /// Current persisted layout, identified as format version one in the file header.
    /// </summary>
    public const uint CurrentVersion = 1;

    public const string FileExtension = ".mamap";

    private static ReadOnlySpan<byte> Magic => "MAMP"u8;
    /// <summary>
    /// Four bytes each for magic, version, width and height.
    /// </summary>
    internal const int HeaderLength = 16;
    /// <summary>
    /// Four-byte library ID, four-byte image index, one frame-count byte and one flags byte.
    /// </summary>
    internal const int LayerLength = 10;
    /// <summary>
    /// The two-byte cell head plus three full layers: 2 + 3 × 10.
    /// </summary>
    internal const int MaximumCellPayloadLength = 32;

    /// <summary>
    /// Bits in a cell's first payload byte; each set bit means one 10-byte layer follows, in floor,
    /// middle, front order.
    /// </summary>
    private const byte FloorFlag = 1 << 0;
    private const byte MiddleFlag = 1 << 1;
    private const byte FrontFlag = 1 << 2;
    private const byte KnownCellFlags = FloorFlag | MiddleFlag | FrontFlag;

    /// <summary>
    /// Bits in a layer's last byte; they reuse the cell-flag bit values but live in a different
    /// byte.
    /// </summary>
    private const byte BlendFlag = 1 << 0;
    private const byte IgnoreImageOffsetFlag = 1 << 1;
    private const byte DrawOnFloorFlag = 1 << 2;
    private const byte KnownLayerFlags =
        BlendFlag | IgnoreImageOffsetFlag | DrawOnFloorFlag;

    /// <summary>
    /// Opens a map for random access.
    /// </summary>
    public static MapFileReader Open(string path)
    {
        var handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            FileOptions.RandomAccess);

        // On failure the handle is disposed before rethrowing; on success it stays open and goes
        // into the returned reader.
        try { return MapFileReader.Create(handle); }
        catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// Reads a version 1 map from <paramref name="data"/>.
    /// </summary>
    public static MapData Read(ReadOnlySpan<byte> data)
    {
        // The whole span is the file, so its length also fixes the payload length.
        var layout = ReadLayout(data, data.Length);
        var blocked = data.Slice(HeaderLength, layout.CellCount);
        var offsets = ReadOffsets(
            data.Slice(layout.OffsetTableStart, layout.OffsetTableLength),
            layout.CellCount);
        // Validation comes before the loop so every offset pair used below is known to be ordered,
        // to span 2, 12, 22 or 32 bytes, and to stay inside the payload.
        ValidateIndex(blocked, offsets, layout.PayloadLength);

        var payload = data.Slice(layout.PayloadStart);
        var cells = new MapCell[layout.CellCount];
        for (var cellIndex = 0; cellIndex < cells.Length; cellIndex++)
        {
            var offset = (int)offsets[cellIndex];
            // For example, offsets 0, 2, 14 give cell 0 two bytes (no layers) and cell 1 twelve
            // bytes (one layer).
            var length = (int)(offsets[cellIndex + 1] - offsets[cellIndex]);
            cells[cellIndex] = ReadCellPayload(payload.Slice(offset, length), blocked[cellIndex] != 0);
        }

        // The array goes to MapData without a copy; floor layers on odd coordinates are rejected
        // there.
        return MapData.FromOwnedCells(layout.Width, layout.Height, cells);
    }

    /// <summary>
    /// Serializes a map to the version 1 format.
    /// </summary>
    public static byte[] Write(MapData map)
    {
        ArgumentNullException.ThrowIfNull(map);

        var cellCount = map.Cells.Length;
        // One extra entry closes the last cell's range; a 2×2 map gets 5 entries, 20 bytes.
        var offsetTableLength = checked((cellCount + 1) * 4);
        var payloadLength = 0;
        // This first pass lets the buffer be allocated once; checked arithmetic throws instead of
        // wrapping on huge maps.
        foreach (var cell in map.Cells)
            payloadLength = checked(payloadLength + GetCellPayloadLength(cell));

        var blockedStart = HeaderLength;
        var offsetTableStart = blockedStart + cellCount;
        var payloadStart = offsetTableStart + offsetTableLength;
        var data = new byte[checked(payloadStart + payloadLength)];

        Magic.CopyTo(data);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), CurrentVersion);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), map.Width);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(12), map.Height);

        var payloadOffset = 0;
        for (var cellIndex = 0; cellIndex < cellCount; cellIndex++)
        {
            var cell = map.Cells[cellIndex];
            // Only 0 and 1 are written, the only values ValidateIndex accepts.
            data[HeaderLength + cellIndex] = cell.Blocked ? (byte)1 : (byte)0;
            // Offsets are relative to payloadStart, not to the file start, so the first cell is
            // always at 0.
            BinaryPrimitives.WriteUInt32LittleEndian(
                data.AsSpan(offsetTableStart + cellIndex * 4),
                (uint)payloadOffset);
            WriteCellPayload(data.AsSpan(payloadStart + payloadOffset), cell);
            payloadOffset += GetCellPayloadLength(cell);
        }
        // The closing entry equals the total payload length, which the reader compares against the
        // bytes that remain after the offset table.
        BinaryPrimitives.WriteUInt32LittleEndian(
            data.AsSpan(offsetTableStart + cellCount * 4),
            (uint)payloadOffset);

        return data;
    }

    internal readonly record struct MapLayout(
        int Width,
        int Height,
        int CellCount,
        int OffsetTableStart,
        int OffsetTableLength,
        int PayloadStart,
        long PayloadLength);

    /// <summary>
    /// The header and file length are taken separately, so a caller can check a file from its first
    /// 16 bytes alone. For a 2×2 map: cellCount 4, offset table at 20 with length 20, payload at
    /// 40.
    /// </summary>
    internal static MapLayout ReadLayout(ReadOnlySpan<byte> header, long fileLength)
    {
        if (header.Length < HeaderLength || !header[..Magic.Length].SequenceEqual(Magic))
            throw new InvalidDataException("The file is not a PrivoRa map.");

        var version = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        if (version != CurrentVersion)
            throw new InvalidDataException($"Unsupported PrivoRa map version {version}.");

        var width = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        var height = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
        int cellCount;
        // Dimension errors are rethrown as InvalidDataException, so malformed files raise a single
        // exception type.
        try { cellCount = MapData.GetCellCount(width, height); }
        catch (ArgumentOutOfRangeException ex)
        {
            throw new InvalidDataException("The PrivoRa map dimensions are invalid.", ex);
        }

        var offsetTableStart = checked(HeaderLength + cellCount);
        var offsetTableLength = checked((cellCount + 1) * 4);
        var payloadStart = checked(offsetTableStart + offsetTableLength);
        if (fileLength < payloadStart)
            throw new InvalidDataException("The PrivoRa map is incomplete.");

        var payloadLength = fileLength - payloadStart;
        // Offsets are uint32, so payload bytes beyond uint.MaxValue could not be addressed.
        if (payloadLength > uint.MaxValue)
            throw new InvalidDataException("The PrivoRa map payload exceeds the version 1 limit.");

        return new MapLayout(width, height, cellCount, offsetTableStart, offsetTableLength, payloadStart, payloadLength);
    }

    /// <summary>
    /// The span must hold at least (cellCount + 1) × 4 bytes, or the read of the last entry throws.
    /// </summary>
    internal static uint[] ReadOffsets(ReadOnlySpan<byte> data, int cellCount)
    {
        var offsets = new uint[cellCount + 1];
        for (var index = 0; index < offsets.Length; index++)
            offsets[index] = BinaryPrimitives.ReadUInt32LittleEndian(data[(index * 4)..]);
        return offsets;
    }

    internal static void ValidateIndex(ReadOnlySpan<byte> blocked, ReadOnlySpan<uint> offsets, long payloadLength)
    {
        foreach (var value in blocked)
            if (value > 1) throw new InvalidDataException("The PrivoRa map contains an invalid collision value.");
        if (offsets[0] != 0) throw new InvalidDataException("The PrivoRa map payload index has an invalid origin.");

        for (var index = 0; index < blocked.Length; index++)
        {
            // The condition rejects decreasing pairs and any length other than the two-byte head
            // plus zero to three 10-byte layers.
            var length = offsets[index + 1] - offsets[index];
            if (offsets[index + 1] < offsets[index] ||
                length is not 2 and not 12 and not 22 and not 32)
            {
                throw new InvalidDataException("The PrivoRa map payload index is invalid.");
            }
        }

        // Requiring equality leaves no unindexed trailing bytes and keeps every slice inside the
        // payload.
        if (offsets[^1] != payloadLength)
            throw new InvalidDataException("The PrivoRa map payload index does not match the file length.");
    }

    /// <summary>
    /// The index length only says how many layers a cell has, and the flags say which ones.
    /// Recomputing the length from the flags ties the two together: flags 0b101 (floor and front)
    /// must come with 22 bytes.
    /// </summary>
    internal static MapCell ReadCellPayload(ReadOnlySpan<byte> data, bool blocked)
    {
        var flags = data[0];
        if ((flags & ~KnownCellFlags) != 0)
            throw new InvalidDataException("The PrivoRa map contains unsupported cell flags.");

        var expectedLength = 2;
        if ((flags & FloorFlag) != 0) expectedLength += LayerLength;
        if ((flags & MiddleFlag) != 0) expectedLength += LayerLength;
        if ((flags & FrontFlag) != 0) expectedLength += LayerLength;
        if (data.Length != expectedLength)
            throw new InvalidDataException("The PrivoRa map cell does not match its payload index.");

        var offset = 2;
        // Layers are read in a fixed floor, middle, front order that matches WriteCellPayload;
        // ReadLayer advances offset each time.
        MapLayer? floor = (flags & FloorFlag) == 0 ? null : ReadLayer(data, ref offset);
        MapLayer? middle = (flags & MiddleFlag) == 0 ? null : ReadLayer(data, ref offset);
        MapLayer? front = (flags & FrontFlag) == 0 ? null : ReadLayer(data, ref offset);

        // Byte 1 is light and takes any value from 0 to 255 without checks.
        return new MapCell(blocked, data[1], floor, middle, front);
    }

    private static int GetCellPayloadLength(MapCell cell)
    {
        var length = 2;
        if (cell.Floor != null) length += LayerLength;
        if (cell.Middle != null) length += LayerLength;
        if (cell.Front != null) length += LayerLength;
        return length;
    }

    private static MapLayer ReadLayer(ReadOnlySpan<byte> data, ref int offset)
    {
        var libraryId = BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);
        var imageIndex = BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 4)..]);
        var animationFrameCount = data[offset + 8];
        var flags = data[offset + 9];
        // The offset advances before the flags are checked; on an exception the caller's offset is
        // not used again.
        offset += LayerLength;

        if ((flags & ~KnownLayerFlags) != 0)
            throw new InvalidDataException("The PrivoRa map contains unsupported layer flags.");

        // The MapLayer constructor rejects negative IDs and indexes, and DrawOnFloor without
        // Blend. Its ArgumentException is rethrown as InvalidDataException.
        try
        {
            return new MapLayer(
                libraryId,
                imageIndex,
                animationFrameCount,
                (flags & BlendFlag) != 0,
                (flags & IgnoreImageOffsetFlag) != 0,
                (flags & DrawOnFloorFlag) != 0);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("The PrivoRa map contains an invalid layer reference.", ex);
        }
    }

    /// <summary>
    /// The span must hold at least GetCellPayloadLength(cell) bytes; the layer order must match
    /// ReadCellPayload.
    /// </summary>
    private static void WriteCellPayload(Span<byte> data, MapCell cell)
    {
        byte flags = 0;
        if (cell.Floor is not null) flags |= FloorFlag;
        if (cell.Middle is not null) flags |= MiddleFlag;
        if (cell.Front is not null) flags |= FrontFlag;

        data[0] = flags;
        data[1] = cell.Light;
        var offset = 2;
        if (cell.Floor is {} floor) WriteLayer(data, ref offset, floor);
        if (cell.Middle is {} middle) WriteLayer(data, ref offset, middle);
        if (cell.Front is {} front) WriteLayer(data, ref offset, front);
    }

    private static void WriteLayer(Span<byte> data, ref int offset, MapLayer layer)
    {
        BinaryPrimitives.WriteInt32LittleEndian(data[offset..], layer.LibraryId);
        BinaryPrimitives.WriteInt32LittleEndian(data[(offset + 4)..], layer.ImageIndex);
        data[offset + 8] = layer.AnimationFrameCount;

        byte flags = 0;
        if (layer.Blend) flags |= BlendFlag;
        if (layer.IgnoreImageOffset) flags |= IgnoreImageOffsetFlag;
        if (layer.DrawOnFloor) flags |= DrawOnFloorFlag;
        data[offset + 9] = flags;
        offset += LayerLength;
    }
}
