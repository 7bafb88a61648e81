using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;

namespace PrivoRa.Client;

/// <summary>Low-overhead spike log; independent entry writer keeps render-thread costs predictable.</summary>
internal sealed class FrameDiagnostics : IDisposable
{
    private const double SpikeThresholdMilliseconds = 10;
    /// <summary>
    /// Writers never block the render thread; when 4096 entries are queued the oldest are dropped.
    /// </summary>
    private readonly Channel<string> _entries = Channel.CreateBounded<string>(
        new BoundedChannelOptions(4096)
        {
            SingleReader = true, SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });
    private readonly long _startedAt = Stopwatch.GetTimestamp();
    private readonly Task _writerTask;
    private readonly AllocationDiagnostics _allocations = new();
    private int _enabled = 1;
    private int _gen0, _gen1, _gen2;
    private int _sampleGen0, _sampleGen1, _sampleGen2;
    private long _allocatedBytes;

    public FrameDiagnostics()
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrivoRa", "Diagnostics");
            Directory.CreateDirectory(directory);
            FilePath = Path.Combine(directory,
                $"Frames-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            // The writer starts before the first Record so the start entry has a consumer.
            _writerTask = Task.Run(WriteEntriesAsync);
            Record("session.start", $"file={FilePath}");
        }
        catch
        {
            // On failure the channel is closed, so later Record calls fail quietly through
            // TryWrite.
            FilePath = string.Empty;
            _entries.Writer.TryComplete();
            _writerTask = Task.CompletedTask;
        }
    }

    public string FilePath { get; }
    public void Dispose()
    {
        Record("session.end", string.Empty);
        _allocations.Dispose();
        _entries.Writer.TryComplete();
        // Waits until queued entries are flushed; writer errors are ignored at shutdown.
        try { _writerTask.GetAwaiter().GetResult(); } catch { }
    }

    private void Record(string eventName, string details)
    {
        var elapsed = Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds;
        // Invariant culture keeps the log parseable whatever the user's locale.
        var entry = string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.UtcNow:O} elapsedMs={elapsed:F3} event={eventName} {details}");
        _entries.Writer.TryWrite(entry);
    }

    private async Task WriteEntriesAsync()
    {
        try
        {
            await using var writer = new StreamWriter(FilePath, append: false);
            await foreach (var entry in _entries.Reader.ReadAllAsync())
            {
                await writer.WriteLineAsync(entry);
                // Flushing every entry leaves the log complete up to the last spike if the process
                // dies.
                await writer.FlushAsync();
            }
        }
        catch
        {
            // On any write failure the channel closes, so later entries are dropped, not queued.
            Interlocked.Exchange(ref _enabled, 0);
            _entries.Writer.TryComplete();
        }
    }
}
