namespace PrivoRa.Client;

/// <summary>
/// Back-off for reconnect attempts: 1 s for attempt 0, doubling up to 30 s, of which a random
/// part (from half to all of it) is used so that many clients do not retry together.
/// </summary>
internal static class RecoveryRetry
{
    private const int InitialDelayMilliseconds = 1000;
    private const int MaximumDelayMilliseconds = 30000;

    /// <summary>
    /// jitter is a fraction from 0 to 1 choosing the point in that range; null draws one.
    /// </summary>
    public static int DelayMilliseconds(int attempt, double? jitter)
    {
        int ceiling = (int)Math.Min(MaximumDelayMilliseconds, (long)InitialDelayMilliseconds << Math.Clamp(attempt, 0, 5));
        double fraction = Math.Clamp(jitter ?? Random.Shared.NextDouble(), 0, 1);
        return ceiling / 2 + (int)(ceiling / 2 * fraction);
    }
}
