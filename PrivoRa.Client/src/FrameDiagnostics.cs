/*
 * Logs slow frames and periodic frame samples to a per-process file under local application data,
 * adding garbage-collection counts and allocated bytes. RecordFrame is called each frame and
 * passes entries to Record, which formats a line and posts it to a bounded channel. A background
 * task drains the channel to the file and flushes after each line. If setup or writing fails, the
 * channel is completed and entries are dropped. Dispose posts an end event, completes the channel
 * and waits for the writer.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;

namespace PrivoRa.Client;

/// <summary>Low-overhead spike log; independent entry writer keeps render-thread costs predictable.</summary>
internal sealed class FrameDiagnostics : IDisposable
{
    /// <summary>
    /// Frames at or above 10 ms are logged as spikes.
    /// </summary>
    private const double SpikeThresholdMilliseconds = 10;
    /// <summary>
    /// Capacity 4096 with DropOldest, so TryWrite never blocks the caller; when the writer falls
    /// behind, the oldest lines are lost.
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
    /// <summary>
    /// 1 means logging is on; the writer sets it to 0 if writing fails.
    /// </summary>
    private int _enabled = 1;
    /// <summary>
    /// Collection counts seen at the previous frame, used for spike deltas.
    /// </summary>
    private int _gen0, _gen1, _gen2;
    /// <summary>
    /// Collection counts at the last sample, used for per-sample deltas.
    /// </summary>
    private int _sampleGen0, _sampleGen1, _sampleGen2;
    /// <summary>
    /// A negative reading from AllocationDiagnostics is logged as -1 rather than as a difference.
    /// </summary>
    private long _allocatedBytes;

    public FrameDiagnostics()
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrivoRa", "Diagnostics");
            Directory.CreateDirectory(directory);
            // The UTC timestamp and process id in the name keep separate runs in separate files.
            FilePath = Path.Combine(directory,
                $"Frames-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            // The writer starts before the first Record so that session.start goes through the
            // channel like every other entry.
            _writerTask = Task.Run(WriteEntriesAsync);
            Record("session.start", $"file={FilePath}");
        }
        catch
        {
            // Completing the channel makes later TryWrite calls fail, and a completed writer task
            // lets Dispose return at once.
            FilePath = string.Empty;
            _entries.Writer.TryComplete();
            _writerTask = Task.CompletedTask;
        }
    }

    public string FilePath { get; }
    public void Dispose()
    {
        // Posted before the channel is completed so the end event still reaches the file.
        Record("session.end", string.Empty);
        _allocations.Dispose();
        _entries.Writer.TryComplete();
        // Blocks until the writer has drained the queue; any writer exception is swallowed.
        try { _writerTask.GetAwaiter().GetResult(); } catch { }
    }

    /// <summary>
    /// Logs a frame that took 10 ms or more, with the collections and allocations since the
    /// previous frame, and each completed one-second sample with the collections since the last
    /// sample.
    /// </summary>
    public void RecordFrame(string scene, FrameRateMode frameRate, double frameMilliseconds, FrameSample? sample)
    {
        if (Volatile.Read(ref _enabled) == 0)
            return;

        // The counts are cumulative for the process. If gen0 was 12 at the previous frame and is
        // 13 now, the spike line shows gen0=1.
        int gen0 = GC.CollectionCount(0), gen1 = GC.CollectionCount(1), gen2 = GC.CollectionCount(2);
        long allocatedBytes = _allocations.AllocatedBytes;
        if (frameMilliseconds >= SpikeThresholdMilliseconds)
        {
            Record("frame.spike", FormattableString.Invariant(
                $"scene={scene} rate={frameRate} frameMs={frameMilliseconds:F3} gen0={gen0 - _gen0} gen1={gen1 - _gen1} gen2={gen2 - _gen2} allocatedBytes={(allocatedBytes < 0 ? -1 : allocatedBytes - _allocatedBytes)}"));
        }
        (_gen0, _gen1, _gen2, _allocatedBytes) = (gen0, gen1, gen2, allocatedBytes);
        // Sample deltas use their own baseline. With gen0 at 40 at the last sample and 46 now, the
        // line shows gen0=6 even though each frame was updated separately.
        if (sample is { } value)
        {
            Record("frame.sample", FormattableString.Invariant(
                $"scene={scene} rate={frameRate} fps={value.FramesPerSecond:F1} averageMs={value.AverageFrameMilliseconds:F3} maximumMs={value.MaximumFrameMilliseconds:F3} gen0={gen0 - _sampleGen0} gen1={gen1 - _sampleGen1} gen2={gen2 - _sampleGen2}"));
            (_sampleGen0, _sampleGen1, _sampleGen2) = (gen0, gen1, gen2);
        }
    }

    private void Record(string eventName, string details)
    {
        var elapsed = Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds;
        var entry = string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.UtcNow:O} elapsedMs={elapsed:F3} event={eventName} {details}");
        // After the channel completes, TryWrite returns false and the entry is silently dropped.
        _entries.Writer.TryWrite(entry);
    }

    private async Task WriteEntriesAsync()
    {
        try
        {
            using var writer = new StreamWriter(FilePath, append: false);
            // The loop ends once the channel is completed and every queued entry has been read.
            await foreach (var entry in _entries.Reader.ReadAllAsync())
            {
                await writer.WriteLineAsync(entry);
                // Flushing after each line keeps the file current up to the last entry written.
                await writer.FlushAsync();
            }
        }
        catch
        {
            // Turning _enabled off makes RecordFrame return early, and completing the channel
            // stops queueing further lines.
            Interlocked.Exchange(ref _enabled, 0);
            _entries.Writer.TryComplete();
        }
    }
}
