// Compatibility for net48, which lacks Environment.TickCount64: milliseconds from the monotonic
// Stopwatch clock, which like TickCount64 never wraps and only its differences mean anything.
using System.Diagnostics;

namespace System;

internal static class EnvironmentCompat
{
    extension(Environment)
    {
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }
}
