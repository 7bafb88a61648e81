// Stand-in for Vortice.DirectWrite: text formats and text layouts that the client calls. No font
// is loaded. A layout measures its text as if every character were half the font size wide and
// every line 1.25 times the font size high, wraps it at spaces to the maximum width (unless the
// format says NoWrap), aligns each line in the maximum width and the lines in the maximum height,
// and answers metrics and hit tests from that.
namespace Vortice.DirectWrite;

public enum FactoryType
{
    Shared
}

public enum FontWeight
{
    Normal = 400,
    Regular = 400,
    SemiBold = 600
}

public enum FontStyle
{
    Normal
}

public enum FontStretch
{
    Normal = 5
}

public enum TextAlignment
{
    Leading,
    Trailing,
    Center
}

public enum ParagraphAlignment
{
    Near,
    Center = 2
}

public enum ReadingDirection
{
    LeftToRight,
    RightToLeft
}

public enum WordWrapping
{
    Wrap,
    NoWrap
}

public enum TrimmingGranularity
{
    Character = 1
}

public struct Trimming
{
    public TrimmingGranularity Granularity;
}

public readonly record struct TextRange(uint StartPosition, uint Length);

public struct TextMetrics
{
    public float Width;
    public float WidthIncludingTrailingWhitespace;
    public float Height;
}

public struct HitTestMetrics
{
    public uint TextPosition;
    public uint Length;
    public float Left;
    public float Top;
    public float Width;
    public float Height;
    public uint BidiLevel;
}

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType) where T : StandInObject, new() => new();
}

public class IDWriteFactory : StandInObject
{
    /// <summary>
    /// Only the font size is kept: family, collection, weight, style, stretch and locale are
    /// ignored, so formats of the same size measure alike, whereas in DirectWrite they change the
    /// glyphs and their widths.
    /// </summary>
    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, StandInObject? fontCollection, FontWeight fontWeight,
        FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName) => new(fontSize);

    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight) =>
        new(text, textFormat, maxWidth, maxHeight);

    public IDWriteInlineObject CreateEllipsisTrimmingSign(IDWriteTextFormat textFormat) => new();
}

public class IDWriteInlineObject : StandInObject
{
}

public class IDWriteTextFormat : StandInObject
{
    internal IDWriteTextFormat(float fontSize) => FontSize = fontSize;

    internal float FontSize { get; }

    public TextAlignment TextAlignment { internal get; set; }

    public ParagraphAlignment ParagraphAlignment { internal get; set; }

    public ReadingDirection ReadingDirection { internal get; set; }

    public WordWrapping WordWrapping { internal get; set; }

    /// <summary>
    /// Trimming is ignored here: no text is cut off or replaced by the ellipsis sign, as
    /// DirectWrite does with a line that overflows the layout.
    /// </summary>
    public void SetTrimming(Trimming trimmingOptions, IDWriteInlineObject trimmingSign)
    {
    }
}

public class IDWriteTextLayout : StandInObject
{
    private readonly List<Line> _lines = [];
    private readonly float _advance;
    private readonly float _lineHeight;
    private readonly bool _rightToLeft;

    internal IDWriteTextLayout(string text, IDWriteTextFormat format, float maxWidth, float maxHeight)
    {
        Text = text;
        _advance = format.FontSize * 0.5F;
        _lineHeight = format.FontSize * 1.25F;
        _rightToLeft = format.ReadingDirection == ReadingDirection.RightToLeft;
        bool boundedWidth = maxWidth > 0 && maxWidth < 1e6F;
        int perLine = format.WordWrapping == WordWrapping.Wrap && boundedWidth && _advance > 0
            ? (int)Math.Max(1, Math.Min(int.MaxValue, Math.Floor(maxWidth / _advance)))
            : int.MaxValue;

        int paragraphStart = 0;
        while (true)
        {
            // Only LF ends a paragraph here, whereas DirectWrite also breaks lines at CR and at
            // other Unicode line and paragraph separators; here those count as ordinary
            // characters, each one advance wide.
            int paragraphEnd = text.IndexOf('\n', paragraphStart);
            if (paragraphEnd < 0)
                paragraphEnd = text.Length;
            BreakParagraph(paragraphStart, paragraphEnd, perLine);
            if (paragraphEnd == text.Length)
                break;
            paragraphStart = paragraphEnd + 1;
        }

        float width = 0, widthWithSpaces = 0;
        foreach (Line line in _lines)
        {
            width = Math.Max(width, line.Visible * _advance);
            widthWithSpaces = Math.Max(widthWithSpaces, line.Length * _advance);
        }

        float height = _lines.Count * _lineHeight;
        float top = format.ParagraphAlignment == ParagraphAlignment.Center && maxHeight > 0 && maxHeight < 1e6F
            ? (maxHeight - height) / 2
            : 0;
        for (int index = 0; index < _lines.Count; index++)
        {
            Line line = _lines[index];
            float lineWidth = line.Visible * _advance;
            // A maximum width of zero, or of 1e6 and more, counts as unbounded here: no wrapping
            // and no offset for Center or Trailing, unlike DirectWrite, which aligns in whatever
            // width it is given.
            float free = boundedWidth ? maxWidth - lineWidth : 0;
            // Leading is the left edge for left-to-right text and the right edge for right-to-left.
            float start = format.TextAlignment switch
            {
                TextAlignment.Center => free / 2,
                TextAlignment.Trailing => _rightToLeft ? 0 : free,
                _ => _rightToLeft ? free : 0
            };
            _lines[index] = line with { Left = start, Top = top + index * _lineHeight };
        }

        Metrics = new TextMetrics { Width = width, WidthIncludingTrailingWhitespace = widthWithSpaces, Height = height };
    }

    internal string Text { get; }

    public TextMetrics Metrics { get; }

    public void HitTestPoint(float pointX, float pointY, out bool isTrailingHit, out bool isInside,
        out HitTestMetrics hitTestMetrics)
    {
        // Both indexes are clamped to one step outside the text before the cast, so far points stay finite.
        int lineIndex = (int)Math.Max(-1, Math.Min(_lines.Count, Math.Floor((pointY - _lines[0].Top) / _lineHeight)));
        Line line = _lines[Math.Max(0, Math.Min(_lines.Count - 1, lineIndex))];
        float offset = _rightToLeft ? line.Left + line.Visible * _advance - pointX : pointX - line.Left;
        float cell = _advance > 0 ? offset / _advance : 0;
        int character = (int)Math.Max(-1, Math.Min(line.Length, Math.Floor(cell)));
        isTrailingHit = character >= line.Length || (character >= 0 && cell - character >= 0.5F);
        isInside = lineIndex >= 0 && lineIndex < _lines.Count && character >= 0 && character < line.Visible;
        character = Math.Max(0, Math.Min(line.Length - 1, character));
        hitTestMetrics = line.Length == 0
            ? Measure(line, line.Start, 0)
            : Measure(line, line.Start + character, 1);
        if (line.Length == 0)
            isTrailingHit = false;
    }

    public void HitTestTextPosition(uint textPosition, bool isTrailingHit, out float pointX, out float pointY,
        out HitTestMetrics hitTestMetrics)
    {
        int position = (int)Math.Min(textPosition, (uint)Text.Length);
        Line line = FindLine(position);
        int length = position < line.Start + line.Length ? 1 : 0;
        hitTestMetrics = Measure(line, position, length);
        pointX = isTrailingHit ^ _rightToLeft ? hitTestMetrics.Left + hitTestMetrics.Width : hitTestMetrics.Left;
        pointY = hitTestMetrics.Top;
    }

    /// <summary>Reports one rectangle for each line that the range covers part of.</summary>
    public void HitTestTextRange(uint textPosition, uint textLength, float originX, float originY,
        HitTestMetrics[]? hitTestMetrics, out uint actualHitTestMetricsCount)
    {
        long rangeStart = Math.Min(textPosition, (uint)Text.Length);
        long rangeEnd = Math.Min((long)textPosition + textLength, Text.Length);
        uint count = 0;
        foreach (Line line in _lines)
        {
            long start = Math.Max(rangeStart, line.Start);
            long end = Math.Min(rangeEnd, line.Start + line.Length);
            if (start >= end)
                continue;
            // A missing or short array is filled as far as it goes, and the full count is still
            // reported without error, whereas DirectWrite returns E_NOT_SUFFICIENT_BUFFER when the
            // array is too small.
            if (hitTestMetrics is not null && count < hitTestMetrics.Length)
            {
                HitTestMetrics metrics = Measure(line, (int)start, (int)(end - start));
                metrics.Left += originX;
                metrics.Top += originY;
                hitTestMetrics[count] = metrics;
            }

            count++;
        }

        actualHitTestMetricsCount = count;
    }

    public void SetUnderline(bool hasUnderline, TextRange textRange)
    {
    }

    public void SetDrawingEffect(StandInObject drawingEffect, TextRange textRange)
    {
    }

    /// <summary>
    /// Greedy wrapping: a line takes at most perLine characters and breaks after its last space,
    /// or mid-word when it has none; the spaces at a break stay on the line before it.
    /// </summary>
    private void BreakParagraph(int start, int end, int perLine)
    {
        do
        {
            int lineEnd = end;
            if (end - start > perLine)
            {
                lineEnd = start + perLine;
                if (char.IsWhiteSpace(Text[lineEnd]))
                {
                    while (lineEnd < end && char.IsWhiteSpace(Text[lineEnd]))
                        lineEnd++;
                }
                else
                {
                    int space = Text.LastIndexOf(' ', lineEnd - 1, lineEnd - start);
                    if (space > start)
                        lineEnd = space + 1;
                }
            }

            int visibleEnd = lineEnd;
            while (visibleEnd > start && char.IsWhiteSpace(Text[visibleEnd - 1]))
                visibleEnd--;
            _lines.Add(new Line(start, lineEnd - start, visibleEnd - start));
            start = lineEnd;
        }
        while (start < end);
    }

    private Line FindLine(int position)
    {
        Line found = _lines[0];
        foreach (Line line in _lines)
        {
            if (line.Start > position)
                break;
            found = line;
        }

        return found;
    }

    private HitTestMetrics Measure(Line line, int position, int length)
    {
        float offset = (position - line.Start) * _advance;
        float width = length * _advance;
        return new HitTestMetrics
        {
            TextPosition = (uint)position,
            Length = (uint)length,
            Left = _rightToLeft ? line.Left + line.Visible * _advance - offset - width : line.Left + offset,
            Top = line.Top,
            Width = width,
            Height = _lineHeight,
            BidiLevel = _rightToLeft ? 1U : 0U
        };
    }

    private readonly record struct Line(int Start, int Length, int Visible)
    {
        public float Left { get; init; }
        public float Top { get; init; }
    }
}
