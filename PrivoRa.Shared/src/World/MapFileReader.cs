/*
 * Serves single map cells and rectangular regions straight from an open file handle, keeping in
 * memory only one blocked byte per cell and the payload offset table. Create reads the 16-byte
 * header, the blocked bytes that follow it and the offset table, checks them through MapFile, and
 * only then builds the reader through the private constructor. ReadCell and ReadRegion use
 * adjacent offset entries to find each variable-length cell payload, read those bytes at absolute
 * positions, decode them with MapFile.ReadCellPayload and pass each cell to MapData.ValidateCell.
 * Every read is positional, so calls share no file cursor, and the reader owns the handle until
 * Dispose.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Microsoft.Win32.SafeHandles;

namespace PrivoRa.Shared.World;

/// <summary>Reads individual AMEG cells without allocating a complete map.</summary>
public sealed class MapFileReader : IMapCellSource, IDisposable
{
    private readonly SafeFileHandle _handle;
    /// <summary>
    /// One byte per cell in row-major order, indexed as x + y * Width; any nonzero byte marks the
    /// cell blocked.
    /// </summary>
    private readonly byte[] _blocked;
    /// <summary>
    /// Payload positions relative to _payloadStart: cell i runs from offsets[i] up to offsets[i +
    /// 1], so the last cell's length comes from the entry after it.
    /// </summary>
    private readonly uint[] _offsets;
    /// <summary>
    /// Absolute file position of the payload area, added to every offset before a read.
    /// </summary>
    private readonly long _payloadStart;
    private MapFileReader(SafeFileHandle handle, int width, int height, byte[] blocked, uint[] offsets, long payloadStart)
    {
        _handle = handle;
        Width = width;
        Height = height;
        _blocked = blocked;
        _offsets = offsets;
        _payloadStart = payloadStart;
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>Checks the compact meta bit without decompressing or allocating the tile.</summary>
    public bool IsBlocked(int x, int y) => _blocked[x + y * Width] != 0;
    /// <summary>
    /// The length is the gap between adjacent offsets, so entries 40 and 47 give a 7-byte read at
    /// _payloadStart + 40. The 32-byte stack buffer avoids a heap allocation, and a payload longer
    /// than 32 bytes makes the slice throw.
    /// </summary>
    public MapCell ReadCell(int x, int y)
    {
        int index = x + y * Width;
        int length = (int)(_offsets[index + 1] - _offsets[index]);
        Span<byte> payload = stackalloc byte[32];
        ReadExactly(_handle, payload[..length], _payloadStart + _offsets[index]);
        MapCell cell = MapFile.ReadCellPayload(payload[..length], _blocked[index] != 0);
        MapData.ValidateCell(x, y, cell);
        return cell;
    }
    /// <summary>
    /// Cells are stored row-major, so one region row is a contiguous run of offsets and is fetched
    /// with a single read, then split into cells. On a map 10 wide, a region at (2, 1) with width 3
    /// starts its first row at index 12 and reads from offsets[12] up to offsets[15]. Results go
    /// into destination row-major, with the region width as the stride.
    /// </summary>
    public void ReadRegion(int x, int y, int width, int height, Span<MapCell> destination)
    {
        ValidateRegion(x, y, width, height, destination.Length);
        // One buffer is reused for every row and sized at 32 bytes per cell; checked turns an
        // overflowing size into an OverflowException.
        byte[] payload = new byte[checked(width * 32)];
        for (int row = 0; row < height; row++)
        {
            int start = x + (y + row) * Width;
            uint payloadStart = _offsets[start];
            int payloadLength = (int)(_offsets[start + width] - payloadStart);
            Span<byte> rowPayload = payload.AsSpan(0, payloadLength);
            ReadExactly(_handle, rowPayload, _payloadStart + payloadStart);
            for (int column = 0; column < width; column++)
            {
                int index = start + column;
                // Each cell offset is rebased to the row's first payload byte so that it indexes
                // into rowPayload.
                int offset = (int)(_offsets[index] - payloadStart);
                int length = (int)(_offsets[index + 1] - _offsets[index]);
                MapCell cell = MapFile.ReadCellPayload(rowPayload.Slice(offset, length), _blocked[index] != 0);
                MapData.ValidateCell(x + column, y + row, cell);
                destination[column + row * width] = cell;
            }
        }
    }
    public void Dispose() => _handle.Dispose();
    /// <summary>
    /// Reads in layout order: the 16-byte header, the blocked bytes at offset 16, then the offset
    /// table wherever the layout places it. The index is validated against the payload length
    /// before a reader exists, so cell reads only ever run against an index that passed that check.
    /// </summary>
    internal static MapFileReader Create(SafeFileHandle handle)
    {
        long fileLength = RandomAccess.GetLength(handle);
        Span<byte> header = stackalloc byte[16];
        ReadExactly(handle, header, 0L);
        MapFile.MapLayout layout = MapFile.ReadLayout(header, fileLength);
        byte[] blocked = new byte[layout.CellCount];
        ReadExactly(handle, blocked, 16L);
        byte[] offsetBytes = new byte[layout.OffsetTableLength];
        ReadExactly(handle, offsetBytes, layout.OffsetTableStart);
        uint[] offsets = MapFile.ReadOffsets(offsetBytes, layout.CellCount);
        MapFile.ValidateIndex(blocked, offsets, layout.PayloadLength);
        return new MapFileReader(handle, layout.Width, layout.Height, blocked, offsets, layout.PayloadStart);
    }
    private void ValidateRegion(int x, int y, int width, int height, int destinationLength)
    {
        // Casting to long keeps x + width from overflowing before the bound check; zero or
        // negative sizes are rejected as well.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 ||
            x + (long)width > Width || y + (long)height > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "The requested region is outside the map.");
        }
        // checked makes an overflowing width * height throw rather than wrap into a small length
        // that would pass the check.
        if (destinationLength < checked(width * height))
        {
            throw new ArgumentException("The destination is too small for the requested region.", "destination");
        }
    }
    // FileStream/RandomAccess.Read may legally return a short nonzero count,
    // especially on network filesystems. Never treat that as end-of-map.
    private static void ReadExactly(SafeFileHandle handle, Span<byte> destination, long fileOffset)
    {
        int readTotal = 0;
        while (readTotal < destination.Length)
        {
            int read = RandomAccess.Read(handle, destination[readTotal..], fileOffset + readTotal);
            // A zero count means the file ended before the span was filled.
            if (read == 0) throw new InvalidDataException("The PrivoRa map is incomplete.");
            readTotal += read;
        }
    }
}
