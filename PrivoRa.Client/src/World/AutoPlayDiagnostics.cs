/*
 * Writes timestamped Auto Play events to a per-process log file under local application data.
 * Record only queues a line into a bounded channel. A single background task drains that channel
 * and writes and flushes each line. If setup or writing fails, recording is switched off and the
 * channel is completed, so callers never see the error. Dispose logs a final event, completes the
 * channel and waits for the writer to finish.
 */
using System.Diagnostics;
using System.Threading.Channels;

namespace PrivoRa.Client.World;

internal sealed class AutoPlayDiagnostics : IDisposable
{
    private const int IdleSampleMilliseconds = 1000;

    private readonly Task _writerTask;
    /// <summary>
    /// Holds at most 4096 pending lines; when it is full the oldest line is dropped rather than
    /// blocking the caller.
    /// </summary>
    private readonly Channel<string> _entries = Channel.CreateBounded<string>(new BoundedChannelOptions(4096)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.DropOldest
    });

    private readonly Dictionary<string, long> _nextSamples = [];
    private readonly long _startedAt = Stopwatch.GetTimestamp();
    private int _enabled = 1;

    public AutoPlayDiagnostics()
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrivoRa",
                "Diagnostics");
            Directory.CreateDirectory(directory);
            FilePath = Path.Combine(
                directory,
                $"AutoPlay-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            _writerTask = Task.Run(WriteEntriesAsync);
            Record("session.start", $"file={FilePath}");
        }
        catch
        {
            // With no file, the completed channel makes later TryWrite calls quietly do nothing.
            FilePath = string.Empty;
            _entries.Writer.TryComplete();
            _writerTask = Task.CompletedTask;
        }
    }

    public string FilePath { get; }

    public void Record(string eventName, string details)
    {
        if (Volatile.Read(ref _enabled) is 0)
            return;

        var elapsed = Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds;
        // Line breaks are replaced so each event stays on one log line.
        var safeDetails = details.Replace('\r', ' ').Replace('\n', ' ');
        _entries.Writer.TryWrite(FormattableString.Invariant(
            $"{DateTimeOffset.UtcNow:O} elapsedMs={elapsed:F3} event={eventName} {safeDetails}"));
    }

    public bool ShouldRecordSample(string sampleName, long timestamp)
    {
        if (_nextSamples.TryGetValue(sampleName, out var next) && timestamp < next)
            return false;

        // Allows one sample per name per second: a call at timestamp t stores t plus Frequency
        // ticks, and calls before that return false.
        _nextSamples[sampleName] = timestamp + (Stopwatch.Frequency * IdleSampleMilliseconds / 1000);
        return true;
    }

    public void Dispose()
    {
        Record("session.end", string.Empty);
        _entries.Writer.TryComplete();
        try
        {
            _writerTask.GetAwaiter().GetResult();
        }
        catch
        {
            // Diagnostics must never affect gameplay shutdown.
        }
    }

    private async Task WriteEntriesAsync()
    {
        try
        {
            using var writer = new StreamWriter(FilePath, append: false);
            await foreach (var entry in _entries.Reader.ReadAllAsync())
            {
                await writer.WriteLineAsync(entry);
                await writer.FlushAsync();
            }
        }
        catch
        {
            // Turns off Record so no more lines are queued after the file has failed.
            Interlocked.Exchange(ref _enabled, 0);
            _entries.Writer.TryComplete();
        }
    }
}
