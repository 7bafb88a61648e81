// Stand-in for Vortice.Mathematics: a small working replacement with the colour, viewport,
// rectangle and size types that the client calls. It declares no Size, Color or Point, which
// would clash with System.Drawing in the client's files.
using System.Drawing;

namespace Vortice.Mathematics;

/// <summary>A colour with float channels from 0 to 1, laid out as four consecutive floats.</summary>
public readonly struct Color4 : IEquatable<Color4>
{
    public Color4(float r, float g, float b, float a = 1F)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }

    public bool Equals(Color4 other) => R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);

    public override bool Equals(object? obj) => obj is Color4 other && Equals(other);

    public override int GetHashCode() =>
        unchecked((((R.GetHashCode() * 397) ^ G.GetHashCode()) * 397 ^ B.GetHashCode()) * 397 ^ A.GetHashCode());

    public static bool operator ==(Color4 left, Color4 right) => left.Equals(right);

    public static bool operator !=(Color4 left, Color4 right) => !left.Equals(right);
}

public static class Colors
{
    public static readonly Color4 White = new(1F, 1F, 1F);
    public static readonly Color4 Black = new(0F, 0F, 0F);
    public static readonly Color4 Transparent = new(0F, 0F, 0F, 0F);
    public static readonly Color4 Cyan = new(0F, 1F, 1F);
}

/// <summary>The area of the target that drawing maps to, with the full depth range.</summary>
public readonly struct Viewport
{
    public Viewport(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    internal float X { get; }
    internal float Y { get; }
    internal float Width { get; }
    internal float Height { get; }
}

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

public readonly struct SizeI
{
    public SizeI(int width, int height)
    {
        Width = width;
        Height = height;
    }

    internal int Width { get; }
    internal int Height { get; }
}
