namespace PrivoRa.Shared.Networking;

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

/// <summary>Conveys a connection liveness probe or its matching response.</summary>
/// <param name="Nonce">A positive value echoed unchanged by the recipient.</param>
public readonly record struct HeartbeatMessage(long Nonce)
{
    /// <summary>Persists the probe value.</summary>
    /// <param name="writer">The packet being populated.</param>
    public void Write(PacketWriter writer)
    {
        writer.WriteInt64(this.Nonce);
    }

    /// <summary>Reconstructs a heartbeat message from a packet payload.</summary>
    /// <param name="payload">The complete packet contents.</param>
    /// <returns>The decoded heartbeat.</returns>
    /// <exception cref="InvalidDataException">The payload is incomplete or contains an invalid nonce.</exception>
    public static HeartbeatMessage Read(ReadOnlySpan<byte> payload)
    {
        PacketReader reader = new(payload);
        HeartbeatMessage message = new(reader.ReadInt64());
        reader.Complete();

        // Zero is rejected because the tracker uses zero to mean no probe is outstanding.
        if (message.Nonce <= 0)
        {
            throw new InvalidDataException("The heartbeat nonce is invalid.");
        }

        return message;
    }
}

/// <summary>Measures a connection's most recently completed heartbeat.</summary>
/// <remarks>Access is safe across the receive loop, background pinger, and presentation snapshot polling.</remarks>
public sealed class HeartbeatTracker
{
    private long _nextNonce;
    private long _outstandingNonce;
    private long _sentTimestamp;
    private long _latencyMilliseconds;

    /// <summary>Gets the latest measured round-trip latency in milliseconds.</summary>
    public long LatencyMilliseconds => Volatile.Read(ref _latencyMilliseconds);

    /// <summary>Creates the next bounded probe, preserving at most one outstanding nonce per connection.</summary>
    /// <param name="ping">When successful, receives the probe to transmit.</param>
    /// <returns><see langword="true"/> when a new probe was reserved; <see langword="false"/> when one is already outstanding.</returns>
    public bool TryBegin(out HeartbeatMessage ping)
    {
        // Only one probe is in flight at a time; a new one is refused until the outstanding one is
        // acknowledged.
        if (Volatile.Read(ref _outstandingNonce) != 0)
        {
            ping = default;
            return false;
        }

        // Starting the counter at zero and incrementing first makes the first nonce 1, which
        // satisfies the positive check in Read.
        long nonce = Interlocked.Increment(ref _nextNonce);
        // The timestamp is published before the nonce, so whoever sees a nonzero outstanding nonce
        // also reads the matching send time.
        Volatile.Write(ref _sentTimestamp, Stopwatch.GetTimestamp());
        Volatile.Write(ref _outstandingNonce, nonce);
        ping = new HeartbeatMessage(nonce);
        return true;
    }

    /// <summary>Determines whether the outstanding probe has exceeded its grace period.</summary>
    /// <param name="timeout">The allowed interval.</param>
    public bool IsTimedOut(TimeSpan timeout) =>
        Volatile.Read(ref _outstandingNonce) != 0 && Stopwatch.GetElapsedTime(Volatile.Read(ref _sentTimestamp)) >= timeout;

    /// <summary>Validates and publishes a matching heartbeat response.</summary>
    /// <param name="nonce">The echoed probe value.</param>
    /// <exception cref="InvalidDataException">No matching probe is outstanding.</exception>
    public void Acknowledge(long nonce)
    {
        // The compare-exchange clears the nonce only if it matches, so a duplicate or stale echo
        // throws and a response is never counted twice.
        if (Interlocked.CompareExchange(ref _outstandingNonce, 0, nonce) != nonce)
        {
            throw new InvalidDataException("The peer sent an unexpected heartbeat response.");
        }

        long latency = (long)Stopwatch.GetElapsedTime(Volatile.Read(ref _sentTimestamp)).TotalMilliseconds;
        // Clamped at zero so a negative elapsed reading cannot publish a negative latency.
        Volatile.Write(ref _latencyMilliseconds, Math.Max(0, latency));
    }
}
