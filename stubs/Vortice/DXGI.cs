// Stand-in for Vortice.DXGI: the swap chain and the DXGI objects that the client calls. There is
// no display adapter here: the swap chain only keeps its buffer size, and Present paces the
// caller like a 60 Hz vertical blank.
using System.Diagnostics;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.DXGI;

public enum Format
{
    R8G8B8A8_UNorm = 28,
    R8_UNorm = 61,
    BC1_UNorm = 71,
    B8G8R8A8_UNorm = 87
}

[Flags]
public enum Usage
{
    RenderTargetOutput = 1 << 5
}

public enum SwapEffect
{
    FlipDiscard = 4
}

[Flags]
public enum SwapChainFlags
{
    None = 0
}

[Flags]
public enum WindowAssociationFlags
{
    IgnoreAltEnter = 1 << 1
}

public readonly record struct Rational(uint Numerator, uint Denominator);

public readonly record struct SampleDescription(uint Count, uint Quality);

public readonly record struct ModeDescription(uint Width, uint Height, Rational RefreshRate, Format Format);

public struct SwapChainDescription
{
    public uint BufferCount;
    public ModeDescription BufferDescription;
    public Usage BufferUsage;
    public nint OutputWindow;
    public SampleDescription SampleDescription;
    public bool Windowed;
    public SwapEffect SwapEffect;
    public SwapChainFlags Flags;
}

public class IDXGIObject : StandInObject
{
    public T GetParent<T>() where T : StandInObject, new() => new();
}

public class IDXGIDevice : IDXGIObject
{
}

public class IDXGIAdapter : IDXGIObject
{
}

public class IDXGISurface : IDXGIObject
{
}

public class IDXGIFactory : IDXGIObject
{
    public Result MakeWindowAssociation(nint windowHandle, WindowAssociationFlags flags) => Result.Ok;
}

public class IDXGISwapChain : IDXGIObject
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private uint _width;
    private uint _height;
    private Format _format;

    internal IDXGISwapChain(ModeDescription buffer)
    {
        _width = buffer.Width;
        _height = buffer.Height;
        _format = buffer.Format;
    }

    /// <summary>
    /// Nothing is shown. A sync interval of n waits until the n-th next tick of a 60 Hz clock, as a
    /// vertical blank would; 0 returns at once.
    /// </summary>
    public Result Present(uint syncInterval)
    {
        if (syncInterval > 0)
        {
            long now = Clock.ElapsedTicks;
            long due = (now * 60 / Stopwatch.Frequency + syncInterval) * Stopwatch.Frequency / 60;
            int milliseconds = (int)Math.Ceiling((due - now) * 1000.0 / Stopwatch.Frequency);
            if (milliseconds > 0)
                Thread.Sleep(milliseconds);
        }

        return Result.Ok;
    }

    public Result ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat)
    {
        _width = width;
        _height = height;
        _format = newFormat;
        return Result.Ok;
    }

    /// <summary>Returns a texture described like the swap chain's buffers.</summary>
    public T GetBuffer<T>(uint index) where T : StandInObject, new()
    {
        T buffer = new();
        if (buffer is ID3D11Texture2D texture)
        {
            texture.Description = new Texture2DDescription(
                _format, _width, _height, 1, 1, BindFlags.RenderTarget, ResourceUsage.Default);
        }

        return buffer;
    }
}
