// Stand-in for Vortice.DCommon: the pixel format and the enums shared by Direct2D and DirectWrite
// that the client calls.
using Vortice.DXGI;

namespace Vortice.DCommon;

public enum AlphaMode
{
    Premultiplied = 1
}

public enum MeasuringMode
{
    Natural
}

public readonly struct PixelFormat
{
    public PixelFormat(Format format, AlphaMode alphaMode)
    {
        Format = format;
        AlphaMode = alphaMode;
    }

    internal Format Format { get; }
    internal AlphaMode AlphaMode { get; }
}
