// Compatibility for net48, which lacks string.Create(IFormatProvider, interpolated string); the
// handler comes from Polyfill (PolyStringInterpolation).
using System.Runtime.CompilerServices;

namespace System;

internal static class StringCompat
{
    extension(string)
    {
        public static string Create(IFormatProvider? provider, [InterpolatedStringHandlerArgument(nameof(provider))] ref DefaultInterpolatedStringHandler handler) =>
            handler.ToStringAndClear();
    }
}
