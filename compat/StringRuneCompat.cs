// Compatibility for netstandard2.0 and net48, which lack string.EnumerateRunes: yields the Unicode
// scalar values of the text, a surrogate pair as one value and a lone surrogate as U+FFFD, so Count
// gives the same rune count.
using System.Collections.Generic;

namespace System;

internal static class StringRuneCompat
{
    public static IEnumerable<int> EnumerateRunes(this string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsHighSurrogate(value[index]) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1]))
                yield return char.ConvertToUtf32(value[index], value[++index]);
            else
                yield return char.IsSurrogate(value[index]) ? 0xFFFD : value[index];
        }
    }
}
