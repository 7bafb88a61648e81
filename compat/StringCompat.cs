// Compatibility for net48, which lacks string.Create(IFormatProvider, interpolated string).
namespace System;

internal static class StringCompat
{
    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }
}
