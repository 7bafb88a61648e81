/*
 * Shows short-lived floating text above map objects: damage numbers in one of two colours, and
 * feedback messages in a third. Add and AddFeedback queue entries with a staggered horizontal
 * offset. Each Draw call ages the entries, drops expired ones and draws the rest rising and fading
 * from the renderer's anchor for their target. Each entry owns a texture cache that is filled by
 * DrawNumber using the shared text style. SetLanguage swaps that style and marks every cache for
 * redrawing.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed class DamageNumberOverlay : IDisposable
{
    private const int LifetimeMilliseconds = 1000;
    private const float Width = 96F;
    private const float Height = 28F;
    private const float Rise = 34F;
    private static readonly Point[] OutlineOffsets =
    [
        new(-1, -1), new(0, -1), new(1, -1),
        new(-1, 0), new(1, 0),
        new(-1, 1), new(0, 1), new(1, 1)
    ];
    private static readonly Color4 DealtColour = new(1F, 0.86F, 0.45F, 1F);
    private static readonly Color4 ReceivedColour = new(1F, 0.22F, 0.18F, 1F);
    private static readonly Color4 FeedbackColour = new(0.82F, 0.88F, 1F, 1F);
    private readonly List<Entry> _entries = [];
    private UiTextStyle _style;
    private int _sequence;

    public DamageNumberOverlay(UiRasterizer renderer, InterfaceLanguage language)
    {
        _style = CreateStyle(renderer, language);
    }
    public void Add(MapObject target, int damage, bool received)
    {
        if (damage <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(damage));
        }
        // Monsters whose definition has no Basic data get no entry, and no error is raised.
        if (target is MonsterObject monsterTarget && monsterTarget.Definition.Basic is null)
        {
            return;
        }
        // Successive calls cycle through -1, 0 and 1, so sequences 0, 1, 2 and 3 give offsets of
        // -8, 0, +8 and -8 pixels, which spreads rapid hits apart.
        int horizontalOffset = (_sequence++ % 3) - 1;
        _entries.Add(new Entry(
            target,
            damage.ToString("N0", CultureInfo.InvariantCulture),
            received ? ReceivedColour : DealtColour,
            horizontalOffset * 8F,
            Stopwatch.GetTimestamp()));
    }
    public void AddFeedback(MapObject target, string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (target is MonsterObject monsterTarget && monsterTarget.Definition.Basic is null)
        {
            return;
        }
        int horizontalOffset = (_sequence++ % 3) - 1;
        _entries.Add(new Entry(target, text, FeedbackColour, horizontalOffset * 8F, Stopwatch.GetTimestamp()));
    }
    public void Remove(MapObject target)
    {
        // Walking backwards lets RemoveAt run without skipping the entry that slides into the
        // freed index.
        for (int index = _entries.Count - 1; index >= 0; index--)
        {
            Entry entry = _entries[index];
            // Targets are matched by reference, not by value equality.
            if (!ReferenceEquals(entry.Target, target))
            {
                continue;
            }
            entry.Dispose();
            _entries.RemoveAt(index);
        }
    }
    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, MapRenderer renderer)
    {
        long now = Stopwatch.GetTimestamp();
        for (int index = _entries.Count - 1; index >= 0; index--)
        {
            Entry entry = _entries[index];
            double elapsed = Stopwatch.GetElapsedTime(entry.Started, now).TotalMilliseconds;
            // Expired entries release their cache here, so entries never shown again don't keep
            // their textures.
            if (elapsed >= LifetimeMilliseconds)
            {
                entry.Dispose();
                _entries.RemoveAt(index);
                continue;
            }

            // For example, at 500 ms the progress is 0.5, so the text has risen 17 pixels and the
            // alpha is 1 - 0.25 = 0.75.
            float progress = (float)(elapsed / LifetimeMilliseconds);
            PointF anchor = renderer.GetObjectOverlayAnchor(entry.Target);
            // Subtracting 48, half the width, centres the 96-pixel box on the anchor before the
            // stagger is applied.
            RectangleF bounds = new(anchor.X - 48F + entry.HorizontalOffset, anchor.Y - (Rise * progress), Width, Height);
            float alpha = 1F - (progress * progress);
            graphicsDevice.DrawUiCache(
                entry.Cache,
                bounds,
                viewport.Scale.Factor,
                rasterizer =>
                {
                    DrawNumber(rasterizer, bounds, entry.Text, entry.Colour);
                },
                alpha);
        }
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The replacement is installed before the old style is disposed, so _style never points at
        // a disposed style.
        UiTextStyle replacement = CreateStyle(renderer, language);
        UiTextStyle previous = _style;
        _style = replacement;
        foreach (Entry entry in _entries)
        {
            // Invalidated caches are redrawn with the new style on their next draw.
            entry.Cache.Invalidate();
        }
        previous.Dispose();
    }

    public void Clear()
    {
        foreach (Entry entry in _entries)
        {
            entry.Dispose();
        }
        _entries.Clear();
        // Resetting the counter makes the next entry start the stagger at -8 again.
        _sequence = 0;
    }

    public void Dispose()
    {
        Clear();
        _style.Dispose();
    }

    private void DrawNumber(UiRasterizer renderer, RectangleF bounds, string text, Color4 colour)
    {
        // The eight one-pixel shifts drawn in black form an outline around the text.
        foreach (Point offset in OutlineOffsets)
        {
            RectangleF outlined = new(bounds.X + offset.X, bounds.Y + offset.Y, bounds.Width, bounds.Height);
            renderer.Text(text, outlined, _style, Colors.Black);
        }
        // The coloured text is drawn last so it sits on top of the outline.
        renderer.Text(text, bounds, _style, colour);
    }

    /// <summary>
    /// The style uses 18-point text, centred both horizontally and vertically, with the locale and
    /// reading direction taken from the language.
    /// </summary>
    private static UiTextStyle CreateStyle(UiRasterizer renderer, InterfaceLanguage language) =>
        renderer.CreateTextStyle(
            language.Locale,
            18F,
            TextAlignment.Center,
            language.ReadingDirection,
            ParagraphAlignment.Center);

    /// <summary>
    /// Each entry holds its own texture cache and releases it in Dispose.
    /// </summary>
    private sealed class Entry : IDisposable
    {
        public Entry(MapObject target, string text, Color4 colour, float horizontalOffset, long started)
        {
            Target = target;
            Text = text;
            Colour = colour;
            HorizontalOffset = horizontalOffset;
            Started = started;
            Cache = new UiTextureCache();
        }
        public MapObject Target { get; }
        public string Text { get; }
        public Color4 Colour { get; }
        public float HorizontalOffset { get; }
        public long Started { get; }
        public UiTextureCache Cache { get; }

        public void Dispose()
        {
            Cache.Dispose();
        }
    }
}
