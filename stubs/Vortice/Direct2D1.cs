// Stand-in for Vortice.Direct2D1: the factory, device context, brushes and bitmaps that the client
// calls. Nothing is drawn. So that a tester can read what the screen would show, the text that
// the client asks to draw is appended to the file named by PRIVORA_TEXT_TRACE, when it is set,
// one line per call: x, y and the text, separated by tabs, with the position in the UI's logical
// units (before the context's transform) and \, tab, CR and LF in the text written as \\, \t, \r
// and \n.
using System.Drawing;
using System.Numerics;
using Vortice.DCommon;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public enum FactoryType
{
    SingleThreaded
}

public enum DeviceContextOptions
{
    None
}

public enum TextAntialiasMode
{
    Grayscale = 2
}

[Flags]
public enum BitmapOptions
{
    Target = 1,
    CannotDraw = 2
}

public enum BitmapInterpolationMode
{
    Linear = 1
}

[Flags]
public enum DrawTextOptions
{
    Clip = 2
}

public enum AntialiasMode
{
    PerPrimitive
}

public readonly record struct BitmapProperties1(PixelFormat PixelFormat, float DpiX, float DpiY, BitmapOptions BitmapOptions = default);

public readonly record struct RoundedRectangle(RectangleF Rect, float RadiusX, float RadiusY);

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType) where T : StandInObject, new() => new();
}

public class ID2D1Factory1 : StandInObject
{
    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new();
}

public class ID2D1Device : StandInObject
{
    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => new();
}

public class ID2D1Bitmap : StandInObject
{
}

public class ID2D1Bitmap1 : ID2D1Bitmap
{
}

public class ID2D1SolidColorBrush : StandInObject
{
    public Color4 Color { internal get; set; }
}

public class ID2D1DeviceContext : StandInObject
{
    private static readonly string? TextTracePath = Environment.GetEnvironmentVariable("PRIVORA_TEXT_TRACE");

    public TextAntialiasMode TextAntialiasMode { internal get; set; }

    public ID2D1Bitmap? Target { internal get; set; }

    public Matrix3x2 Transform { internal get; set; } = Matrix3x2.Identity;

    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => new() { Color = color };

    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 bitmapProperties) => new();

    /// <summary>The pixels are not copied: nothing ever reads a bitmap back.</summary>
    public ID2D1Bitmap1 CreateBitmap(SizeI size, nint sourceData, uint pitch, BitmapProperties1 bitmapProperties) => new();

    public void BeginDraw()
    {
    }

    public void EndDraw()
    {
    }

    public void Clear(Color4? clearColor)
    {
    }

    public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF destinationRectangle, float opacity,
        BitmapInterpolationMode interpolationMode)
    {
    }

    public void FillRectangle(RawRectF rectangle, ID2D1SolidColorBrush brush)
    {
    }

    public void DrawRectangle(RawRectF rectangle, ID2D1SolidColorBrush brush, float strokeWidth)
    {
    }

    public void DrawLine(Vector2 point0, Vector2 point1, ID2D1SolidColorBrush brush, float strokeWidth)
    {
    }

    public void FillRoundedRectangle(RoundedRectangle roundedRectangle, ID2D1SolidColorBrush brush)
    {
    }

    public void DrawRoundedRectangle(RoundedRectangle roundedRectangle, ID2D1SolidColorBrush brush, float strokeWidth)
    {
    }

    public void DrawText(string text, IDWriteTextFormat textFormat, Rect layoutRect, ID2D1SolidColorBrush defaultFillBrush,
        DrawTextOptions options, MeasuringMode measuringMode) => TraceText(layoutRect.X, layoutRect.Y, text);

    public void DrawTextLayout(Vector2 origin, IDWriteTextLayout textLayout, ID2D1SolidColorBrush defaultFillBrush,
        DrawTextOptions options) => TraceText(origin.X, origin.Y, textLayout.Text);

    public void PushAxisAlignedClip(RawRectF clipRect, AntialiasMode antialiasMode)
    {
    }

    public void PopAxisAlignedClip()
    {
    }

    private static void TraceText(float x, float y, string text)
    {
        if (string.IsNullOrEmpty(TextTracePath))
            return;

        string escaped = text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        File.AppendAllText(TextTracePath, FormattableString.Invariant($"{x}\t{y}\t{escaped}\n"));
    }
}
