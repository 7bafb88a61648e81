/*
 * Draws a travel path on the shown map as a thinned dotted trail with end and destination markers,
 * plus a destination label, each cached in its own UI texture. Draw rejects a path for another map
 * or any empty rectangle. Otherwise it rebuilds the trail texture only when its render inputs
 * change. Markers are scaled from map cells through the source rectangle into the destination
 * rectangle. Dispose releases both caches.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed class MapTravelPathOverlay : IDisposable
{
    public const float DestinationLabelHeight = 40f;
    private const int DotSpacing = 3;
    private const int MaximumRenderedMarkers = 256;
    private const float TrailMarkerSize = 2f;
    private const float DestinationMarkerSize = 5f;
    private static readonly Color4 TrailColour = new(0f, 0.9f, 1f, 0.86f);
    private static readonly Color4 DestinationColour = new(1f, 0.82f, 0.16f, 0.95f);
    private readonly UiTextureCache _cache = new();
    private readonly UiTextureCache _labelCache = new();
    /// <summary>
    /// Null until the first label is drawn, so the first call always invalidates the label cache.
    /// </summary>
    private (MapTravelDestinationSnapshot Destination, SizeF Size, UiTextStyle Style)? _labelState;
    private RenderState _state;
    /// <summary>
    /// Cleared by a rejected Draw, so the next accepted call rebuilds even if its state equals the
    /// stored one.
    /// </summary>
    private bool _stateValid;

    public void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapTravelPathSnapshot? path,
        long displayedMapId,
        RectangleF source,
        RectangleF destination,
        float cellWidth,
        float cellHeight,
        float cellOffsetX,
        float cellOffsetY)
    {
        if (path is not { } value
            || value.MapId != displayedMapId
            || source.Width <= 0f || source.Height <= 0f
            || destination.Width <= 0f || destination.Height <= 0f)
        {
            _stateValid = false;
            return;
        }

        // Count and current index sit beside the list, so progress along the same path still
        // counts as a change.
        var state = new RenderState(
            displayedMapId,
            value.Points,
            value.Points.Count,
            value.CurrentIndex,
            value.FinalDestination,
            source,
            new SizeF(destination.Width, destination.Height),
            cellWidth,
            cellHeight,
            cellOffsetX,
            cellOffsetY);
        if (!_stateValid || !_state.Equals(state))
        {
            _state = state;
            _stateValid = true;
            _cache.Invalidate();
        }

        graphicsDevice.DrawUiCache(_cache, destination, viewport.Scale.Factor, renderer =>
            DrawTrail(renderer, value, source, destination, cellWidth, cellHeight, cellOffsetX, cellOffsetY));
    }

    public void DrawDestinationLabel(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapTravelDestinationSnapshot? destination,
        RectangleF bounds,
        UiTextStyle style)
    {
        if (destination is not { } value)
            return;

        var labelState = (value, new SizeF(bounds.Width, bounds.Height), style);
        if (_labelState != labelState)
        {
            _labelState = labelState;
            _labelCache.Invalidate();
        }

        graphicsDevice.DrawUiCache(_labelCache, bounds, viewport.Scale.Factor, renderer =>
        {
            renderer.FillRounded(bounds, 5f, new Color4(0f, 0f, 0f, 0.72f));
            renderer.Text(
                value.Label,
                new RectangleF(bounds.Left + 5f, bounds.Top, bounds.Width - 10f, bounds.Height),
                style,
                DestinationColour);
        });
    }

    public void Dispose()
    {
        _cache.Dispose();
        _labelCache.Dispose();
    }

    private static void DrawTrail(
        UiRasterizer renderer,
        MapTravelPathSnapshot path,
        RectangleF source,
        RectangleF destination,
        float cellWidth,
        float cellHeight,
        float cellOffsetX,
        float cellOffsetY)
    {
        // One slot is kept for the end marker, so at most 255 trail dots are drawn.
        const int maximumTrailMarkers = MaximumRenderedMarkers - 1;
        int remaining = path.Points.Count - path.CurrentIndex;
        // Ceiling of remaining/255, but at least DotSpacing: 1000 remaining gives (1000+254)/255 =
        // 4, while 300 gives 2, raised to 3.
        int step = Math.Max(DotSpacing, (remaining + maximumTrailMarkers - 1) / maximumTrailMarkers);
        int drawn = 0;
        // Stops before the last point, which gets the larger end marker. Markers outside the
        // source rectangle don't count towards the limit.
        for (int index = path.CurrentIndex;
            index < path.Points.Count - 1 && drawn < maximumTrailMarkers;
            index += step)
        {
            if (DrawMarker(renderer, path.Points[index], TrailColour, TrailMarkerSize,
                    source, destination, cellWidth, cellHeight, cellOffsetX, cellOffsetY))
            {
                drawn++;
            }
        }

        // Skipped once the current index passes every point. When a final destination follows, the
        // path end is an intermediate stop and keeps the trail colour.
        if (path.CurrentIndex < path.Points.Count)
        {
            DrawMarker(renderer, path.Points[^1],
                path.FinalDestination is not null ? TrailColour : DestinationColour,
                DestinationMarkerSize, source, destination, cellWidth, cellHeight, cellOffsetX, cellOffsetY);
        }

        if (path.FinalDestination?.GetMarker(path.MapId) is { } point)
            DrawMarker(renderer, point, DestinationColour, DestinationMarkerSize,
                source, destination, cellWidth, cellHeight, cellOffsetX, cellOffsetY);
    }

    private static bool DrawMarker(
        UiRasterizer renderer,
        System.Drawing.Point cell,
        Color4 colour,
        float size,
        RectangleF source,
        RectangleF destination,
        float cellWidth,
        float cellHeight,
        float cellOffsetX,
        float cellOffsetY)
    {
        // Cell plus offset, times cell size, gives source pixels, tested against the half-open
        // source rectangle.
        float sourceX = (cell.X + cellOffsetX) * cellWidth;
        float sourceY = (cell.Y + cellOffsetY) * cellHeight;
        if (sourceX < source.Left || sourceX >= source.Right || sourceY < source.Top || sourceY >= source.Bottom)
            return false;

        // Cell (10,4), offset 0.5, width 32 gives sourceX 336; with source left 320, width 640 and
        // destination left 0, width 320, x = 16·320/640 = 8, and the square is centred there.
        float x = destination.Left + (sourceX - source.Left) * destination.Width / source.Width;
        float y = destination.Top + (sourceY - source.Top) * destination.Height / source.Height;
        renderer.Fill(new RectangleF(x - size / 2f, y - size / 2f, size, size), colour);
        return true;
    }

    /// <summary>
    /// Only the destination size, not its position, is part of the cache key.
    /// </summary>
    private readonly record struct RenderState(
        long MapId,
        IReadOnlyList<System.Drawing.Point> Points,
        int PointCount,
        int CurrentIndex,
        MapTravelDestinationSnapshot? FinalDestination,
        RectangleF Source,
        SizeF DestinationSize,
        float CellWidth,
        float CellHeight,
        float CellOffsetX,
        float CellOffsetY);
}
