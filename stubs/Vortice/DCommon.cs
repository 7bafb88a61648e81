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

public readonly record struct PixelFormat(Format Format, AlphaMode AlphaMode);
