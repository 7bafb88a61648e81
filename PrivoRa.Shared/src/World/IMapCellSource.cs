/*
 * Describes a grid of map cells with a width and height, a blocked test for each cell, and a copy
 * of a rectangular region into a span the caller provides.
 */
namespace PrivoRa.Shared.World;

public interface IMapCellSource
{
    int Width { get; }
    int Height { get; }

    bool IsBlocked(int x, int y);
    void ReadRegion(int x, int y, int width, int height, Span<MapCell> destination);
}
