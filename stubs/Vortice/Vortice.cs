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

public readonly record struct RawRect(int Left, int Top, int Right, int Bottom);

public readonly record struct RawRectF(float Left, float Top, float Right, float Bottom);
