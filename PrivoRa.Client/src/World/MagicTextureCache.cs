/*
 * Hands out frames from image libraries keyed by path at once, and loads their pixels on a
 * background worker so the calling thread never reads the disk. GetFrame queues Requests on an
 * unbounded channel; PrepareAsync opens each library once, reads and prepares the image, and posts
 * a Completion to a channel bounded at 32. CompleteLoads, called at the frame boundary, adopts a
 * limited number of completions and creates the GPU textures on its own thread. Each stage
 * compares the library's revision with the revision callback so that stale work is dropped, and a
 * required frame that proves missing demands a repair once.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;

namespace PrivoRa.Client.World;

internal sealed class MagicTextureCache : IDisposable
{
    /// <summary>
    /// Called only from CompleteLoads, so GPU texture creation happens on the thread that adopts
    /// completions, not on the worker.
    /// </summary>
    private readonly Func<PreparedGraphicsTexture, GraphicsTexture> _createTexture;
    private readonly Func<string, long> _revision;
    private readonly Action<string> _demand;
    private readonly Dictionary<string, LibraryFrames> _libraries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Channel<Request> _requests = Channel.CreateUnbounded<Request>(new()
    {
        SingleReader = true,
        SingleWriter = true
    });
    /// <summary>
    /// The capacity of 32 makes the worker wait in WriteAsync when adoption falls behind, which
    /// caps how many prepared images sit in memory.
    /// </summary>
    private readonly Channel<Completion> _completed = Channel.CreateBounded<Completion>(new BoundedChannelOptions(32)
    {
        SingleReader = true,
        SingleWriter = true
    });
    private readonly CancellationTokenSource _retirement = new();
    private readonly Task _worker;
    private bool _disposed;

    public MagicTextureCache(
        Func<PreparedGraphicsTexture, GraphicsTexture> createTexture,
        Func<string, long>? revision = null,
        Action<string>? demand = null)
    {
        _createTexture = createTexture;
        _revision = revision ?? PatchClient.GetAssetRevision;
        _demand = demand ?? PatchClient.Demand;
        _worker = Task.Run(PrepareAsync);
    }

    public GraphicsTexture GetFrame(string path, int index, bool sparse)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var revision = _revision(path);
        // A changed revision for the path replaces the whole LibraryFrames entry instead of
        // patching frames one by one.
        if (!_libraries.TryGetValue(path, out var library) || library.Revision != revision)
        {
            var replacedLibrary = library;
            library = new LibraryFrames(revision);
            _libraries[path] = library;
            if (replacedLibrary is not null)
            {
                // Each index the old revision had is queued again with its Required flag; for
                // example, old frames 0 and 5 give two new requests against the new revision.
                foreach (var (replacedIndex, replacedFrame) in replacedLibrary.Frames)
                    QueueFrame(path, replacedIndex, library, replacedFrame.Required);
                // Disposing sets Disposed, so CompleteLoads discards completions still in flight
                // for the old revision, and releases its textures.
                replacedLibrary.Dispose();
            }
        }

        if (!library.Frames.TryGetValue(index, out var frame))
            frame = QueueFrame(path, index, library, required: !sparse);
        // Required is sticky: once any caller asks without sparse, later sparse calls cannot clear
        // it.
        frame.Required |= !sparse;
        DemandMissingFrame(path, frame);
        return frame.Texture;
    }

    private Frame QueueFrame(string path, int index, LibraryFrames library, bool required)
    {
        var frame = new Frame { Required = required };
        library.Frames.Add(index, frame);
        _requests.Writer.TryWrite(new Request(path, index, library, frame));
        return frame;
    }

    private void DemandMissingFrame(string path, Frame frame)
    {
        // Creation requests deliberately avoid disk access on the network
        // thread. A frame that later proves missing demands its revision once
        // so an upgraded installation can repair it automatically.
        if (!frame.Missing || !frame.Required || frame.Demanded) return;
        frame.Demanded = true;
        _demand(path);
    }

    // Adopt a bounded number of background results at the frame boundary.
    // Each adopted frame may perform the bounded D3D11 texture creation.
    public int CompleteLoads(int maximumFrames, TimeSpan budget)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The budget is checked only after each pass, so one completion is tried even with a zero
        // budget, while maximumFrames of 0 returns 0 at once.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var completed = 0;
        do
        {
            if (completed >= maximumFrames || !_completed.Reader.TryRead(out var completion)) break;

            var request = completion.Request;
            // Completions whose library was disposed or has a different revision are dropped, but
            // they still count toward maximumFrames.
            if (!request.Library.Disposed && request.Library.Revision == _revision(request.Path))
            {
                // A non-recoverable worker exception is rethrown here with its original stack, on
                // the thread that calls CompleteLoads.
                completion.Failure?.Throw();
                if (completion.Image is not null)
                {
                    request.Frame.Texture = _createTexture(completion.Image);
                }
                else
                {
                    // After a recoverable failure, Missing is false, so no second demand is made
                    // here; the worker already demanded that path.
                    request.Frame.Missing = completion.Missing;
                    DemandMissingFrame(request.Path, request.Frame);
                }
            }

            completed++;
        } while (System.Diagnostics.Stopwatch.GetElapsedTime(started) < budget);

        return completed;
    }

    private async Task PrepareAsync()
    {
        // Owned only by the worker task, so opening and disposing library handles needs no
        // locking.
        var opened = new Dictionary<string, OpenLibrary>(StringComparer.OrdinalIgnoreCase);
        var cancellation = _retirement.Token;
        try
        {
            await foreach (var request in _requests.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
            {
                cancellation.ThrowIfCancellationRequested();
                // Requests that went stale while queued are skipped without reading the disk or
                // posting a completion.
                if (request.Library.Revision != _revision(request.Path)) continue;

                PreparedGraphicsTexture? preparedImage = null;
                ExceptionDispatchInfo? preparationFailure = null;
                var missing = false;
                try
                {
                    // Every library is opened once by this worker; cancellation
                    // and handle ownership therefore have one authority.
                    if (!opened.TryGetValue(request.Path, out var library) ||
                        library.Revision != request.Library.Revision)
                    {
                        // The old revision's handle is closed before it is replaced; OpenLibrary
                        // only opens the file on the first Value access.
                        library?.Dispose();
                        library = new OpenLibrary(request.Path, request.Library.Revision);
                        opened[request.Path] = library;
                    }

                    if (library.Value.TryRead(request.Index, out var image))
                        preparedImage = GraphicsTexture.Prepare(image);
                    else
                        missing = true;
                }
                catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
                {
                    // Demands the path straight away; the completion then carries neither an image
                    // nor the missing flag.
                    _demand(request.Path);
                }
                catch (Exception exception)
                {
                    preparationFailure = ExceptionDispatchInfo.Capture(exception);
                }

                // Cancelling from Dispose ends this wait even when the bounded channel is full.
                await _completed.Writer.WriteAsync(new Completion(
                    request, preparedImage, missing, preparationFailure), cancellation).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit, whether by completion, cancellation or error, so each handle
            // this worker opened is closed.
            foreach (var library in opened.Values)
                library.Dispose();
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the worker is cancelled and the token source disposed
        // once.
        if (_disposed) return;
        _disposed = true;
        // Marking every LibraryFrames disposed makes any completion adopted afterwards harmless,
        // and frees the textures made so far.
        foreach (var library in _libraries.Values) library.Dispose();
        _libraries.Clear();
        // Cancel comes before completing the writer, so a worker blocked in WriteAsync also stops.
        _retirement.Cancel();
        _requests.Writer.TryComplete();
        // The continuation runs once the worker has ended, so disposing _retirement cannot race
        // with the worker still reading its token.
        _ = _worker.ContinueWith(static (completedWorker, state) =>
        {
            var cache = (MagicTextureCache)state!;
            while (cache._requests.Reader.TryRead(out _))
            {
            }

            while (cache._completed.Reader.TryRead(out _))
            {
            }

            // Preparation may skip a queued completion after its library is
            // disposed. Drain anything still visible here too so its cloned
            // pixels cannot remain reachable after cache retirement.
            cache._retirement.Dispose();
        }, this, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Frames for one path at one revision; the instance itself is the token that requests and
    /// completions compare.
    /// </summary>
    private sealed class LibraryFrames(long revision) : IDisposable
    {
        public long Revision { get; } = revision;
        public Dictionary<int, Frame> Frames { get; } = [];
        public bool Disposed { get; private set; }

        public void Dispose()
        {
            Disposed = true;
            foreach (var frame in Frames.Values) frame.Texture?.Dispose();
            Frames.Clear();
        }
    }

    /// <summary>
    /// The file is opened lazily, so Dispose closes it only if a read actually opened it.
    /// </summary>
    private sealed class OpenLibrary : IDisposable
    {
        private readonly Lazy<RuntimeImageLibrary> _value;
        public OpenLibrary(string path, long revision)
        {
            _value = new Lazy<RuntimeImageLibrary>(() => RuntimeImageLibrary.Open(path));
            Revision = revision;
        }

        public long Revision { get; }
        public RuntimeImageLibrary Value => _value.Value;
        public void Dispose()
        {
            if (_value.IsValueCreated) _value.Value.Dispose();
        }
    }

    /// <summary>
    /// Shared state for one frame: the worker fills nothing here, CompleteLoads sets Texture or
    /// Missing, and Demanded keeps the demand to one.
    /// </summary>
    private sealed class Frame
    {
        public GraphicsTexture? Texture { get; set; }
        public bool Required { get; set; }
        public bool Missing { get; set; }
        public bool Demanded { get; set; }
    }

    private sealed record Request(string Path, int Index, LibraryFrames Library, Frame Frame);
    private sealed record Completion(
        Request Request,
        PreparedGraphicsTexture? Image,
        bool Missing,
        ExceptionDispatchInfo? Failure);
}
