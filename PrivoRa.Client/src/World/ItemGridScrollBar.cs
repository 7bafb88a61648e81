/*
 * Tracks the first visible row of a grid and draws a thin vertical track just right of it, with a
 * thumb sized by the visible share of rows. The offset always stays within 0 to rowCount minus
 * visible rows. A press on the thumb starts a drag that maps thumb position linearly to an offset,
 * while a press elsewhere on the track pages by a full view. Row count is passed to each call
 * rather than stored, so the owner supplies the current value every time, and nothing here
 * responds unless rows exceed the visible count.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client.World;

internal sealed class ItemGridScrollBar
{
    private const float TrackWidth = 6;
    private const float TrackGap = 4;
    private const float MinimumThumbHeight = 24;

    private readonly int _visibleRowCount;
    private bool _dragging;
    /// <summary>
    /// Distance from the thumb's top to the pointer at grab time, so the thumb stays under the
    /// pointer instead of jumping.
    /// </summary>
    private float _thumbGrabOffset;

    public ItemGridScrollBar(int visibleRowCount)
    {
        _visibleRowCount = visibleRowCount;
    }

    public int Offset { get; private set; }
    public bool IsDragging => _dragging;

    /// <summary>
    /// Returns false when the point is off the track or the content fits, leaving the press to the
    /// grid.
    /// </summary>
    public bool BeginInteraction(PointF point, RectangleF grid, int rowCount)
    {
        RectangleF track = GetTrackBounds(grid);
        if (!track.Contains(point) || !CanScroll(rowCount))
            return false;

        RectangleF thumb = GetThumbBounds(track, rowCount);
        if (thumb.Contains(point))
        {
            _dragging = true;
            _thumbGrabOffset = point.Y - thumb.Top;
            return true;
        }

        // Pages by one view: with 4 visible rows and offset 6, a press above the thumb moves to 2.
        SetOffset(Offset + (point.Y < thumb.Top ? -_visibleRowCount : _visibleRowCount), rowCount);
        return true;
    }

    public void MoveInteraction(float pointerY, RectangleF grid, int rowCount)
    {
        RectangleF track = GetTrackBounds(grid);
        RectangleF thumb = GetThumbBounds(track, rowCount);
        float scrollableTravel = track.Height - thumb.Height;
        float thumbTop = Math.Clamp(pointerY - _thumbGrabOffset, track.Top, track.Bottom - thumb.Height);
        int maxOffset = rowCount - _visibleRowCount;
        // Example: track 200 high, 4 visible of 20 rows gives thumb 40, travel 160, max offset 16;
        // a thumb top 80 below the track top maps to 80*16/160 = 8.
        SetOffset((int)Math.Round((thumbTop - track.Top) * maxOffset / scrollableTravel), rowCount);
    }

    public bool EndInteraction()
    {
        if (!_dragging)
            return false;

        _dragging = false;
        return true;
    }

    /// <summary>
    /// Each wheel event moves exactly one row whatever its size; a positive delta moves toward the
    /// top.
    /// </summary>
    public bool Scroll(int delta, int rowCount) => SetOffset(Offset - Math.Sign(delta), rowCount);

    public void Clamp(int rowCount)
    {
        SetOffset(Offset, rowCount);
        // Ends a drag once the content no longer overflows, so no further drag moves are taken.
        if (!CanScroll(rowCount))
            _dragging = false;
    }

    public void Reset()
    {
        Offset = 0;
        _dragging = false;
    }

    /// <summary>
    /// True only when the grid can scroll and the point lies on the track.
    /// </summary>
    public bool ContainsActiveTrack(PointF point, RectangleF grid, int rowCount) =>
        CanScroll(rowCount) && GetTrackBounds(grid).Contains(point);

    public void Draw(UiRasterizer renderer, RectangleF grid, int rowCount, InterfacePalette palette)
    {
        if (!CanScroll(rowCount))
            return;

        RectangleF track = GetTrackBounds(grid);
        RectangleF thumb = GetThumbBounds(track, rowCount);
        renderer.FillRounded(track, track.Width / 2, palette.FieldBorder);
        // The thumb changes colour while dragged.
        renderer.FillRounded(thumb, thumb.Width / 2, _dragging ? palette.Border : palette.ButtonBorder);
    }

    private bool SetOffset(int offset, int rowCount)
    {
        // Max(0, …) keeps the upper bound valid when there are fewer rows than visible. Returns
        // whether the offset changed, which callers use to decide on a redraw.
        int clampedOffset = Math.Clamp(offset, 0, Math.Max(0, rowCount - _visibleRowCount));
        if (clampedOffset == Offset)
            return false;

        Offset = clampedOffset;
        return true;
    }

    private bool CanScroll(int rowCount) => rowCount > _visibleRowCount;

    private static RectangleF GetTrackBounds(RectangleF grid) =>
        new(grid.Right + TrackGap, grid.Top, TrackWidth, grid.Height);

    private RectangleF GetThumbBounds(RectangleF track, int rowCount)
    {
        if (!CanScroll(rowCount))
            return track;

        // Height is proportional to the visible share of rows but never below 24, keeping the
        // thumb grabbable in long lists.
        float thumbHeight = Math.Max(MinimumThumbHeight, track.Height * _visibleRowCount / rowCount);
        float travel = track.Height - thumbHeight;
        int maxOffset = rowCount - _visibleRowCount;
        // Offset 0 puts the thumb at the top and the max offset puts it at the bottom of its
        // travel.
        float thumbTop = track.Top + travel * Offset / maxOffset;
        return new RectangleF(track.Left, thumbTop, track.Width, thumbHeight);
    }
}
