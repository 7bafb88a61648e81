/*
 * Logs timestamped map-travel events to a per-process file under local application data. Any
 * thread may call Record, which formats an invariant-culture line and queues it on a bounded
 * channel. One background task drains the channel and flushes after each line. If setup fails,
 * queued lines are rejected; if writing fails, recording is switched off. Dispose queues a
 * session-end line, closes the channel and waits for the writer to finish.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;

namespace PrivoRa.Client.World;

internal sealed class MapTravelDiagnostics : IDisposable
{
    /// <summary>
    /// Holds at most 4096 pending lines; when it is full, the oldest is discarded, so callers never
    /// block.
    /// </summary>
    private readonly Channel<string> _entries = Channel.CreateBounded<string>(new BoundedChannelOptions(4096)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.DropOldest
    });

    private readonly Task _writerTask;
    private readonly long _startedAt = Stopwatch.GetTimestamp();
    private long _nextOperationId;
    /// <summary>
    /// Set to 1 while recording is on and cleared by the writer on failure; it is read with
    /// Volatile so other threads see the change.
    /// </summary>
    private int _enabled = 1;

    public MapTravelDiagnostics()
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivoRa", "Diagnostics");
            Directory.CreateDirectory(directory);
            FilePath = Path.Combine(directory, $"MapTravel-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            _writerTask = Task.Run(WriteEntriesAsync);
            Record(0, "session.start", $"file={FilePath}");
        }
        catch
        {
            // With an empty path and a completed channel, later TryWrite calls fail and lines are
            // silently dropped.
            FilePath = string.Empty;
            _entries.Writer.TryComplete();
            _writerTask = Task.CompletedTask;
        }
    }

    public string FilePath { get; }

    /// <summary>
    /// Gives thread-safe increasing ids starting at 1, while 0 marks session-level events.
    /// </summary>
    public long NextOperationId() => Interlocked.Increment(ref _nextOperationId);

    public void Record(long operationId, string eventName, string details)
    {
        if (Volatile.Read(ref _enabled) == 0)
            return;

        var elapsedMilliseconds = Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds;
        var entry = FormattableString.Invariant($"{DateTimeOffset.UtcNow:O} elapsedMs={elapsedMilliseconds:F3} thread={Environment.CurrentManagedThreadId} operation={operationId} event={eventName} {details}");
        _entries.Writer.TryWrite(entry);
    }

    public void Dispose()
    {
        Record(0, "session.end", string.Empty);
        _entries.Writer.TryComplete();
        // Blocks until every queued line is written or the writer has failed, and swallows any
        // writer error.
        try { _writerTask.GetAwaiter().GetResult(); }
        catch { }
    }

    private async Task WriteEntriesAsync()
    {
        try
        {
            using var stream = new StreamWriter(FilePath, append: false);
            await foreach (var entry in _entries.Reader.ReadAllAsync())
            {
                await stream.WriteLineAsync(entry);
                // Flushing after each line keeps the file current if the process ends without
                // Dispose.
                await stream.FlushAsync();
            }
        }
        catch
        {
            Interlocked.Exchange(ref _enabled, 0);
            _entries.Writer.TryComplete();
        }
    }
}
