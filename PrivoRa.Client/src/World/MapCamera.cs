/*
 * Maps between map cells and screen pixels for a grid of cells 48 wide and 32 high, keeping the
 * tracked map cell near the viewport's centre. Update takes the current cell and a movement offset
 * and, on any change, recomputes the top-left cell StartX/StartY through Resize. It returns
 * whether anything changed. The whole-pixel part of the negated offset moves cells in
 * CellToScreen, and the fractional part is exposed separately as LayerOffset.
 */
using System;
using System.Drawing;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client.World;

internal sealed class MapCamera
{
    private int _mapX;
    private int _mapY;
    private PointF _presentationOffset;
    private UiViewport _viewport;

    public MapCamera(
        int mapX,
        int mapY,
        UiViewport viewport)
    {
        _mapX = mapX;
        _mapY = mapY;
        Resize(viewport);
    }

    public int StartX { get; private set; }

    public int StartY { get; private set; }

    /// <summary>
    /// Fractional part of the offset, always in [0, 1): an offset of -3.25 floors to -4, leaving
    /// 0.75.
    /// </summary>
    public PointF LayerOffset => new(
        _presentationOffset.X - MathF.Floor(_presentationOffset.X),
        _presentationOffset.Y - MathF.Floor(_presentationOffset.Y));

    public void Resize(UiViewport viewport)
    {
        _viewport = viewport;
        // Integer division halves whole cells only: an 800-wide viewport fits 16 cells, giving 8,
        // so StartX = mapX - 8.
        var halfWidth = (int)(viewport.Bounds.Width / 48.0f) / 2;
        var halfHeight = (int)(viewport.Bounds.Height / 32.0f) / 2;
        StartX = _mapX - halfWidth;
        StartY = _mapY - halfHeight;
    }

    public bool Update(
        int mapX,
        int mapY,
        PointF movementOffset)
    {
        // The view moves opposite to the movement offset.
        var presentationOffset = new PointF(-movementOffset.X, -movementOffset.Y);
        if (_mapX == mapX &&
            _mapY == mapY &&
            _presentationOffset == presentationOffset)
        {
            return false;
        }

        _mapX = mapX;
        _mapY = mapY;
        _presentationOffset = presentationOffset;
        Resize(_viewport);
        return true;
    }

    public Rectangle GetVisibleBounds(
        int mapWidth,
        int mapHeight,
        int paddingCells)
    {
        // Partial cells count as visible. Padding is added and the result clamped to [0, map
        // size); FromLTRB makes right and bottom exclusive.
        var visibleWidth = (int)MathF.Ceiling(_viewport.Bounds.Width / 48.0f);
        var visibleHeight = (int)MathF.Ceiling(_viewport.Bounds.Height / 32.0f);
        return Rectangle.FromLTRB(
            Math.Max(0, StartX - paddingCells),
            Math.Max(0, StartY - paddingCells),
            Math.Min(mapWidth, StartX + visibleWidth + paddingCells),
            Math.Min(mapHeight, StartY + visibleHeight + paddingCells));
    }

    public int GetExtendedBottom(
        int mapHeight,
        int extraRows)
    {
        var visibleHeight = (int)MathF.Ceiling(_viewport.Bounds.Height / 32.0f);
        return Math.Min(mapHeight, StartY + visibleHeight + extraRows);
    }

    public PointF CellToScreen(
        int x,
        int y) =>
        new(
            _viewport.Bounds.Left + (x - StartX) * 48 + MathF.Floor(_presentationOffset.X),
            _viewport.Bounds.Top + (y - StartY) * 32 + MathF.Floor(_presentationOffset.Y));

    public Point ScreenToCell(PointF screen) =>
        new(
            StartX + (int)MathF.Floor((screen.X - _viewport.Bounds.Left - _presentationOffset.X) / 48.0f),
            StartY + (int)MathF.Floor((screen.Y - _viewport.Bounds.Top - _presentationOffset.Y) / 32.0f));

    public PointF TileToScreen(
        int x,
        int y,
        int imageHeight)
    {
        // Places the top of the next row and then moves up by the image height, so an image's
        // bottom sits on the bottom edge of cell y.
        var point = CellToScreen(x, y + 1);
        point.Y -= imageHeight;
        return point;
    }
}
