/*
 * Computes layout rectangles for windows, dialogs and buttons, and paints their frames, bands,
 * insets and ornaments through UiRasterizer using colours from an InterfacePalette. Draw picks
 * between a decorated style and a plain rounded style by palette.Decorated. DrawDialog forces the
 * palette's panel and field colours opaque before calling Draw, then adds a footer that
 * GetDialogButtonBounds lays buttons into. The helpers keep no state; they share only the size
 * constants.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using Vortice.DirectWrite;

namespace PrivoRa.Client.UserInterface;

internal static class UiWindowChrome
{
    /// <summary>
    /// DrawArtworkHeading places its rule at this height below the top.
    /// </summary>
    public const float TitleHeight = 34f;
    public const float CloseButtonSize = 24f;
    public const float CloseButtonInset = 5f;
    public const float DialogTitleHeight = 48f;
    public const float DialogPadding = 24f;
    /// <summary>
    /// Shared by DrawDialog's footer fill and GetDialogButtonBounds, so the buttons land inside the
    /// footer.
    /// </summary>
    public const float DialogFooterHeight = 72f;

    /// <summary>
    /// Gives a 20-point, centred Georgia style that takes its locale and reading direction from the
    /// interface language.
    /// </summary>
    public static UiTextStyle CreateTitleStyle(UiRasterizer renderer, InterfaceLanguage language, bool trimWithEllipsis = false)
        => renderer.CreateTextStyle(language.Locale, 20f, TextAlignment.Center, language.ReadingDirection,
                                    ParagraphAlignment.Center, FontWeight.Normal, "Georgia",
                                    trimWithEllipsis);

    /// <summary>
    /// Returns a 28-high strip 3 below the top, inset equally on both sides. A 400-wide window with
    /// the default inset gives a 296-wide strip starting 52 in.
    /// </summary>
    public static RectangleF GetArtworkTitleBounds(RectangleF bounds, float inset = 52f)
        => new(bounds.Left + inset, bounds.Top + 3f, bounds.Width - inset * 2f, 28f);

    /// <summary>
    /// The 52 matches the default inset of GetArtworkTitleBounds, so the rule spans the same width
    /// as the title.
    /// </summary>
    public static void DrawArtworkHeading(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
        => renderer.Line(new(bounds.Left + 52f, bounds.Top + TitleHeight),
                         new(bounds.Right - 52f, bounds.Top + TitleHeight), palette.Border, 1f);

    public static void DrawInsetCloseButton(UiRasterizer renderer, RectangleF bounds,
                                            UiTextStyle style, InterfacePalette palette,
                                            bool highlighted, bool pressed)
    {
        renderer.Fill(bounds, pressed ? palette.Field : palette.Panel);
        renderer.Outline(bounds, highlighted ? palette.Text : palette.Border, 1f);
        var inner = bounds;
        inner.Inflate(-2f, -2f);
        // The second outline sits 2 inside the first, drawing a double border.
        renderer.Outline(inner, palette.FieldBorder, 1f);
        renderer.Text("X", bounds, style, palette.Text);
    }

    /// <summary>
    /// Centres a pair of buttons with a 12 gap, with index 0 on the left and 1 on the right. For a
    /// 500-wide dialog and width 150, (500 - 300 - 12) / 2 = 94, so the buttons start at 94 and
    /// 256, and the top is 18 below the footer's top.
    /// </summary>
    public static RectangleF GetDialogButtonBounds(RectangleF bounds, int index, float width = 150f)
        => new(bounds.Left + (bounds.Width - width * 2f - 12f) / 2f + index * (width + 12f), bounds.Bottom - DialogFooterHeight + 18f,
               width, 36f);

    public static void DrawDialog(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        // Copies the palette with full alpha on Panel and Field so the dialog surface is not
        // see-through.
        var opaque = palette with
        {
            Panel = new(palette.Panel.R, palette.Panel.G, palette.Panel.B, 1f),
            Field = new(palette.Field.R, palette.Field.G, palette.Field.B, 1f)
        };
        Draw(renderer, bounds, DialogTitleHeight, opaque);
        renderer.Fill(new(bounds.Left + 2f, bounds.Bottom - DialogFooterHeight, bounds.Width - 4f, 70f), opaque.Field);
        // Starting 24 in and 48 narrower than the bounds, the 1-pixel divider ends 24 from the
        // right edge at the footer's top.
        renderer.Fill(new(bounds.Left + DialogPadding, bounds.Bottom - DialogFooterHeight, bounds.Width - DialogTitleHeight, 1f), opaque.FieldBorder);
    }

    public static RectangleF GetTitleBounds(RectangleF bounds, float titleHeight)
        => new(bounds.Left, bounds.Top, bounds.Width, titleHeight);

    /// <summary>
    /// Removes the title strip, then insets every side. Bounds (0,0,400,300) with title 34 and
    /// inset 10 give (10,44,380,246).
    /// </summary>
    public static RectangleF GetContentBounds(RectangleF bounds, float titleHeight, float inset = 0f)
        => new(bounds.Left + inset, bounds.Top + titleHeight + inset,
               bounds.Width - inset * 2f, bounds.Height - titleHeight - inset * 2f);

    /// <summary>
    /// Right-to-left flow puts the button at the left edge instead. Without a top inset it is
    /// centred in the title: a 34-high title and a 24-high button give 5, which equals
    /// CloseButtonInset.
    /// </summary>
    public static RectangleF GetCloseBounds(RectangleF bounds, float titleHeight,
                                            UiFlowDirection flowDirection, SizeF size, float horizontalInset,
                                            float? topInset)
        => new(flowDirection == UiFlowDirection.LeftToRight
                   ? bounds.Right - horizontalInset - size.Width
                   : bounds.Left + horizontalInset,
               bounds.Top + (topInset ?? (titleHeight - size.Height) / 2f),
               size.Width, size.Height);

    public static void Draw(UiRasterizer renderer, RectangleF bounds, float titleHeight, InterfacePalette palette)
    {
        if (palette.Decorated)
        {
            DrawDecoratedSurface(renderer, bounds, palette);
            DrawBand(renderer, new(bounds.Left + 5f, bounds.Top + 5f,
                                   bounds.Width - 10f, titleHeight - 5f), palette);
            renderer.Line(new(bounds.Left + 16f, bounds.Top + titleHeight),
                          new(bounds.Right - 16f, bounds.Top + titleHeight),
                          palette.ButtonBorder, 1f);
            // Returning here keeps the plain rounded style below from painting over the decorated
            // frame.
            return;
        }

        var titleBounds = GetTitleBounds(bounds, titleHeight);
        renderer.FillRounded(bounds, 8f, palette.Panel);
        renderer.FillRounded(titleBounds, 8f, palette.Field);
        // Refills the title from 8 down, squaring the lower corners of the rounded title fill so
        // only its top corners stay rounded against the panel.
        renderer.Fill(new(titleBounds.Left, titleBounds.Top + 8f,
                          titleBounds.Width, titleBounds.Height - 8f), palette.Field);
        renderer.Fill(new(bounds.Left + 1f, titleBounds.Bottom - 1f,
                          bounds.Width - 2f, 1f), palette.Border);
        renderer.OutlineRounded(bounds, 8f, palette.Border, 2f);
    }

    public static void DrawBand(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        renderer.Fill(bounds, palette.Panel);
        // Sixteen strips tint the band with a warm colour that fades downward, from alpha .07 at i
        // = 0 to about .0044 at i = 15. The extra .1 in height makes neighbouring strips overlap,
        // so no gap shows between their fractional edges.
        for (var i = 0; i < 16; i++)
            renderer.Fill(new(bounds.Left, bounds.Top + bounds.Height * i / 16f,
                              bounds.Width, bounds.Height / 16f + .1f),
                          new(.58f, .48f, .3f, .07f * (1f - i / 16f)));
        renderer.Line(new(bounds.Left, bounds.Bottom - 1f), new(bounds.Right, bounds.Bottom - 1f),
                      palette.FieldBorder, 1f);
    }

    public static void DrawCompactSurface(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        DrawBand(renderer, bounds, palette);
        renderer.OutlineRounded(bounds, 2f, palette.Border, 1f);
        var inner = bounds;
        inner.Inflate(-2f, -2f);
        renderer.OutlineRounded(inner, 1f, palette.FieldBorder, 1f);
    }

    public static void DrawButtonSurface(UiRasterizer renderer, RectangleF bounds,
                                         InterfacePalette palette, bool enabled = true, bool primary = false,
                                         bool highlighted = false, bool pressed = false)
    {
        // A disabled button uses Field whatever its other flags. Otherwise pressed takes
        // FieldBorder, then primary takes ButtonBorder, else Button.
        renderer.FillRounded(bounds, 2f, enabled ? pressed ? palette.FieldBorder :
                                               primary ? palette.ButtonBorder : palette.Button : palette.Field);
        // A sheen over the upper half is drawn only when the button is enabled and not pressed,
        // and is brighter when highlighted.
        if (enabled && !pressed)
            renderer.Fill(new(bounds.Left + 2f, bounds.Top + 2f, bounds.Width - 4f,
                              bounds.Height / 2f - 2f), new(.95f, .85f, .62f, highlighted ? .13f : .055f));
        renderer.OutlineRounded(bounds, 2f,
                                enabled ? palette.Border : palette.FieldBorder,
                                enabled && highlighted ? 2f : 1f);
        var inner = bounds;
        inner.Inflate(-3f, -3f);
        // The inner outline, 3 inside, uses Border only for an enabled primary button.
        renderer.OutlineRounded(inner, 1f,
                                enabled && primary ? palette.Border : palette.FieldBorder,
                                1f);
    }

    public static void DrawInset(UiRasterizer renderer, RectangleF bounds,
                                 InterfacePalette palette, bool highlighted = false,
                                 bool pressed = false)
    {
        renderer.FillRounded(bounds, 2f, pressed ? palette.FieldBorder : palette.Field);
        renderer.OutlineRounded(bounds, 2f,
                                highlighted ? palette.Border : palette.FieldBorder,
                                highlighted ? 2f : 1f);
        // A 1-pixel line just below the top, 5 in from each side, sets the inset's top edge in the
        // button border colour.
        renderer.Line(new(bounds.Left + 5f, bounds.Top + 1f),
                      new(bounds.Right - 5f, bounds.Top + 1f), palette.ButtonBorder, 1f);
    }

    public static void DrawPortraitWell(UiRasterizer renderer, RectangleF bounds,
                                        InterfacePalette palette)
    {
        DrawInset(renderer, bounds, palette);
        // Twenty faint rounded layers, each shrunk by a fiftieth of the shorter side per step,
        // stack so the tint builds up toward the centre. A 100-pixel well steps 2 per layer, so
        // the last layer is inset 38 plus 2.
        for (var radius = 0; radius < 20; radius++)
        {
            var inset = radius * Math.Min(bounds.Width, bounds.Height) / 50f;
            renderer.FillRounded(new(bounds.Left + inset + 2f, bounds.Top + inset + 2f,
                                     bounds.Width - inset * 2f - 4f, bounds.Height - inset * 2f - 4f),
                                 12f, new(.55f, .44f, .26f, .012f));
        }
    }

    public static void DrawDecoratedSurface(UiRasterizer renderer, RectangleF bounds,
                                            InterfacePalette palette)
    {
        renderer.FillRounded(bounds, 2f, palette.Panel);
        {
            // The fixed seed repeats the same speckle pattern on every call.
            uint s = 71;
            for (var y = bounds.Top + 5f; y < bounds.Bottom - 5f; y += 5f)
                for (var x = bounds.Left + 5f; x < bounds.Right - 5f; x += 7f)
                {
                    // A linear congruential step. The low two bits set the speck's width from 1 to
                    // 4, and the top four bits set its alpha from 0 to 15/800.
                    s = s * 1664525u + 1013904223u;
                    renderer.Fill(new(x, y, 1f + (s & 3u), 1f),
                                  new(.75f, .7f, .58f, (s >> 28) / 800f));
                }
        }
        var inner = bounds;
        inner.Inflate(-1.5f, -1.5f);
        renderer.Outline(inner, palette.Border, 1f);
        inner.Inflate(-3f, -3f);
        renderer.Outline(inner, palette.FieldBorder, 1f);
        foreach (var sx in new[] { -1, 1 })
        foreach (var sy in new[] { -1, 1 })
        {
            // sx = 1 and sy = 1 select the left and top edges, and arms then point inward. For
            // that case the corner is at (Left+7, Top+7), with arms reaching 22 right and 22 down.
            var x = sx == 1 ? bounds.Left + 7f : bounds.Right - 7f;
            var y = sy == 1 ? bounds.Top + 7f : bounds.Bottom - 7f;
            renderer.Line(new(x, y + sy * 22f), new(x, y), palette.Border, 1f);
            renderer.Line(new(x, y), new(x + sx * 22f, y), palette.Border, 1f);
            renderer.Line(new(x + sx * 4f, y + sy * 13f), new(x + sx * 13f, y + sy * 4f),
                          palette.ButtonBorder, 1f);
            renderer.Line(new(x, y + sy * 6f), new(x + sx * 6f, y), palette.Border, 1f);
        }
    }
}
