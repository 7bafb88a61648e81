/*
 * Converts each supported window resolution setting to its pixel size, and throws
 * ArgumentOutOfRangeException for any other value.
 */
using System.Drawing;

namespace PrivoRa.Client;

internal static class WindowResolutionExtensions
{
    public static Size ToLogicalSize(this WindowResolution resolution) => resolution switch
    {
        WindowResolution.Resolution1280x720 => new(1280, 720),
        WindowResolution.Resolution1600x900 => new(1600, 900),
        WindowResolution.Resolution1920x1080 => new(1920, 1080),
        WindowResolution.Resolution2560x1440 => new(2560, 1440),
        WindowResolution.Resolution3840x2160 => new(3840, 2160),
        _ => throw new ArgumentOutOfRangeException(nameof(resolution))
    };
}
