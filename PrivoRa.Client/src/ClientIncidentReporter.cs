/*
 * Collects client error reports, merges repeats by fingerprint, saves the pending ones to a JSON
 * file and uploads them one at a time through a send function supplied by the caller. Capture
 * records or updates an incident and signals the background worker, which rewrites the file. Pump
 * sends the oldest eligible pending incident, at most once per 60 seconds. Acknowledge matches the
 * server receipt against that sent incident and decides whether it stays pending. All dictionaries
 * and flags are guarded by _sync, and file writes are serialized by _disk.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client;

internal sealed class ClientIncidentReporter : IDisposable
{
    private readonly object _sync = new();
    private readonly Dictionary<string, ClientIncident> _pending = [];
    /// <summary>
    /// Maps each fingerprint to its latest incident for this session, so repeats reuse the same Id.
    /// Only disabling clears it, so at most 20 distinct fingerprints are recorded per session.
    /// </summary>
    private readonly Dictionary<string, ClientIncident> _current = [];
    /// <summary>
    /// Counts upload attempts per incident Id. Pump skips an incident after three attempts, and
    /// only a Stored receipt resets its count.
    /// </summary>
    private readonly Dictionary<string, int> _attempts = [];
    /// <summary>
    /// A channel holding one signal that drops further writes while one is queued, so a burst of
    /// changes triggers a single file rewrite.
    /// </summary>
    private readonly System.Threading.Channels.Channel<bool> _writes =
        System.Threading.Channels.Channel.CreateBounded<bool>(new System.Threading.Channels.BoundedChannelOptions(1)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite
        });
    private readonly SemaphoreSlim _disk = new(1, 1);
    private readonly string _path;
    private readonly Func<DateTime> _utcNow;
    private readonly Task _worker;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _sessionId;
    private readonly string _build;
    private bool _enabled;
    private bool _loaded;
    /// <summary>
    /// Makes the background load skip saved reports if reporting was turned off before loading
    /// finished, even if it has since been turned back on.
    /// </summary>
    private bool _discardSaved;
    private bool _disposed;
    /// <summary>
    /// The incident sent by the last Pump and still awaiting a receipt. Each Pump clears it, so a
    /// lost receipt does not block later uploads.
    /// </summary>
    private ClientIncident? _inFlight;
    private DateTime _nextUpload;
    public Func<string> RecentTrace { get; set; }
    public string WorldContext { get; set; } = "No world";

    /// <summary>
    /// A null path keeps the reports in the diagnostics folder, and a null clock reads UTC now.
    /// Saved reports are loaded in the background.
    /// </summary>
    public ClientIncidentReporter(bool enabled, string? path, Func<DateTime>? utcNow)
    {
        _enabled = enabled;
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrivoRa", "Diagnostics", "Incidents.json");
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _sessionId = Guid.NewGuid().ToString("N");
        _build = Limit("PrivoRa.Client " + typeof(ClientIncidentReporter).Assembly.GetName().Version, 160);
        _worker = Task.Run(WorkAsync);
    }

    public void SetEnabled(bool enabled)
    {
        lock (_sync)
        {
            _enabled = enabled;
            if (!enabled)
            {
                _discardSaved = true;
                _pending.Clear();
                _current.Clear();
                _attempts.Clear();
                _inFlight = null;
            }
            // Wakes the worker. When reporting is disabled, the flush finds nothing to write and
            // deletes the file.
            _writes.Writer.TryWrite(true);
        }
    }

    public void Capture(ClientIncidentKind kind, string context, Exception? exception = null)
    {
        try
        {
            lock (_sync)
            {
                if (!_enabled || _disposed)
                {
                    return;
                }
                var now = _utcNow();
                Prune(now);
                var summary = Limit(exception?.GetType().FullName ?? context, 256);
                var details = Limit(exception is null ? context : new StackTrace(exception, false).ToString(), 8192);
                var fingerprint = ClientIncidentRules.Fingerprint(kind, summary, details);
                ClientIncident incident;
                if (_current.TryGetValue(fingerprint, out var existing))
                {
                    // A repeat whose pending entry was already acknowledged or pruned is queued
                    // again only while fewer than 20 incidents are pending.
                    if (!_pending.ContainsKey(existing.Id) && _pending.Count >= 20)
                    {
                        return;
                    }
                    // Keeps the same Id and raises the count, capped at one million. The server
                    // can then receive the updated count for the same incident.
                    incident = existing with { LastUtc = now, Occurrences = Math.Min(1000000, existing.Occurrences + 1) };
                }
                else
                {
                    if (_current.Count >= 20 || _pending.Count >= 20)
                    {
                        return;
                    }
                    incident = new ClientIncident(Guid.NewGuid().ToString("N"), _sessionId, fingerprint, kind, _build,
                        291, now, now, 1,
                        Limit(context + "\n" + WorldContext, 1024), summary, details,
                        Limit(RuntimeInformation.FrameworkDescription + "; " + RuntimeInformation.OSDescription + "; " +
                            RuntimeInformation.ProcessArchitecture, 512), Limit(RecentTrace?.Invoke() ?? string.Empty, 20000));
                }
                _current[fingerprint] = incident;
                _pending[incident.Id] = incident;
                _writes.Writer.TryWrite(true);
            }
        }
        catch (Exception)
        {
        }
    }

    public void Pump(Func<byte[], bool> send)
    {
        try
        {
            lock (_sync)
            {
                var now = _utcNow();
                // Uploads wait until the background load has finished, so saved incidents compete
                // by age with new ones.
                if (!_enabled || !_loaded || _disposed || now < _nextUpload)
                {
                    return;
                }
                _inFlight = null;
                Prune(now);
                // Picks the pending incident with the earliest FirstUtc that has had fewer than
                // three attempts. If A from 10:00 has three attempts and B from 10:05 has one, B
                // is sent.
                var first = _pending.Values.OrderBy(static value => value.FirstUtc)
                    .FirstOrDefault(value => _attempts.GetValueOrDefault(value.Id) < 3);
                if (first is null)
                {
                    return;
                }
                // The 60-second wait and the attempt count are both applied before sending, so a
                // send that returns false still uses up a slot and an attempt.
                _nextUpload = now.AddSeconds(60);
                _attempts[first.Id] = _attempts.GetValueOrDefault(first.Id) + 1;
                var frame = ProtocolFrame.Encode(NetworkMessageId.ClientIncidentUpload, new ClientIncidentUploadMessage(first).Write);
                if (send(frame))
                {
                    _inFlight = first;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public void Acknowledge(ClientIncidentReceiptMessage receipt)
    {
        lock (_sync)
        {
            var inFlight = _inFlight;
            // Ignores receipts for another incident, or for an occurrence count different from the
            // copy that was sent.
            if (inFlight is null || inFlight.Id != receipt.Id || inFlight.Occurrences != receipt.Occurrences)
            {
                return;
            }
            _inFlight = null;
            if (receipt.Result == ClientIncidentReceipt.RetryLater)
            {
                return;
            }
            if (receipt.Result == ClientIncidentReceipt.Rejected ||
                (_pending.TryGetValue(inFlight.Id, out var value) && value.Occurrences <= receipt.Occurrences))
            {
                _pending.Remove(inFlight.Id);
            }
            if (receipt.Result == ClientIncidentReceipt.Stored)
            {
                _attempts.Remove(inFlight.Id);
            }
            _writes.Writer.TryWrite(true);
        }
    }

    private void Prune(DateTime now)
    {
        // Drops pending incidents whose last occurrence is more than seven days old.
        foreach (var id in _pending.Values.Where(value => value.LastUtc < now.AddDays(-7)).Select(static value => value.Id).ToArray())
        {
            _pending.Remove(id);
        }
    }

    private async Task WorkAsync()
    {
        try
        {
            // A saved file larger than 960 KiB is ignored, and a load failure is swallowed.
            if (File.Exists(_path) && new FileInfo(_path).Length <= 960L * 1024)
            {
                var values = JsonSerializer.Deserialize<ClientIncident[]>(await File.ReadAllTextAsync(_path), ClientIncidentRules.Json) ?? [];
                lock (_sync)
                {
                    if (_enabled && !_discardSaved)
                    {
                        foreach (var value in values.Take(20))
                        {
                            ClientIncidentRules.Validate(value);
                            if (_pending.Count < 20)
                            {
                                _pending.TryAdd(value.Id, value);
                            }
                        }
                    }
                    Prune(_utcNow());
                }
            }
        }
        catch (Exception)
        {
        }
        // Set even when loading failed, so Pump is not blocked forever.
        lock (_sync) { _loaded = true; }
        // Writes the merged and pruned set back before the worker starts waiting for signals.
        await FlushAsync();
        _ready.TrySetResult();
        await foreach (var _ in _writes.Reader.ReadAllAsync())
        {
            // The one-second pause, followed by draining the extra signals below, lets several
            // changes share one flush.
            await Task.Delay(1000);
            lock (_sync)
            {
                if (_disposed)
                {
                    break;
                }
            }
            while (_writes.Reader.TryRead(out var _))
            {
            }
            await FlushAsync();
        }
    }

    internal async Task FlushAsync()
    {
        await _disk.WaitAsync().ConfigureAwait(false);
        try
        {
            ClientIncident[] values;
            // Takes a snapshot under the lock so that file I/O happens outside it.
            lock (_sync) { values = _enabled ? [.. _pending.Values] : []; }
            if (values.Length == 0)
            {
                File.Delete(_path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writes to a temporary file and then replaces the target, so an interrupted write
            // leaves the previous file in place.
            var temporary = _path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(values, ClientIncidentRules.Json)).ConfigureAwait(false);
            File.Move(temporary, _path, true);
        }
        catch (Exception)
        {
        }
        finally
        {
            _disk.Release();
        }
    }

    internal Task Ready => _ready.Task;
    public void Dispose()
    {
        lock (_sync) { _disposed = true; }
        _writes.Writer.TryComplete();
        // The final flush is waited on for at most 250 milliseconds, and any errors are ignored.
        try { FlushAsync().Wait(TimeSpan.FromMilliseconds(250)); } catch { }
    }
    private static string Limit(string value, int maximum) => value.Length <= maximum ? value : value[..maximum];
}
