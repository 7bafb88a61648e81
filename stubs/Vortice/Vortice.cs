// Stand-in for the Vortice core types (the COM object base and the raw rectangles) that the
// client calls. Nothing here touches a native library: the objects only hold what they are given.
namespace Vortice;

/// <summary>
/// Base of every stand-in object (what the COM wrappers are in the real bindings): disposable, and
/// able to hand out another interface of itself, which here is simply a new stand-in object.
/// </summary>
public abstract class StandInObject : IDisposable
{
    public T QueryInterface<T>() where T : StandInObject, new() => new();

    public virtual void Dispose()
    {
    }
}

public readonly struct RawRect
{
    public RawRect(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    internal int Left { get; }
    internal int Top { get; }
    internal int Right { get; }
    internal int Bottom { get; }
}

public readonly struct RawRectF
{
    public RawRectF(float left, float top, float right, float bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    internal float Left { get; }
    internal float Top { get; }
    internal float Right { get; }
    internal float Bottom { get; }
}
