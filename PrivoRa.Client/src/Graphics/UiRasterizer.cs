/*
 * Draws UI shapes, text and bitmaps through one single-threaded Direct2D device context built on a
 * given Direct3D 11 device, with a shared DirectWrite factory for text. A caller wraps a DXGI
 * surface with CreateTarget and then calls Begin, any drawing methods and End. Begin sets the
 * target and transform and clears it, and End finishes the pass and detaches the target. All plain
 * drawing uses one brush whose colour is set again on every call, so a colour never carries over
 * from one call to the next. Text formats and layouts are made here and handed out inside
 * UiTextStyle and UiTextLayout wrappers, which the caller disposes.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using Vortice;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Factory = Vortice.Direct2D1.D2D1;
using Format = Vortice.DXGI.Format;
using PixelFormat = Vortice.DCommon.PixelFormat;

namespace PrivoRa.Client.Graphics;

internal sealed class UiRasterizer : IDisposable
{
    private readonly ID2D1Factory1 _factory;
    private readonly ID2D1Device _device;
    private readonly ID2D1DeviceContext _context;
    private readonly IDWriteFactory _writeFactory;
    private readonly ID2D1SolidColorBrush _brush, _rangeBrush, _highlightedRangeBrush;
    private readonly UiTextStyle _checkMarkStyle;

    public UiRasterizer(ID3D11Device graphicsDevice)
    {
        // SingleThreaded means Direct2D does no internal locking, so this context must be driven
        // from one thread at a time.
        _factory = Factory.D2D1CreateFactory<ID2D1Factory1>(Vortice.Direct2D1.FactoryType.SingleThreaded);
        // The Direct2D device sits on the Direct3D device's DXGI interface, so Direct2D can draw
        // into textures that Direct3D created. The temporary interface is released once the device
        // exists.
        using var dxgiDevice = graphicsDevice.QueryInterface<IDXGIDevice>();
        _device = _factory.CreateDevice(dxgiDevice);
        _context = _device.CreateDeviceContext(DeviceContextOptions.None);
        // Targets are cleared to transparent, and grayscale antialiasing blends correctly there,
        // where ClearType subpixel text needs an opaque background.
        _context.TextAntialiasMode = TextAntialiasMode.Grayscale;
        _writeFactory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
        // The brushes start white, but every drawing method sets their colour before it uses them.
        _brush = _context.CreateSolidColorBrush(Colors.White);
        _rangeBrush = _context.CreateSolidColorBrush(Colors.White);
        _highlightedRangeBrush = _context.CreateSolidColorBrush(Colors.White);
        // Internal style for the check mark glyph: 14 units, centred, with an empty locale.
        _checkMarkStyle = CreateTextStyle(string.Empty, 14F, TextAlignment.Center, ReadingDirection.LeftToRight);
    }

    public UiTextStyle CreateTextStyle(
        string locale, float size, TextAlignment alignment, ReadingDirection readingDirection,
        ParagraphAlignment paragraphAlignment = ParagraphAlignment.Center,
        FontWeight fontWeight = FontWeight.Normal, string fontFamily = "Segoe UI",
        bool trimWithEllipsis = false)
    {
        var format = _writeFactory.CreateTextFormat(
            fontFamily, null, fontWeight, Vortice.DirectWrite.FontStyle.Normal,
            FontStretch.Normal, size, locale);

        format.TextAlignment = alignment;
        format.ParagraphAlignment = paragraphAlignment;
        format.ReadingDirection = readingDirection;

        // Trimming turns off wrapping, so overflowing text stays on one line and is cut at a
        // character boundary with an ellipsis.
        if (trimWithEllipsis)
        {
            format.WordWrapping = WordWrapping.NoWrap;
            using var trimSign = _writeFactory.CreateEllipsisTrimmingSign(format);
            format.SetTrimming(new Trimming { Granularity = TrimmingGranularity.Character }, trimSign);
        }

        return new UiTextStyle(format);
    }

    public UiTextLayout CreateTextLayout(string text, UiTextStyle style, SizeF size)
        => new(_writeFactory.CreateTextLayout(text, style.Format, size.Width, size.Height));

    /// <summary>
    /// The 96 DPI setting makes one Direct2D unit equal one pixel before Begin applies its scale.
    /// The Target and CannotDraw options let the bitmap be rendered into, but it can't be drawn as
    /// a source.
    /// </summary>
    public ID2D1Bitmap1 CreateTarget(IDXGISurface surface)
    {
        var properties = new BitmapProperties1(
            new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
            96F, 96F, BitmapOptions.Target | BitmapOptions.CannotDraw);
        return _context.CreateBitmapFromDxgiSurface(surface, properties);
    }

    public ID2D1Bitmap1 CreateBitmap(Stream source)
    {
        // The stream is decoded by System.Drawing and stays owned by the caller.
        using var systemBitmap = new Bitmap(source);
        // The clone is converted to 32bpp premultiplied ARGB, whose in-memory byte order B,G,R,A
        // matches B8G8R8A8 with premultiplied alpha, so the pixels copy across unchanged.
        using var converted = systemBitmap.Clone(
            new Rectangle(0, 0, systemBitmap.Width, systemBitmap.Height),
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

        var data = converted.LockBits(
            new Rectangle(0, 0, converted.Width, converted.Height),
            ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        // The pixels stay locked only while Direct2D copies them, and the finally block unlocks
        // them even if CreateBitmap throws.
        try
        {
            return _context.CreateBitmap(
                new SizeI(converted.Width, converted.Height),
                data.Scan0,
                (uint)data.Stride,
                new BitmapProperties1(
                    new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
                    96F, 96F));
        }
        finally
        {
            converted.UnlockBits(data);
        }
    }

    /// <summary>
    /// Stretches the whole image over bounds with linear filtering. Opacity runs from 0 to 1.
    /// </summary>
    public void Bitmap(ID2D1Bitmap image, RectangleF bounds, float opacity = 1F)
        => _context.DrawBitmap(
            image, ToRawRectangle(bounds), opacity, BitmapInterpolationMode.Linear);

    public void Begin(ID2D1Bitmap1 target, float scale, Rectangle pixelBounds)
    {
        _context.Target = target;
        // Scaling happens first and the offset second. For example, with scale 2 and pixelBounds
        // at (100,50), the point (60,40) becomes (120,80) and then (20,30), so pixelBounds'
        // top-left corner lands on the target origin.
        _context.Transform = Matrix3x2.CreateScale(scale) *
            Matrix3x2.CreateTranslation(-pixelBounds.Left, -pixelBounds.Top);
        _context.BeginDraw();
        // Clearing to transparent leaves only what this pass draws in the target.
        _context.Clear(Colors.Transparent);
    }

    public void Fill(RectangleF bounds, Color4 colour)
    {
        _brush.Color = colour;
        _context.FillRectangle(ToRawRectangle(bounds), _brush);
    }

    public void Outline(RectangleF bounds, Color4 colour, float width = 1F)
    {
        _brush.Color = colour;
        _context.DrawRectangle(ToRawRectangle(bounds), _brush, width);
    }

    public void Line(PointF start, PointF end, Color4 colour, float width = 1F)
    {
        _brush.Color = colour;
        _context.DrawLine(
            new Vector2(start.X, start.Y), new Vector2(end.X, end.Y), _brush, width);
    }

    public void FillRounded(RectangleF bounds, float radius, Color4 colour)
    {
        _brush.Color = colour;
        _context.FillRoundedRectangle(new RoundedRectangle(bounds, radius, radius), _brush);
    }

    public void OutlineRounded(
        RectangleF bounds, float radius, Color4 colour, float width = 1F)
    {
        _brush.Color = colour;
        _context.DrawRoundedRectangle(
            new RoundedRectangle(bounds, radius, radius), _brush, width);
    }

    public void Text(string text, RectangleF bounds, UiTextStyle style, Color4 colour)
    {
        _brush.Color = colour;
        // With Clip, glyphs outside bounds are cut off instead of overflowing.
        _context.DrawText(
            text, style.Format, new Rect(bounds), _brush,
            DrawTextOptions.Clip, MeasuringMode.Natural);
    }

    public void CheckMark(RectangleF bounds, Color4 colour)
        => Text("✓", bounds, _checkMarkStyle, colour);

    public void Text(UiTextLayout layout, PointF origin, Color4 colour)
    {
        _brush.Color = colour;
        _context.DrawTextLayout(
            new Vector2(origin.X, origin.Y), layout.Layout, _brush,
            DrawTextOptions.Clip);
    }

    /// <summary>
    /// Underlines each range and colours it with the range or highlighted brush through a drawing
    /// effect, while the rest of the text uses colour. These settings are written into the layout
    /// itself and stay there, so later draws of the same layout still show them. Those draws also
    /// pick up whatever colours the two range brushes hold at that time.
    /// </summary>
    public void Text(
        UiTextLayout layout, PointF origin, Color4 colour,
        IReadOnlyList<UiTextRangeStyle> ranges, Color4 rangeColour, Color4 highlightedRangeColour)
    {
        _brush.Color = colour;
        _rangeBrush.Color = rangeColour;
        _highlightedRangeBrush.Color = highlightedRangeColour;
        foreach (var range in ranges)
        {
            var textRange = new Vortice.DirectWrite.TextRange((uint)range.Start, (uint)range.Length);
            layout.Layout.SetUnderline(true, textRange);
            layout.Layout.SetDrawingEffect(
                range.IsHighlighted ? _highlightedRangeBrush : _rangeBrush, textRange);
        }
        _context.DrawTextLayout(
            new Vector2(origin.X, origin.Y), layout.Layout, _brush, DrawTextOptions.Clip);
    }

    /// <summary>
    /// Each PushClip must be matched by PopClip before End.
    /// </summary>
    public void PushClip(RectangleF bounds)
        => _context.PushAxisAlignedClip(ToRawRectangle(bounds), AntialiasMode.PerPrimitive);

    public void PopClip() => _context.PopAxisAlignedClip();

    public void End()
    {
        // Detaching the target after EndDraw keeps the context from holding the target bitmap
        // between passes.
        _context.EndDraw();
        _context.Target = null;
    }

    public void Dispose()
    {
        // Dependents go first (target, style, brushes), then the write factory, context, device
        // and factory.
        _context.Target = null;
        _checkMarkStyle.Dispose();
        _highlightedRangeBrush.Dispose();
        _rangeBrush.Dispose(); _brush.Dispose();
        ((IDisposable)_writeFactory).Dispose();
        ((IDisposable)_context).Dispose();
        ((IDisposable)_device).Dispose();
        ((IDisposable)_factory).Dispose();
    }

    /// <summary>
    /// Converts from x, y, width and height to edges. For example, (10,20,30,40) becomes left 10,
    /// top 20, right 40, bottom 60.
    /// </summary>
    private static RawRectF ToRawRectangle(RectangleF bounds)
        => new(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
}
