namespace PrivoRa.Shared.World;

/// <summary>
/// World map consisting of one <see cref="MapCell"/> for each map cell.
/// </summary>
public sealed class MapData : IMapCellSource
{
    /// <summary>
    /// Maximum number of map cells supported by version 1 of the Ametrine map format.
    /// </summary>
    public const int MaximumCellCount = 1024 * 1024 * 16; // 16777216

    /// <summary>
    /// Owned by this instance. The private constructor stores a caller's array without copying it,
    /// so only arrays nobody else writes to may reach it.
    /// </summary>
    private readonly MapCell[] _cells;

    /// <summary>
    /// Creates a map from <paramref name="cells"/>, which must be ordered in row-major order.
    /// </summary>
    public MapData(int width, int height, IReadOnlyList<MapCell> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);

        // Validates the dimensions before any cell is read, so a mismatch against cells.Count is
        // reported only for dimensions that are legal.
        var cellCount = GetCellCount(width, height);
        if (cells.Count != cellCount)
            throw new ArgumentException("The map cell count does not match its dimensions.", nameof(cells));

        Width = width;
        Height = height;

        _cells = new MapCell[cellCount];
        for (var index = 0; index < cellCount; index++)
        {
            var cell = cells[index];
            // The row-major index splits as x = index % width and y = index / width. On a 5-wide
            // map, index 7 is (2, 1).
            ValidateCell(index % width, index / width, cell);
            _cells[index] = cell;
        }
    }

    /// <summary>
    /// Takes ownership of the array without copying or validating it. Callers must have checked the
    /// dimensions and every cell already.
    /// </summary>
    private MapData(int width, int height, MapCell[] cells)
    {
        Width = width;
        Height = height;
        _cells = cells;
    }

    /// <summary>
    /// Number of map cells per row.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Number of map cells in each column.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// All cells arranged in row-major order.
    /// </summary>
    public ReadOnlySpan<MapCell> Cells => _cells;

    /// <summary>
    /// Returns whether the cell at map-cell coordinates (<paramref name="x"/>, <paramref name="y"/>)
    /// blocks movement.
    /// </summary>
    public bool IsBlocked(int x, int y) => _cells[x + y * Width].Blocked;

    /// <summary>
    /// Copies an in-bounds rectangular cell region in row-major order.
    /// </summary>
    public void ReadRegion(int x, int y, int width, int height, Span<MapCell> destination)
    {
        // Bounds and destination size are checked first, so the row copies below can't read past
        // the map or write past the destination.
        ValidateRegion(x, y, width, height, destination.Length);

        for (var row = 0; row < height; row++)
            _cells.AsSpan(x + (y + row) * Width, width).CopyTo(destination.Slice(row * width, width));
    }

    /// <summary>
    /// Used by MapFile.Read, which has already derived the cell count from the header dimensions.
    /// Each cell is checked here for the floor anchor rule.
    /// </summary>
    internal static MapData FromOwnedCells(int width, int height, MapCell[] cells)
    {
        for (var index = 0; index < cells.Length; index++)
            ValidateCell(index % width, index / width, cells[index]);

        return new MapData(width, height, cells);
    }

    internal static void ValidateCell(int x, int y, MapCell cell)
    {
        // A floor layer may only sit where both x and y are even. (2, 4) is allowed, while (3, 4)
        // or (2, 5) throws.
        if (cell.Floor != null && ((x | y) & 1) != 0)
            throw new InvalidDataException("Map floor layers must be stored on even two-cell anchors.");
    }

    internal static int GetCellCount(int width, int height)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Map width must be positive.");
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), "Map height must be positive.");

        // The multiplication is done in long so large dimensions can't wrap around before the
        // limit check. 4096 × 4096 = 16777216 is the largest square allowed.
        var cellCount = (long)width * height;
        if (cellCount > MaximumCellCount)
            throw new ArgumentOutOfRangeException(nameof(width), "The map exceeds the version 1 cell limit.");

        return (int)cellCount;
    }

    private void ValidateRegion(int x, int y, int width, int height, int destinationLength)
    {
        // Adds in long so x + width can't overflow int and slip past the bounds test.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 ||
            x + (long)width > Width || y + (long)height > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "The requested region is outside the map.");
        }

        // Safe from overflow because the region already fits inside a map of at most 16777216
        // cells.
        if (destinationLength < checked(width * height))
            throw new ArgumentException("The destination is too small for the requested region.", "destination");
    }
}
