/*
 * Draws a hover tooltip for a magic item next to the pointer: a window frame, a cached layer with
 * the inset and text, and the icon texture on top. Set and SetLanguage only record a change, mark
 * the description measurement dirty and invalidate the cache. Draw then remeasures on the next
 * frame, places the box and hands content drawing to DrawUiCache. The three text styles are owned
 * here and replaced as a group, so Dispose releases them together with the cache.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client.World;

internal sealed class MagicTooltip : IDisposable
{
    private const float Width = 340;
    private const float MinimumHeight = 188;
    private const float Padding = 12;
    private const float HeaderHeight = 76;
    private const float IconSize = 56;
    private const float PointerGap = 12;
    private readonly MagicIconCatalog _icons;
    private readonly UiTextureCache _cache = new();
    private InterfaceLanguage _language;
    private UiTextStyle _nameStyle;
    private UiTextStyle _subtitleStyle;
    private UiTextStyle _descriptionStyle;
    private MagicTooltipItem? _item;
    private bool _measurementsDirty = true;
    private float _height = MinimumHeight;

    public MagicTooltip(UiRasterizer renderer, InterfaceLanguage language, MagicIconCatalog icons)
    {
        _language = language;
        _icons = icons;
        (_nameStyle, _subtitleStyle, _descriptionStyle) = CreateStyles(renderer, language);
    }

    public void Set(MagicTooltipItem? item)
    {
        // An item equal to the current one returns early, so the measured height and cached layer
        // are kept.
        if (_item == item) return;
        _item = item;
        _measurementsDirty = true;
        _cache.Invalidate();
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // The new styles are created before the old ones are disposed, so a failure while creating
        // them leaves the current styles usable.
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_nameStyle, _subtitleStyle, _descriptionStyle) = styles;
        _language = language;
        _measurementsDirty = true;
        _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette, PointF pointer)
    {
        if (_item is not { } item) return;
        if (_measurementsDirty)
        {
            // The wrap width Width - 24 equals the description rectangle width in DrawContent
            // (Width - 2 * Padding). The 4096 height bound lets every wrapped line count toward
            // the measured height.
            using var layout = graphicsDevice.Ui.CreateTextLayout(_language.MagicDescription(item.Definition.Type), _descriptionStyle, new SizeF(Width - 24, 4096));
            // For example, a 70-pixel description gives 76 + 12 + 8 + 70 = 166, which is raised to
            // 188. A 120-pixel description gives 216.
            _height = Math.Max(MinimumHeight, HeaderHeight + Padding + 8 + MathF.Ceiling(layout.Layout.Metrics.Height));
            _measurementsDirty = false;
        }
        // The height is capped at the viewport height. The description rectangle in DrawContent
        // then shrinks by the same amount.
        var height = Math.Min(_height, viewport.Bounds.Height);
        var x = pointer.X + PointerGap;
        var y = pointer.Y + PointerGap;
        // Overflowing the right edge flips the box to the pointer's left. For example, with the
        // pointer at 900 and the right edge at 1024, 912 + 340 > 1024, so x becomes 900 - 12 - 340
        // = 548.
        if (x + Width > viewport.Bounds.Right) x = pointer.X - PointerGap - Width;
        if (y + height > viewport.Bounds.Bottom) y = pointer.Y - PointerGap - height;
        // The clamp keeps the box inside the viewport even after a flip.
        var bounds = new RectangleF(Math.Clamp(x, viewport.Bounds.Left, viewport.Bounds.Right - Width), Math.Clamp(y, viewport.Bounds.Top, viewport.Bounds.Bottom - height), Width, height);
        graphicsDevice.WindowSkin.Draw(viewport, bounds, 30);
        graphicsDevice.DrawUiCache(_cache, bounds, viewport.Scale.Factor, renderer => DrawContent(renderer, bounds, palette, item));
        // The icon is drawn after the cached layer so the texture sits on top of the inset.
        DrawIcon(graphicsDevice, viewport, bounds, item.Definition);
    }

    public void Dispose()
    {
        DisposeStyles();
        _cache.Dispose();
    }

    private void DrawContent(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette, MagicTooltipItem item)
    {
        var icon = GetIconBounds(bounds);
        UiWindowChrome.DrawInset(renderer, icon, palette);
        var textX = icon.Right + 10;
        var textWidth = bounds.Right - Padding - textX;
        renderer.Text(item.Definition.Name, new RectangleF(textX, bounds.Top + 14, textWidth, 25), _nameStyle, palette.Text);
        renderer.Text($"{_language.MagicLevel(item.Level)}  •  {_language.MagicShortcut}: {item.Shortcut}", new RectangleF(textX, bounds.Top + 43, textWidth, 20), _subtitleStyle, palette.MutedText);
        renderer.Fill(new RectangleF(bounds.Left + Padding, bounds.Top + HeaderHeight, bounds.Width - Padding * 2, 1), palette.FieldBorder);
        renderer.Text(_language.MagicDescription(item.Definition.Type), new RectangleF(bounds.Left + Padding, bounds.Top + HeaderHeight + 8, bounds.Width - Padding * 2, bounds.Height - HeaderHeight - Padding - 8), _descriptionStyle, palette.Text);
    }

    private void DrawIcon(GraphicsDevice graphicsDevice, UiViewport viewport, RectangleF bounds, PrivoRa.Shared.MagicDefinition definition)
    {
        if (!_icons.TryGet(definition, out var texture)) return;
        var icon = GetIconBounds(bounds);
        // The texture is fitted inside the inset with a 4-pixel margin on each side and is never
        // enlarged. For example, a 64x64 texture gives 48/64 = 0.75, drawn at 48x48 and offset 4
        // pixels from the inset edges.
        var scale = Math.Min(1, Math.Min((icon.Width - 8) / texture.Width, (icon.Height - 8) / texture.Height));
        graphicsDevice.DrawTexture(texture, new RectangleF(icon.Left + (icon.Width - texture.Width * scale) / 2, icon.Top + (icon.Height - texture.Height * scale) / 2, texture.Width * scale, texture.Height * scale), viewport);
    }

    private void DisposeStyles()
    {
        _descriptionStyle.Dispose();
        _subtitleStyle.Dispose();
        _nameStyle.Dispose();
    }

    private static (UiTextStyle Name, UiTextStyle Subtitle, UiTextStyle Description) CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
    {
        var name = renderer.CreateTextStyle(language.Locale, 17, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center, fontFamily: "Georgia");
        var subtitle = renderer.CreateTextStyle(language.Locale, 11, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center);
        var description = renderer.CreateTextStyle(language.Locale, 12, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center);
        // With wrapping off, the level and shortcut stay on the single 20-pixel subtitle row.
        subtitle.Format.WordWrapping = Vortice.DirectWrite.WordWrapping.NoWrap;
        return (name, subtitle, description);
    }

    /// <summary>
    /// DrawContent and DrawIcon share this rectangle so the inset and the texture line up.
    /// </summary>
    private static RectangleF GetIconBounds(RectangleF bounds) => new(bounds.Left + Padding, bounds.Top + 10, IconSize, IconSize);
}
