/*
 * Wrap DirectWrite text formats and layouts so that disposing the wrapper releases them. The
 * layout wrapper adds hit-testing in layout coordinates for caret placement, character picking,
 * text direction and selection rectangles. UiTextRangeStyle marks a span to underline and colour.
 */
using System.Drawing;

namespace PrivoRa.Client.Graphics;

/// <summary>
/// Start and Length are DirectWrite text positions, which count UTF-16 code units.
/// </summary>
internal readonly record struct UiTextRangeStyle(int Start, int Length, bool IsHighlighted);

internal sealed class UiTextStyle : IDisposable
{
    public UiTextStyle(Vortice.DirectWrite.IDWriteTextFormat format) => Format = format;

    internal Vortice.DirectWrite.IDWriteTextFormat Format { get; }

    public void Dispose() => Format.Dispose();
}

internal sealed class UiTextLayout : IDisposable
{
    public UiTextLayout(Vortice.DirectWrite.IDWriteTextLayout layout) => Layout = layout;

    internal Vortice.DirectWrite.IDWriteTextLayout Layout { get; }

    /// <summary>
    /// Returns the nearest caret position. A trailing hit means the point is past the middle of the
    /// character, so the result moves past it; for example, position 4 with length 1 gives 5. The
    /// checked cast throws if the value doesn't fit in an int.
    /// </summary>
    public int HitTest(PointF point)
    {
        Layout.HitTestPoint(point.X, point.Y, out var isTrailingHit, out _, out var metrics);
        return checked((int)(metrics.TextPosition + (isTrailingHit ? metrics.Length : 0U)));
    }

    /// <summary>
    /// Position always gets the nearest character, but the method returns true only when the point
    /// falls inside that character's box.
    /// </summary>
    public bool TryHitTestCharacter(PointF point, out int position)
    {
        Layout.HitTestPoint(point.X, point.Y, out _, out _, out var metrics);
        position = checked((int)metrics.TextPosition);
        return point.X >= metrics.Left && point.X < metrics.Left + metrics.Width &&
               point.Y >= metrics.Top && point.Y < metrics.Top + metrics.Height;
    }

    /// <summary>
    /// Returns a 1-unit-wide caret at the position's leading edge, as tall as the hit line.
    /// </summary>
    public RectangleF GetCaret(int position)
    {
        Layout.HitTestTextPosition(
            (uint)position, false, out var x, out var y, out var metrics);
        return new RectangleF(x, y, 1F, metrics.Height);
    }

    public bool IsRightToLeft(int position)
    {
        Layout.HitTestTextPosition(
            (uint)position, false, out _, out _, out var metrics);
        // Odd bidi levels are right-to-left. For example, level 1 is right-to-left and level 2 is
        // left-to-right.
        return metrics.BidiLevel % 2 == 1;
    }

    public RectangleF[] GetSelection(int position, int length)
    {
        // A zero length returns no rectangles without asking DirectWrite.
        if (length is 0) return [];
        // The first pass only finds how many rectangles are needed, and the second fills them. A
        // range can give several rectangles when it spans lines or direction runs.
        Layout.HitTestTextRange(
            (uint)position, (uint)length, 0F, 0F, null, out var count);
        var metrics = new Vortice.DirectWrite.HitTestMetrics[(int)count];
        Layout.HitTestTextRange(
            (uint)position, (uint)length, 0F, 0F, metrics, out _);
        return metrics
            .Select(metric => new RectangleF(
                metric.Left, metric.Top, metric.Width, metric.Height))
            .ToArray();
    }

    public void Dispose() => Layout.Dispose();
}
