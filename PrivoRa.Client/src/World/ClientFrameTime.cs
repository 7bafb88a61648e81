using System.Diagnostics;

namespace PrivoRa.Client.World;

/// <summary>
/// The time one client frame runs at: a Stopwatch timestamp and the classic 100 ms movement frame
/// that timestamp falls in, so every object in the frame advances by the same step.
/// </summary>
internal readonly struct ClientFrameTime(long timestamp)
{
    private const int MovementFramesPerSecond = 10;

    public long Timestamp { get; } = timestamp;
    public long MovementFrame { get; } = GetMovementFrame(timestamp);

    public static ClientFrameTime Capture() => new(Stopwatch.GetTimestamp());

    /// <summary>
    /// Counts whole 100 ms movement frames since the Stopwatch origin; split into whole seconds
    /// and the remainder so the multiplication cannot overflow.
    /// </summary>
    public static long GetMovementFrame(long timestamp)
    {
        long frequency = Stopwatch.Frequency;
        return timestamp / frequency * MovementFramesPerSecond
            + timestamp % frequency * MovementFramesPerSecond / frequency;
    }
}
