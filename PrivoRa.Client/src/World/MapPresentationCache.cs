using System.Drawing;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>
/// Holds immutable map identity by the presentation bounds loaded from a cell source.
/// Reusable DirectX layer bindings live in <see cref="MapTextureCatalog" /> and
/// lagged disposal remains owned by the renderer, not by a retained visible frame.
/// </summary>
internal sealed class MapPresentationCache
{
    private const int PaddingCells = 4;

    private readonly IMapCellSource _source;
    private readonly MapTextureCatalog _textures;
    private Rectangle _bounds;
    private MapRenderCell[] _cells = Array.Empty<MapRenderCell>();
    private int _textureCompletionVersion = -1;

    public MapPresentationCache(IMapCellSource source, MapTextureCatalog textures)
    {
        _source = source;
        _textures = textures;
    }

    public bool HasAnimatedTerrain { get; private set; }

    public bool HasAnimatedObjects { get; private set; }

    public bool HasAnimatedAdditives { get; private set; }

    /// <summary>
    /// Cells outside the region loaded by the last Ensure are not available.
    /// </summary>
    public bool TryGetCell(int x, int y, out MapRenderCell cell)
    {
        if (!_bounds.Contains(x, y))
        {
            cell = default;
            return false;
        }

        cell = _cells[(y - _bounds.Top) * _bounds.Width + (x - _bounds.Left)];
        return true;
    }

    public bool Ensure(Rectangle requiredBounds)
    {
        var textureCompletionVersion = _textures.CompletionVersion;
        // A region is reused only while it still covers the request and no texture finished
        // loading since it was built; otherwise the layers are resolved again.
        if (_bounds.Contains(requiredBounds) &&
            _textureCompletionVersion == textureCompletionVersion)
        {
            return false;
        }

        // Padding of 4 cells on each side lets small scrolls stay inside the cached bounds.
        // Example: a request at 10,10 size 20x15 loads 6,6 to 34,29, clipped to the map edges.
        var left = Math.Max(0, requiredBounds.Left - PaddingCells);
        var top = Math.Max(0, requiredBounds.Top - PaddingCells);
        var right = Math.Min(_source.Width, requiredBounds.Right + PaddingCells);
        var bottom = Math.Min(_source.Height, requiredBounds.Bottom + PaddingCells);
        var paddedBounds = Rectangle.FromLTRB(left, top, right, bottom);
        var cells = new MapCell[paddedBounds.Width * paddedBounds.Height];
        _source.ReadRegion(paddedBounds.X, paddedBounds.Y, paddedBounds.Width, paddedBounds.Height, cells);

        var loadedCells = new MapRenderCell[cells.Length];
        for (var index = 0; index < cells.Length; index++)
        {
            var cell = cells[index];

            // The catalog owns texture residency and tiny retries for missing shared references.
            // Layer identity is immutable, while presentation selects state only when it draws.
            loadedCells[index] = new MapRenderCell(
                cell.Light,
                cell.Floor is { } floor ? _textures.Resolve(floor) : null,
                cell.Middle is { } middle ? _textures.Resolve(middle) : null,
                cell.Front is { } front ? _textures.Resolve(front) : null);
        }

        // The bounds, cells and version are swapped only after every cell is resolved, so a failed
        // read leaves the previous region in place.
        _bounds = paddedBounds;
        _cells = loadedCells;
        _textureCompletionVersion = textureCompletionVersion;
        // Layers marked to draw on the floor count as terrain; other Middle and Front layers count
        // as objects or additives depending on Blend.
        HasAnimatedTerrain = loadedCells.Any(cell =>
            cell.Floor is { IsAnimated: true } ||
            (cell.Middle is { DrawOnFloor: true, IsAnimated: true }) ||
            (cell.Front is { DrawOnFloor: true, IsAnimated: true }));
        HasAnimatedObjects = loadedCells.Any(cell =>
            cell.Middle is { Blend: false, IsAnimated: true } ||
            cell.Front is { Blend: false, IsAnimated: true });
        HasAnimatedAdditives = loadedCells.Any(cell =>
            (cell.Middle is { Blend: true, DrawOnFloor: false, IsAnimated: true }) ||
            (cell.Front is { Blend: true, DrawOnFloor: false, IsAnimated: true }));

        return true;
    }
}
