// Stand-in for Vortice.Mathematics: a small working replacement with the colour, viewport,
// rectangle and size types that the client calls. It declares no Size, Color or Point, which
// would clash with System.Drawing in the client's files.
using System.Drawing;

namespace Vortice.Mathematics;

/// <summary>A colour with float channels from 0 to 1, laid out as four consecutive floats.</summary>
public readonly record struct Color4(float R, float G, float B, float A = 1F);

public static class Colors
{
    public static readonly Color4 White = new(1F, 1F, 1F);
    public static readonly Color4 Black = new(0F, 0F, 0F);
    public static readonly Color4 Transparent = new(0F, 0F, 0F, 0F);
    public static readonly Color4 Cyan = new(0F, 1F, 1F);
}

/// <summary>The area of the target that drawing maps to, with the full depth range.</summary>
public readonly record struct Viewport(float X, float Y, float Width, float Height);

public readonly struct Rect
{
    public Rect(in RectangleF rectangle)
    {
        X = rectangle.X;
        Y = rectangle.Y;
        Width = rectangle.Width;
        Height = rectangle.Height;
    }

    internal float X { get; }
    internal float Y { get; }
    internal float Width { get; }
    internal float Height { get; }
}

public readonly record struct SizeI(int Width, int Height);
