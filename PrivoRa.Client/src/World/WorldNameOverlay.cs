/*
 * Draws outlined name labels above map objects, one cached texture per object id. Each Draw raises
 * a sequence number, stamps every entry it visits, and then disposes entries that were not stamped
 * this frame. A label's text, guild line and colour come from WorldNameLabel; a change to any of
 * them re-measures it if needed and invalidates its cache. Before each DrawUiCache call, the
 * shared _rebuild fields are set so that DrawLabel can rasterise the label if the cache needs
 * rebuilding.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed class WorldNameOverlay : IDisposable
{
    private const int MaximumWidth = 240;
    private const int Height = 24;
    private const int GuildHeight = 17;
    /// <summary>
    /// The guild line starts at 24 − 5 = 19 and runs 17 rows, ending at 36, which matches
    /// Entry.Height for a label with two lines.
    /// </summary>
    private const int GuildLineOverlap = 5;
    private const int Padding = 1;
    private const float AnchorOffset = 9.0f;
    /// <summary>
    /// The eight neighbouring offsets at one pixel, drawn in black beneath the coloured text to
    /// form an outline.
    /// </summary>
    private static readonly Point[] OutlineOffsets =
    [
        new(-1, -1),
        new(0, -1),
        new(1, -1),
        new(-1, 0),
        new(1, 0),
        new(-1, 1),
        new(0, 1),
        new(1, 1)
    ];
    /// <summary>
    /// Set once to DrawLabel in the constructor, so each Draw passes the same delegate instead of
    /// converting the method group again.
    /// </summary>
    private readonly System.Action<UiRasterizer> _rebuild;
    private readonly Dictionary<long, Entry> _entries = [];
    /// <summary>
    /// Expired ids are gathered here during the dictionary enumeration and removed afterwards; the
    /// list is cleared and reused on each frame.
    /// </summary>
    private readonly List<long> _expired = [];
    /// <summary>
    /// These _rebuild fields are the only input to DrawLabel, so they must be set for the current
    /// entry immediately before DrawUiCache is called.
    /// </summary>
    private RectangleF _rebuildBounds;
    private string _rebuildText = string.Empty;
    private string _rebuildGuildText = string.Empty;
    private Color4 _rebuildColour;
    private UiTextStyle _style;
    private long _sequence;

    public WorldNameOverlay(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        _style = CreateStyle(renderer, language);
        _rebuild = DrawLabel;
    }

    public void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        MapRenderer renderer,
        IReadOnlyList<MapObject> objects,
        WorldNameDisplay display,
        string unknownMonsterName,
        long timestamp)
    {
        _sequence++;
        var ratio = viewport.Scale.Factor;
        for (var index = 0; index < objects.Count; index++)
        {
            var worldObject = objects[index];
            if (!display.Shows(worldObject))
            {
                continue;
            }

            var entry = GetEntry(
                graphicsDevice.Ui,
                worldObject,
                WorldNameLabel.GetText(worldObject, unknownMonsterName),
                WorldNameLabel.GetSubText(worldObject),
                WorldNameLabel.GetColour(worldObject, timestamp));
            // Stamped before the viewport test, so labels of shown objects that are offscreen keep
            // their cache and are not expired.
            entry.Sequence = _sequence;
            var labelHeight = entry.Height;
            var anchor = renderer.GetObjectOverlayAnchor(worldObject);
            // Centres the label horizontally on the anchor and starts it 9 logical units above the
            // anchor.
            var logicalBounds = new RectangleF(
                anchor.X - entry.Width / 2.0f,
                anchor.Y - AnchorOffset,
                entry.Width,
                labelHeight);
            if (!viewport.Bounds.IntersectsWith(logicalBounds))
            {
                continue;
            }

            // Keeps the label inside the viewport; for example, with bounds 0 to 800 and a width
            // of 100, an X of −30 becomes 0 and an X of 750 becomes 700.
            logicalBounds.X = Math.Clamp(
                logicalBounds.X,
                viewport.Bounds.Left,
                viewport.Bounds.Right - entry.Width);
            logicalBounds.Y = Math.Clamp(
                logicalBounds.Y,
                viewport.Bounds.Top,
                viewport.Bounds.Bottom - labelHeight);
            // Snaps to whole device pixels, then converts back: at a ratio of 1.5, an X of 10.4
            // becomes 15.6, which rounds to 16, giving a logical X of about 10.67. The texture is
            // then drawn pixel-aligned.
            var deviceX = MathF.Round(logicalBounds.X * ratio);
            var deviceY = MathF.Round(logicalBounds.Y * ratio);
            _rebuildBounds = new RectangleF(
                deviceX / ratio,
                deviceY / ratio,
                entry.Width,
                labelHeight);
            _rebuildText = entry.Text;
            _rebuildGuildText = entry.GuildText;
            _rebuildColour = entry.Colour;
            graphicsDevice.DrawUiCache(
                entry.Cache,
                new Rectangle(
                    (int)deviceX,
                    (int)deviceY,
                    (int)MathF.Ceiling(entry.Width * ratio),
                    (int)MathF.Ceiling(labelHeight * ratio)),
                ratio,
                _rebuild);
        }

        RemoveExpired();
    }

    public void SetLanguage(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        // The new style is created before the old one is disposed, and Clear drops every entry
        // measured with the old style; the next Draw measures them again.
        var previous = _style;
        _style = CreateStyle(renderer, language);
        Clear();
        previous.Dispose();
    }

    public void Clear()
    {
        foreach (var entry in _entries.Values)
        {
            entry.Dispose();
        }

        _entries.Clear();
    }

    public void Dispose()
    {
        Clear();
        _style.Dispose();
    }

    private Entry GetEntry(
        UiRasterizer renderer,
        MapObject worldObject,
        string text,
        string guildText,
        Color4 colour)
    {
        // A first-seen object is measured immediately; an empty guild text gets a width of 0 so
        // only the name decides the label width.
        if (!_entries.TryGetValue(worldObject.ObjectId, out var entry))
        {
            entry = new Entry
            {
                Text = text,
                GuildText = guildText,
                NameWidth = Measure(renderer, text, _style),
                GuildWidth = guildText.Length == 0
                    ? 0
                    : Measure(renderer, guildText, _style),
                Colour = colour
            };
            _entries.Add(worldObject.ObjectId, entry);
            return entry;
        }

        // Each changed field invalidates the cache separately, so any change in text, guild text
        // or colour forces DrawLabel to run again on the next draw.
        if (entry.Text != text)
        {
            entry.Text = text;
            entry.NameWidth = Measure(renderer, text, _style);
            entry.Cache.Invalidate();
        }

        if (entry.GuildText != guildText)
        {
            entry.GuildText = guildText;
            entry.GuildWidth = guildText.Length == 0
                ? 0
                : Measure(renderer, guildText, _style);
            entry.Cache.Invalidate();
        }

        if (entry.Colour != colour)
        {
            entry.Colour = colour;
            entry.Cache.Invalidate();
        }

        return entry;
    }

    private void RemoveExpired()
    {
        foreach (var (identity, entry) in _entries)
        {
            if (entry.Sequence != _sequence)
            {
                _expired.Add(identity);
            }
        }

        foreach (var identity in _expired)
        {
            _entries[identity].Dispose();
            _entries.Remove(identity);
        }

        _expired.Clear();
    }

    /// <summary>
    /// Width is the measured width including trailing spaces, rounded up, plus padding on both
    /// sides, and capped at 240. For example, 57.3 becomes 58 + 2 = 60.
    /// </summary>
    private int Measure(UiRasterizer renderer, string text, UiTextStyle style)
    {
        using var layout = renderer.CreateTextLayout(
            text,
            style,
            new SizeF(MaximumWidth, Height));
        return Math.Min(
            MaximumWidth,
            (int)MathF.Ceiling(
                layout.Layout.Metrics.WidthIncludingTrailingWhitespace) + Padding * 2);
    }

    /// <summary>
    /// The name fills the top 24 rows inside the padding, and the guild line, if any, is drawn from
    /// row 19 downward in the same colour.
    /// </summary>
    private void DrawLabel(UiRasterizer renderer)
    {
        var labelWidth = _rebuildBounds.Width - Padding * 2.0f;
        var labelX = _rebuildBounds.X + Padding;
        var hasGuild = _rebuildGuildText.Length != 0;
        DrawOutlinedText(
            renderer,
            _rebuildText,
            new RectangleF(labelX, _rebuildBounds.Y, labelWidth, Height),
            _style,
            _rebuildColour);
        if (!hasGuild)
        {
            return;
        }

        DrawOutlinedText(
            renderer,
            _rebuildGuildText,
            new RectangleF(
                labelX,
                _rebuildBounds.Y + Height - GuildLineOverlap,
                labelWidth,
                GuildHeight),
            _style,
            _rebuildColour);
    }

    private static void DrawOutlinedText(
        UiRasterizer renderer,
        string text,
        RectangleF bounds,
        UiTextStyle style,
        Color4 colour)
    {
        // Eight black copies are drawn first so the coloured text drawn last stays on top.
        foreach (var offset in OutlineOffsets)
        {
            renderer.Text(
                text,
                new RectangleF(
                    bounds.X + offset.X,
                    bounds.Y + offset.Y,
                    bounds.Width,
                    bounds.Height),
                style,
                Colors.Black);
        }

        renderer.Text(text, bounds, style, colour);
    }

    /// <summary>
    /// Text is centred both horizontally and vertically, at size 12, using the language's locale
    /// and reading direction.
    /// </summary>
    private static UiTextStyle CreateStyle(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        return renderer.CreateTextStyle(
            language.Locale,
            12,
            Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection,
            Vortice.DirectWrite.ParagraphAlignment.Center,
            Vortice.DirectWrite.FontWeight.Normal);
    }

    private sealed class Entry : IDisposable
    {
        public UiTextureCache Cache { get; } = new();

        public string Text { get; set; } = string.Empty;

        public string GuildText { get; set; } = string.Empty;

        public int NameWidth { get; set; }

        public int GuildWidth { get; set; }

        public Color4 Colour { get; set; } = Colors.White;

        /// <summary>
        /// The wider of the two lines sets the label width, so a long guild name widens the whole
        /// label.
        /// </summary>
        public int Width => Math.Max(NameWidth, GuildWidth);

        public int Height => GuildText.Length == 0 ? WorldNameOverlay.Height : 36;

        /// <summary>
        /// Holds the overlay's _sequence from the last Draw that showed this object; a mismatch
        /// after a frame marks the entry for disposal.
        /// </summary>
        public long Sequence { get; set; }

        public void Dispose()
        {
            Cache.Dispose();
        }
    }
}
