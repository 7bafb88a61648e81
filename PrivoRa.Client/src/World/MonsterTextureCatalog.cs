/*
 * Caches monster sprite sets and per-file image libraries. Frame decoding runs on a pool of
 * background workers, while GPU textures are created on the thread that calls CompleteLoads. A
 * sprite set asks its library for an image index. The library keeps one shared preparation per
 * index and places it on a priority queue, where urgent work runs before background work and equal
 * priorities run in arrival order. A worker decodes the frame, marks it ready and routes it to the
 * urgent or background completion queue, depending on its priority at that moment. CompleteLoads
 * drains those queues and publishes textures. Recorded failures let RefreshRecoverableFailures
 * replace faulted libraries after a newer revision installs, and Dispose releases libraries only
 * after every worker has stopped.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Caches decoded monster image libraries and reusable textures independently of scene instances.
/// </summary>
internal sealed class MonsterTextureCatalog : IDisposable
{
    /// <summary>
    /// Number of worker tasks the load queue starts in its constructor. All of them exist from
    /// construction for the catalog's lifetime, whether or not anything is ever loaded.
    /// </summary>
    private const int LoadConcurrency = 20;

    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    private readonly MonsterFrameLoadQueue _loadQueue;
    /// <summary>
    /// One sprite set per profile, image and form, shared by every monster instance of that type
    /// together with its composed-frame cache and prefetch bookkeeping. RefreshRecoverableFailures
    /// clears it as a whole.
    /// </summary>
    private readonly Dictionary<MonsterPresentationKey, MonsterSpriteSet> _sets = new();
    /// <summary>
    /// Companion sets are built from companion rules rather than the presentation catalog, so they
    /// are cached apart, keyed by the sheet's image offset.
    /// </summary>
    private readonly Dictionary<(MirProfile Profile, int ImageOffset), MonsterSpriteSet> _companionSets = new();
    /// <summary>
    /// Keyed by resolved file path with case-insensitive comparison, so presentations naming the
    /// same file share one library, one decode cache and one file mapping.
    /// </summary>
    private readonly Dictionary<string, LoadedMonsterLibrary> _libraries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Libraries that reported a recoverable failure while still registered in _libraries. They are
    /// candidates for replacement by RefreshRecoverableFailures.
    /// </summary>
    private readonly HashSet<LoadedMonsterLibrary> _faultedLibraries = [];
    /// <summary>
    /// Libraries replaced after a failure. They are kept so Dispose can still release their
    /// textures and file mappings, since queued or running decodes may still reference them.
    /// </summary>
    private readonly List<LoadedMonsterLibrary> _retiredLibraries = [];
    /// <summary>
    /// One token shared by the queue workers and every library. Only Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _retirement = new();
    /// <summary>
    /// Filled from worker threads and drained by CompleteLoads, which is why a concurrent queue is
    /// used.
    /// </summary>
    private readonly ConcurrentQueue<FramePreparation> _urgentCompletions = new();
    /// <summary>
    /// Background completions are drained under a time budget rather than a count.
    /// </summary>
    private readonly ConcurrentQueue<FramePreparation> _backgroundCompletions = new();
    /// <summary>
    /// Incremented through Interlocked from each library's completion callback and read through
    /// Volatile.Read, so callers can compare values to detect newly published textures.
    /// </summary>
    private int _completionVersion;
    /// <summary>
    /// Holds 0 until Dispose swaps in 1. Get and GetCompanion refuse to run once it is set.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Initializes a catalog for the supplied graphics device and data directory.
    /// </summary>
    public MonsterTextureCatalog(GraphicsDevice graphicsDevice, string dataDirectory)
    {
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
        // Constructing the queue starts its workers at once. Passing QueueCompletion lets workers
        // hand finished decodes back to this catalog's completion queues.
        _loadQueue = new MonsterFrameLoadQueue(
            LoadConcurrency,
            _retirement.Token,
            QueueCompletion);
    }

    /// <summary>
    /// Gets a version that increments after each successful presentation update.
    /// </summary>
    public int CompletionVersion => Volatile.Read(ref _completionVersion);

    /// <summary>
    /// Publishes completed presentation updates from a serialized frame boundary.
    /// </summary>
    /// <param name="maximumUrgentCount">The maximum number of urgent frames to publish.</param>
    /// <param name="backgroundBudget">The CPU time budget for decoded background frames.</param>
    public void CompleteLoads(int maximumUrgentCount, TimeSpan backgroundBudget)
    {
        // Urgent completions are bounded by count and run first, so frames being drawn now get
        // textures before bulk prefetch uses up the time budget. For example, with a maximum of 4
        // and 10 urgent entries queued, 4 are published and 6 wait for the next call.
        CompleteLoads(
            _urgentCompletions,
            FrameLoadPriority.Urgent,
            maximumUrgentCount);
        CompleteBackgroundLoads(backgroundBudget);
    }

    /// <summary>
    /// Gets the presentation for an authored monster type.
    /// </summary>
    public MonsterSpriteSet Get(
        MirProfile profile,
        ushort image,
        MonsterForm form = MonsterForm.Normal)
    {
        // The plain Dictionary caches below are not synchronized. Get, GetCompanion and
        // RefreshRecoverableFailures therefore have to share one thread.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        MonsterPresentationKey key = new(profile, image, form);
        // A cached set is returned even if none of its textures exist yet; the set itself requests
        // frames on demand.
        if (_sets.TryGetValue(key, out MonsterSpriteSet? set))
        {
            return set;
        }

        // The presentation catalog supplies the body library, image offset, layouts and any
        // optional effects for this monster type.
        MonsterPresentation presentation = MonsterPresentationCatalog.Get(profile, image, form);
        LoadedMonsterLibrary library = GetLibrary(profile, presentation.Library);
        // A death effect with no library of its own reads from the body library. Each optional
        // library stays null when the presentation lacks that effect, and the sprite set checks
        // for null before use.
        LoadedMonsterLibrary? deathEffectLibrary = presentation.DeathEffect is { } deathEffect
            ? GetLibrary(profile, deathEffect.Library ?? presentation.Library)
            : null;
        LoadedMonsterLibrary? ambientEffectLibrary = presentation.AmbientEffect is { } ambientEffect
            ? GetLibrary(profile, ambientEffect.Library)
            : null;
        LoadedMonsterLibrary? actionEffectLibrary = presentation.ActionEffect is { } actionEffect
            ? GetLibrary(profile, actionEffect.Library)
            : null;
        LoadedMonsterLibrary? secondaryActionEffectLibrary = presentation.SecondaryActionEffect is { } secondaryActionEffect
            ? GetLibrary(profile, secondaryActionEffect.Library)
            : null;
        // Libraries come from GetLibrary, so two sets using the same file share its decoded
        // frames.
        set = new MonsterSpriteSet(
            presentation,
            library,
            deathEffectLibrary,
            ambientEffectLibrary,
            actionEffectLibrary,
            secondaryActionEffectLibrary);

        // TryGetValue just missed on this thread, so Add cannot find the key already present.
        _sets.Add(key, set);
        return set;
    }

    /// <summary>
    /// Gets the presentation for a local player's companion class sprite sheet.
    /// </summary>
    /// <param name="profile">The monster table to use.</param>
    /// <param name="imageOffset">The MONSTERS.csv Image index. This differs from the companion class id.</param>
    public MonsterSpriteSet GetCompanion(MirProfile profile, int imageOffset)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        (MirProfile Profile, int ImageOffset) key = (profile, imageOffset);
        if (_companionSets.TryGetValue(key, out var set))
            return set;

        // The synthetic key uses image 0 and the Normal form. The real sheet position comes from
        // imageOffset, which also drives the companion sprite layout.
        MirImageLibrary image = CompanionRules.GetLibrary(profile);
        // Mir2 companions get DitheredShadowFill and no shadow; other profiles get no effect and
        // shadows from runtime metadata, which CreateFrame turns into authored or generated
        // shadows. Companion sets have no effect libraries, so every effect lookup on them returns
        // false.
        MonsterSpriteSet created = new(
            new MonsterPresentation(
                new MonsterPresentationKey(profile, 0, MonsterForm.Normal),
                image,
                imageOffset,
                profile == MirProfile.Mir2 ? TextureEffect.DitheredShadowFill : TextureEffect.None,
                profile == MirProfile.Mir2 ? MonsterShadowPresentation.None : MonsterShadowPresentation.RuntimeMetadata,
                CompanionSpriteLayout.Create(profile, imageOffset)),
            GetLibrary(profile, image),
            null,
            null,
            null,
            null);

        _companionSets.Add(key, created);
        return created;
    }

    /// <summary>
    /// Removes faulted entries when the newly installed revision may contain corrected bytes.
    /// Partial decodes are immutable and therefore retire with the catalog.
    /// </summary>
    public bool RefreshRecoverableFailures(long installedRevision)
    {
        // Only failures recorded under an older installed revision qualify, since a retry against
        // the same bytes would fail again. Example: a failure at revision 7 is retired when
        // installedRevision is 8 and kept when it is 7.
        LoadedMonsterLibrary[] faulted = _faultedLibraries
            .Where(library => library.FailureRevision is { } revision && revision < installedRevision)
            .ToArray();
        // Returning false leaves every cache untouched, so the caller can tell that nothing will
        // be reloaded.
        if (faulted.Length == 0)
            return false;

        foreach (LoadedMonsterLibrary library in faulted)
        {
            // Removing the path makes the next GetLibrary call build a fresh library for it, which
            // reopens the file and starts with no cached preparations.
            _libraries.Remove(library.Path);
            _faultedLibraries.Remove(library);
            // The retired library still owns textures and possibly an open mapping, so Dispose
            // must still reach it.
            _retiredLibraries.Add(library);
        }

        // Every set is dropped, not only those using a faulted library, so no set keeps a
        // reference to a retired library. The next Get rebuilds sets, and healthy libraries with
        // their textures are reused from _libraries.
        _sets.Clear();
        _companionSets.Clear();
        return true;
    }

    /// <summary>
    /// Gets or creates the cached library for a configured image file.
    /// </summary>
    private LoadedMonsterLibrary GetLibrary(MirProfile profile, MirImageLibrary file)
    {
        // The resolved path is the cache key, so equal paths from different presentations reach
        // the same library.
        string path = MirImageLibraries.GetPath(_dataDirectory, profile, file);

        if (!_libraries.TryGetValue(path, out LoadedMonsterLibrary? library))
        {
            // Creating the library does not touch the file; its Lazy opens the file on first
            // decode. The callbacks wire its completions into this catalog's queues, version
            // counter and fault set.
            library = new LoadedMonsterLibrary(
                _graphicsDevice,
                path,
                _loadQueue,
                _retirement.Token,
                QueueCompletion,
                () => Interlocked.Increment(ref _completionVersion),
                MarkFaulted);
            _libraries.Add(path, library);
        }

        return library;
    }

    /// <summary>
    /// Records a failed library operation so a later revision can be retried.
    /// </summary>
    private void MarkFaulted(LoadedMonsterLibrary library)
    {
        // A library that fails after being retired is ignored, so a late failure cannot mark it
        // again or affect the fresh library now registered for the same path.
        if (_libraries.TryGetValue(library.Path, out LoadedMonsterLibrary? current) && ReferenceEquals(current, library))
            _faultedLibraries.Add(library);
    }

    /// <summary>
    /// Disposes all cached textures after their dedicated decode and device use completes.
    /// </summary>
    public void Dispose()
    {
        // The exchange makes a second Dispose a no-op and raises the flag that Get and
        // GetCompanion check.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Textures are released right away on the calling thread, before the device they belong to
        // can be destroyed.
        foreach (LoadedMonsterLibrary library in _libraries.Values.Concat(_retiredLibraries))
            library.DisposeFrames();

        // Cancelling wakes every worker blocked in WaitAsync with OperationCanceledException. A
        // decode already running stops at its next ThrowIfCancellationRequested, and later Load
        // calls return early.
        _retirement.Cancel();
        // The continuation runs only after every worker task has ended, so no decode can still be
        // reading a library when DisposeLibrary runs. The task is discarded, so Dispose itself
        // returns before that cleanup happens.
        _ = _loadQueue.Retire().ContinueWith((_, state) =>
        {
            MonsterTextureCatalog catalog = (MonsterTextureCatalog)state!;
            foreach (LoadedMonsterLibrary library in catalog._libraries.Values.Concat(catalog._retiredLibraries))
                library.DisposeLibrary();

            // The semaphore and token source are released last because the workers wait on both
            // until they exit.
            catalog._loadQueue.Dispose();
            catalog._retirement.Dispose();
        }, this, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Materializes completed monster uploads.
    /// </summary>
    private void CompleteLoads(
        ConcurrentQueue<FramePreparation> completions,
        FrameLoadPriority priority,
        int maximumCount)
    {
        // Only successful materializations count toward the limit. Entries rejected by
        // TryMaterialize are dropped without using the allowance.
        int completed = 0;
        while (completed < maximumCount && completions.TryDequeue(out FramePreparation? preparation))
        {
            // A rejected entry is stale. Either a promotion queued a matching urgent completion
            // for it, or it was already materialized, so dropping it loses no work.
            if (!preparation.TryMaterialize(priority))
            {
                continue;
            }

            // Complete creates the GPU texture or records the failure, on the thread that calls
            // CompleteLoads.
            preparation.Library.Complete(preparation);
            completed++;
        }
    }

    /// <summary>
    /// Publishes decoded bulk frames up to the elapsed CPU budget.
    /// </summary>
    private void CompleteBackgroundLoads(TimeSpan budget)
    {
        // Elapsed time is checked before each dequeue, so one frame can start just under the
        // budget and finish past it. A zero budget publishes nothing.
        long start = Stopwatch.GetTimestamp();
        while (Stopwatch.GetElapsedTime(start) < budget
               && _backgroundCompletions.TryDequeue(out FramePreparation? preparation))
        {
            // Preparations promoted after landing here now belong to the urgent queue and are
            // skipped.
            if (!preparation.TryMaterialize(FrameLoadPriority.Background))
            {
                continue;
            }

            preparation.Library.Complete(preparation);
        }
    }

    /// <summary>
    /// Queues non-GPU completion on the upload consumer's priority ring.
    /// </summary>
    private void QueueCompletion(FramePreparation preparation, FrameLoadPriority priority)
    {
        (priority == FrameLoadPriority.Urgent ? _urgentCompletions : _backgroundCompletions)
            .Enqueue(preparation);
    }

    /// <summary>
    /// Identifies the bounded queue that owns a preparation.
    /// </summary>
    internal enum FrameLoadPriority : byte
    {
        /// <summary>
        /// The queue orders by (int)priority and takes the smallest first, so Urgent has to stay 0
        /// and Background 1.
        /// </summary>
        Urgent,
        Background
    }

    /// <summary>
    /// Shares one decode between an urgent request and any later bulk request.
    /// </summary>
    internal sealed class FramePreparation
    {
        /// <summary>
        /// Guards _state and _urgent, which worker threads and the catalog thread both change.
        /// </summary>
        private readonly Lock _sync = new();

        /// <summary>
        /// Load writes _frame or _failure before taking the lock to set Ready. GetFrame is only
        /// reached after TryMaterialize saw Ready under the same lock, so those writes are visible
        /// to the reader.
        /// </summary>
        private PreparedMonsterFrame? _frame;
        private ExceptionDispatchInfo? _failure;
        private FramePreparationState _state = FramePreparationState.Queued;
        /// <summary>
        /// Only ever changes from false to true, in Promote. At every stage it decides which queue
        /// entry may claim this preparation.
        /// </summary>
        private bool _urgent;

        /// <summary>
        /// Creates a frame preparation observed by one background queue.
        /// </summary>
        public FramePreparation(
            LoadedMonsterLibrary library,
            int imageIndex,
            FrameLoadPriority priority)
        {
            _urgent = priority == FrameLoadPriority.Urgent;
            Library = library;
            ImageIndex = imageIndex;
        }

        /// <summary>
        /// Gets the library that owns this frame.
        /// </summary>
        public LoadedMonsterLibrary Library { get; }

        /// <summary>
        /// Gets the decoded frame index.
        /// </summary>
        public int ImageIndex { get; }

        /// <summary>
        /// Promotes current or future work from bulk to urgent.
        /// </summary>
        public PromotionAction Promote()
        {
            using Lock.Scope scope = _sync.EnterScope();
            // An already urgent preparation needs no further entries, so repeated urgent requests
            // for one index add nothing to the queues.
            if (_urgent)
                return PromotionAction.None;

            // The promotion is recorded even when nothing is re-queued. A preparation still
            // Loading will then route its completion to the urgent queue when Load finishes.
            _urgent = true;
            // A Queued preparation needs an urgent load entry, because its background entry will
            // now fail TryBegin. A Ready preparation needs an urgent completion entry, because its
            // background completion will now fail TryMaterialize.
            return _state switch
            {
                FramePreparationState.Queued => PromotionAction.QueueLoad,
                FramePreparationState.Ready => PromotionAction.QueueCompletion,
                _ => PromotionAction.None
            };
        }

        /// <summary>
        /// Claims a pending preparation for its current priority owner.
        /// </summary>
        public bool TryBegin(FrameLoadPriority priority)
        {
            using Lock.Scope scope = _sync.EnterScope();
            // When a promoted preparation has two queue entries, only the one matching the current
            // priority can claim it. The other is dropped by the worker.
            if (_state != FramePreparationState.Queued ||
                _urgent != (priority == FrameLoadPriority.Urgent))
            {
                return false;
            }

            // Moving to Loading stops any other entry from decoding the same frame a second time.
            _state = FramePreparationState.Loading;
            return true;
        }

        /// <summary>
        /// Decodes and filters an image without submitting any GPU command.
        /// </summary>
        public void Load(Action<FramePreparation, FrameLoadPriority> queueCompletion)
        {
            // The revision is read before decoding, so a failure is tagged with the revision whose
            // bytes were actually read, even if a patch installs during the decode.
            long failureRevision = PatchClient.InstalledRevision;
            try
            {
                // Every exception, including cancellation during Dispose, is captured instead of
                // escaping. The worker keeps running, and the failure is rethrown later by
                // GetFrame on the graphics thread.
                _frame = Library.Prepare(ImageIndex);
            }
            catch (Exception exception)
            {
                _failure = ExceptionDispatchInfo.Capture(exception);
                // Set only on failure; a successful preparation keeps 0.
                FailureRevision = failureRevision;
            }

            FrameLoadPriority completionPriority;
            using (Lock.Scope scope = _sync.EnterScope())
            {
                // Setting Ready and reading the priority in one locked step means a concurrent
                // Promote either happens first, so the completion goes urgent, or sees Ready and
                // queues the urgent completion itself.
                _state = FramePreparationState.Ready;
                completionPriority = _urgent ? FrameLoadPriority.Urgent : FrameLoadPriority.Background;
            }

            // The callback runs outside the lock, so enqueueing never holds the preparation's
            // lock.
            queueCompletion(this, completionPriority);
        }

        /// <summary>
        /// Claims a decoded preparation for main-thread upload.
        /// </summary>
        public bool TryMaterialize(FrameLoadPriority priority)
        {
            using Lock.Scope scope = _sync.EnterScope();
            if (_state != FramePreparationState.Ready ||
                _urgent != (priority == FrameLoadPriority.Urgent))
            {
                return false;
            }

            // Materialized is final. The preparation stays in its library's dictionary, so later
            // requests for the index never decode again.
            _state = FramePreparationState.Materialized;
            return true;
        }

        /// <summary>
        /// Gets the decoded value after success has been established.
        /// </summary>
        public PreparedMonsterFrame GetFrame()
        {
            // Rethrows the captured decode exception with its original stack trace. Complete
            // decides whether that exception is recoverable.
            _failure?.Throw();
            return _frame ?? throw new InvalidOperationException("The monster frame preparation has no image.");
        }

        /// <summary>
        /// Gets the installed revision that produced a recoverable preparation failure.
        /// </summary>
        public long FailureRevision { get; private set; }
    }

    /// <summary>
    /// Lifecycle of a shared monster image preparation.
    /// </summary>
    private enum FramePreparationState : byte
    {
        /// <summary>
        /// Each step is taken under the lock: TryBegin moves Queued to Loading, Load moves Loading
        /// to Ready, and TryMaterialize moves Ready to Materialized.
        /// </summary>
        Queued,
        Loading,
        Ready,
        Materialized
    }

    /// <summary>
    /// The owner action required after changing priority.
    /// </summary>
    internal enum PromotionAction : byte
    {
        /// <summary>
        /// Tells the library which queue, if any, needs a new entry after Promote.
        /// </summary>
        None,
        QueueLoad,
        QueueCompletion
    }

    /// <summary>
    /// Shared priority queue whose workers decode urgent frames ahead of queued bulk frames.
    /// </summary>
    internal sealed class MonsterFrameLoadQueue : IDisposable
    {
        /// <summary>
        /// The catalog's retirement token. Its cancellation is the only way a worker loop ends.
        /// </summary>
        private readonly CancellationToken _retirement;
        private readonly Action<FramePreparation, FrameLoadPriority> _queueCompletion;
        private readonly Task[] _workers;
        private readonly Lock _sync = new();
        /// <summary>
        /// Tuples compare by priority first and sequence second, which gives FIFO order within each
        /// priority. Example: a background entry (1, 0) waits behind a later urgent entry (0, 5).
        /// </summary>
        private readonly PriorityQueue<LoadRequest, (int Priority, long Sequence)> _requests = new();
        /// <summary>
        /// Starts at zero so workers wait. Each Enqueue releases it once, letting one worker past
        /// WaitAsync.
        /// </summary>
        private readonly SemaphoreSlim _available = new(0);
        /// <summary>
        /// Incremented only under _sync, so every entry gets a distinct, increasing sequence.
        /// </summary>
        private long _sequence;

        /// <summary>
        /// Creates the shared priority queue.
        /// </summary>
        public MonsterFrameLoadQueue(
            int concurrency,
            CancellationToken retirement,
            Action<FramePreparation, FrameLoadPriority> queueCompletion)
        {
            _retirement = retirement;
            _queueCompletion = queueCompletion;
            _workers = new Task[concurrency];
            for (int index = 0; index < _workers.Length; index++)
            {
                // Task.Run places each loop on the thread pool; the tasks are kept so Retire can
                // await them all.
                _workers[index] = Task.Run(WorkAsync);
            }
        }

        /// <summary>
        /// Adds a prepared request.
        /// </summary>
        public void Enqueue(FramePreparation preparation, FrameLoadPriority priority)
        {
            using (Lock.Scope scope = _sync.EnterScope())
            {
                // Items carry the priority they were queued with; TryBegin later checks it against
                // the preparation's current priority.
                _requests.Enqueue(new LoadRequest(preparation, priority), ((int)priority, _sequence++));
            }
            // Released after the lock is left, so a woken worker does not immediately block on the
            // lock.
            _available.Release();
        }

        /// <summary>
        /// Stops accepting work after the current decode boundaries complete.
        /// </summary>
        public Task Retire() => Task.WhenAll(_workers);

        /// <summary>
        /// Releases the coordination primitive after Retire has completed.
        /// </summary>
        public void Dispose() => _available.Dispose();

        private async Task WorkAsync()
        {
            try
            {
                while (true)
                {
                    // With the retirement token, a waiting worker wakes with
                    // OperationCanceledException, which leaves the loop.
                    await _available.WaitAsync(_retirement).ConfigureAwait(false);
                    LoadRequest request;
                    using (Lock.Scope scope = _sync.EnterScope())
                    {
                        // If no request is present after a wake-up, the worker simply goes back to
                        // waiting.
                        if (!_requests.TryDequeue(out request, out _))
                        {
                            continue;
                        }
                    }

                    // Stale entries, whose priority no longer matches or whose preparation is
                    // already claimed, are dropped here.
                    if (request.Preparation.TryBegin(request.Priority))
                    {
                        // Decoding runs outside the queue lock, so up to LoadConcurrency frames
                        // decode in parallel.
                        request.Preparation.Load(_queueCompletion);
                    }
                }
            }
            catch (OperationCanceledException) when (_retirement.IsCancellationRequested)
            {
                // Cancellation only follows queue retirement; queued CPU work is discarded.
            }
        }

        /// <summary>
        /// A prepared frame and its current priority.
        /// </summary>
        private readonly record struct LoadRequest(
            FramePreparation Preparation,
            FrameLoadPriority Priority);
    }

    /// <summary>
    /// One indexed monster library whose decoding and texture creation are asynchronous.
    /// </summary>
    internal sealed class LoadedMonsterLibrary
    {
        private readonly GraphicsDevice _graphicsDevice;
        private readonly string _path;
        /// <summary>
        /// ExecutionAndPublication opens the file at most once even when several workers decode
        /// from this library at the same time. If Open throws, Lazy caches that exception and
        /// rethrows it on later access, so the library keeps failing until it is replaced.
        /// </summary>
        private readonly Lazy<RuntimeImageLibrary> _library;
        private readonly MonsterFrameLoadQueue _loadQueue;
        private readonly CancellationToken _retirement;
        private readonly Action<FramePreparation, FrameLoadPriority> _queueCompletion;
        private readonly Action _onLoadCompleted;
        private readonly Action<LoadedMonsterLibrary> _onLoadFailed;
        /// <summary>
        /// Holds one preparation per image index for the library's lifetime, including failed ones.
        /// This makes repeat requests cheap and means a failed index is never retried within the
        /// same library.
        /// </summary>
        private readonly ConcurrentDictionary<int, FramePreparation> _preparations = [];
        /// <summary>
        /// Written only by Complete and read by TryGet, both on the graphics thread.
        /// </summary>
        private readonly Dictionary<int, LoadedMonsterFrame> _frames = [];
        /// <summary>
        /// Set by the Lazy factory so DisposeLibrary can release an opened file without forcing the
        /// Lazy to open it.
        /// </summary>
        private RuntimeImageLibrary? _openedLibrary;

        /// <summary>
        /// Initializes a library without touching its file until decoding is requested.
        /// </summary>
        public LoadedMonsterLibrary(
            GraphicsDevice graphicsDevice,
            string path,
            MonsterFrameLoadQueue loadQueue,
            CancellationToken retirement,
            Action<FramePreparation, FrameLoadPriority> queueCompletion,
            Action onLoadCompleted,
            Action<LoadedMonsterLibrary> onLoadFailed)
        {
            _graphicsDevice = graphicsDevice;
            _path = path;
            _library = new Lazy<RuntimeImageLibrary>(
                () => _openedLibrary = RuntimeImageLibrary.Open(path),
                LazyThreadSafetyMode.ExecutionAndPublication);
            _loadQueue = loadQueue;
            _retirement = retirement;
            _queueCompletion = queueCompletion;
            _onLoadCompleted = onLoadCompleted;
            _onLoadFailed = onLoadFailed;
        }

        /// <summary>
        /// Gets the library's file path.
        /// </summary>
        public string Path => _path;

        /// <summary>
        /// Queues a decode for an image if one is not already cached.
        /// </summary>
        public void Load(int imageIndex, FrameLoadPriority priority)
        {
            // After Dispose has started, no new work is accepted.
            if (_retirement.IsCancellationRequested) return;
            // A new preparation is allocated on every call and discarded when the index already
            // has one.
            FramePreparation preparation = new(this, imageIndex, priority);
            // The first request for an index decides its initial priority and queues the load.
            if (_preparations.TryAdd(imageIndex, preparation))
            {
                _loadQueue.Enqueue(preparation, priority);
            }
            else if (priority == FrameLoadPriority.Urgent)
            {
                // An existing index only needs attention for urgent requests; a repeated
                // background request does nothing.
                FramePreparation existing = _preparations[imageIndex];
                switch (existing.Promote())
                {
                    case PromotionAction.QueueLoad:
                        // The earlier background entry stays in the queue and will be rejected by
                        // TryBegin.
                        _loadQueue.Enqueue(existing, FrameLoadPriority.Urgent);
                        break;
                    case PromotionAction.QueueCompletion:
                        // The decode is already done, so the frame goes straight to the urgent
                        // completion queue without decoding again.
                        _queueCompletion(existing, FrameLoadPriority.Urgent);
                        break;
                }
            }
        }

        /// <summary>
        /// Resolves a GPU-backed monster frame.
        /// </summary>
        public bool TryGet(int imageIndex, out LoadedMonsterFrame frame) =>
            _frames.TryGetValue(imageIndex, out frame);

        /// <summary>
        /// Decodes and filters a frame without allocating a GPU texture.
        /// </summary>
        public PreparedMonsterFrame Prepare(int imageIndex)
        {
            // Cancellation is checked between the costly steps, so a decode running during Dispose
            // stops at the next boundary. The resulting exception is captured by
            // FramePreparation.Load.
            RuntimeImage image = Read(imageIndex);
            _retirement.ThrowIfCancellationRequested();
            // The body is prepared hit-testable and with an outer outline; the authored shadow
            // texture later gets neither.
            PreparedGraphicsTexture body = GraphicsTexture.Prepare(
                image,
                hitTestable: true,
                createCreatureOuterOutline: true);
            _retirement.ThrowIfCancellationRequested();
            return new PreparedMonsterFrame(image, body);
        }

        /// <summary>
        /// Reads a frame while observing cooperative renderer retirement.
        /// </summary>
        private RuntimeImage Read(int imageIndex)
        {
            _retirement.ThrowIfCancellationRequested();
            // A missing index becomes an InvalidDataException that is reported only when the frame
            // is completed on the graphics thread.
            if (!_library.Value.TryRead(imageIndex, out RuntimeImage image))
                throw new InvalidDataException($"Required monster image {imageIndex} is missing.");
            _retirement.ThrowIfCancellationRequested();
            return image;
        }

        /// <summary>
        /// Gets the oldest installed revision observed for this library's recoverable failures.
        /// </summary>
        public long? FailureRevision { get; private set; }

        /// <summary>
        /// Publishes a decoded CPU image from the graphics thread.
        /// </summary>
        public void Complete(FramePreparation preparation)
        {
            try
            {
                // GetFrame rethrows any decode failure, and GPU texture creation also runs inside
                // this try.
                LoadedMonsterFrame frame = new(_graphicsDevice, preparation.GetFrame());
                // Each index has one preparation, and each preparation materializes once, so this
                // Add never sees a duplicate key.
                _frames.Add(preparation.ImageIndex, frame);
                // The version is raised only after a texture is actually published.
                _onLoadCompleted();
            }
            catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
            {
                // The earliest failing revision is kept. Example: failures at revisions 5 and then
                // 7 leave 5, so any installed revision above 5 lets the library be retried.
                FailureRevision = FailureRevision is { } rememberedRevision
                    ? Math.Min(rememberedRevision, preparation.FailureRevision)
                    : preparation.FailureRevision;
                // The library is marked faulted before Demand runs, so the failure stays recorded
                // even if Demand throws.
                _onLoadFailed(this);
                PresentationAssetRecovery.Demand(
                    exception,
                    $"monster image {preparation.ImageIndex} from '{_path}'");
            }
        }

        /// <summary>
        /// Releases GPU-backed frames before their presentation device is destroyed.
        /// </summary>
        public void DisposeFrames()
        {
            // Only GPU textures are released here; the image file mapping is released later by
            // DisposeLibrary.
            foreach (LoadedMonsterFrame frame in _frames.Values)
                frame.Dispose();
        }

        /// <summary>
        /// Releases the mapped library after frame decoding has stopped cooperatively.
        /// </summary>
        public void DisposeLibrary() => _openedLibrary?.Dispose();
    }

    /// <summary>
    /// A monster image transferred from its decode consumer to the graphics thread.
    /// </summary>
    internal sealed record PreparedMonsterFrame(RuntimeImage Image, PreparedGraphicsTexture Body);

    /// <summary>
    /// GPU-backed monster image, optional authored shadow and shadow placement.
    /// </summary>
    internal sealed class LoadedMonsterFrame : IDisposable
    {
        public LoadedMonsterFrame(GraphicsDevice graphicsDevice, PreparedMonsterFrame prepared)
        {
            RuntimeImage image = prepared.Image;
            // The body texture is built from data the worker already prepared, so only device work
            // happens here.
            Body = graphicsDevice.CreateTexture(prepared.Body);
            // Shadow type and offsets are copied for CreateFrame, which may use them for an
            // authored or a generated shadow.
            ShadowType = image.ShadowType;
            ShadowX = image.ShadowX;
            ShadowY = image.ShadowY;

            // An authored shadow texture is created only when the image carries shadow pixels. It
            // is placed at the shadow offsets.
            if (!image.ShadowData.IsEmpty)
            {
                RuntimeImage shadowImage = new(image.ShadowWidth, image.ShadowHeight, image.ShadowData)
                {
                    X = image.ShadowX,
                    Y = image.ShadowY
                };
                // Shadows are never hit-tested or outlined, unlike the body texture.
                AuthoredShadow = graphicsDevice.CreateTexture(shadowImage);
            }
        }

        public GraphicsTexture Body { get; }
        public GraphicsTexture? AuthoredShadow { get; }
        public int ShadowType { get; }
        public int ShadowX { get; }
        public int ShadowY { get; }

        /// <summary>
        /// Releases GPU-backed image resources.
        /// </summary>
        public void Dispose()
        {
            // The optional shadow is released alongside the body, since both were created from the
            // same device.
            AuthoredShadow?.Dispose();
            Body.Dispose();
        }
    }

    /// <summary>
    /// A drawable monster image and its shadow.
    /// </summary>
    internal readonly record struct MonsterSpriteFrame(
        GraphicsTexture Body,
        WorldShadowFrame? Shadow);

    /// <summary>
    /// A monster presentation whose layout can be shared by every instance of its type.
    /// </summary>
    internal sealed class MonsterSpriteSet
    {
        private readonly MonsterPresentation _presentation;
        private readonly LoadedMonsterLibrary _library;
        private readonly LoadedMonsterLibrary? _deathEffectLibrary;
        private readonly LoadedMonsterLibrary? _ambientEffectLibrary;
        private readonly LoadedMonsterLibrary? _actionEffectLibrary;
        private readonly LoadedMonsterLibrary? _secondaryActionEffectLibrary;
        /// <summary>
        /// Composed frames per image index for this set, filled once the library's texture is
        /// ready. It is lost when the catalog clears its set caches.
        /// </summary>
        private readonly Dictionary<int, MonsterSpriteFrame> _frames = [];
        /// <summary>
        /// Actions whose full eight-direction sheet has already been queued for background loading,
        /// so that prefetch happens once per action per set.
        /// </summary>
        private readonly HashSet<MonsterSpriteAction> _requestedActions = [];
        private readonly HashSet<MonsterSpriteAction> _requestedActionEffects = [];
        private readonly HashSet<MonsterSpriteAction> _requestedSecondaryActionEffects = [];
        /// <summary>
        /// Set after the death effect's frames are first queued, so repeated requests add nothing.
        /// </summary>
        private bool _deathEffectRequested;
        private bool _ambientEffectRequested;

        internal MonsterSpriteSet(
            MonsterPresentation presentation,
            LoadedMonsterLibrary library,
            LoadedMonsterLibrary? deathEffectLibrary,
            LoadedMonsterLibrary? ambientEffectLibrary,
            LoadedMonsterLibrary? actionEffectLibrary,
            LoadedMonsterLibrary? secondaryActionEffectLibrary)
        {
            _presentation = presentation;
            _library = library;
            _deathEffectLibrary = deathEffectLibrary;
            _ambientEffectLibrary = ambientEffectLibrary;
            _actionEffectLibrary = actionEffectLibrary;
            _secondaryActionEffectLibrary = secondaryActionEffectLibrary;
        }

        /// <summary>
        /// Gets the additive image effect applied to monster frames.
        /// </summary>
        public TextureEffect Effect => _presentation.Effect;

        /// <summary>
        /// Gets the UI-space foot offset applied during world drawing.
        /// </summary>
        public Point DrawOffset => _presentation.DrawOffset;

        /// <summary>
        /// Reports whether this action's direct island pixels must not be flattened.
        /// </summary>
        public bool RequiresDirectWorldComposition(MonsterSpriteAction action) =>
            _presentation.RequiresDirectWorldComposition(action);

        /// <summary>
        /// Gets the contiguous action and direction layout for this presentation.
        /// </summary>
        public MonsterAnimationLayout GetAnimation(MonsterSpriteAction action) =>
            _presentation.GetAnimation(action);

        /// <summary>
        /// Resolves one directional frame when its texture is ready.
        /// </summary>
        public bool TryGetFrame(
            MonsterSpriteAction action,
            MapDirection direction,
            int frame,
            out MonsterSpriteFrame spriteFrame)
        {
            MonsterAnimationLayout animation = _presentation.GetAnimation(action);
            int imageIndex = animation.GetImageIndex(
                _presentation.ImageOffset,
                direction,
                frame);
            // The frame being drawn is requested urgently on every call. After the first call this
            // only costs a dictionary lookup and an allocation.
            _library.Load(imageIndex, FrameLoadPriority.Urgent);
            if (_requestedActions.Add(action))
            {
                // Prefetching the death effect when the die action first appears lets its frames
                // load during the animation.
                if (action == MonsterSpriteAction.Die)
                    RequestDeathEffect();

                // Queues eight directions times FrameCount indices. Example: FrameCount 6 gives 48
                // background requests, and the one already requested urgently is skipped by the
                // library.
                for (int queuedDirection = 0; queuedDirection < 8; queuedDirection++)
                {
                    for (int queuedFrame = 0; queuedFrame < animation.FrameCount; queuedFrame++)
                    {
                        _library.Load(
                            animation.GetImageIndex(
                                _presentation.ImageOffset,
                                (MapDirection)queuedDirection,
                                queuedFrame),
                            FrameLoadPriority.Background);
                    }
                }
            }
            // Composed frames are reused so shadow composition runs once per index.
            if (_frames.TryGetValue(imageIndex, out spriteFrame))
                return true;

            // Returns false until Complete has published the texture; callers simply ask again on
            // a later frame.
            if (!_library.TryGet(imageIndex, out LoadedMonsterFrame loadedFrame))
                return false;

            // Adds a shadow according to the presentation before caching the frame.
            spriteFrame = CreateFrame(_presentation, loadedFrame);
            _frames.Add(imageIndex, spriteFrame);
            return true;
        }

        /// <summary>
        /// Resolves a directional effect frame beneath its corpse.
        /// </summary>
        public bool TryGetDeathEffectFrame(
            MapDirection direction,
            int frame,
            out MonsterDeathEffectFrame effectFrame)
        {
            // The unsigned cast also rejects negative frames. Example: frame -1 becomes
            // 4294967295, which is never below FrameCount.
            if (_presentation.DeathEffect is not { } effect
                || _deathEffectLibrary is null
                || (uint)frame >= effect.Animation.FrameCount)
            {
                effectFrame = default;
                return false;
            }

            int imageIndex = effect.Animation.GetImageIndex(
                effect.ImageOffset,
                direction,
                frame);
            // When AuthoredFrameCount is set, frames from that count upward report nothing and are
            // never loaded.
            if (effect.AuthoredFrameCount is { } authoredFrames && frame >= authoredFrames)
            {
                effectFrame = default;
                return false;
            }

            _deathEffectLibrary.Load(imageIndex, FrameLoadPriority.Urgent);
            // Also queues the effect's remaining frames the first time, if the die action has not
            // already done so.
            RequestDeathEffect();
            if (!_deathEffectLibrary.TryGet(imageIndex, out LoadedMonsterFrame loadedFrame))
            {
                effectFrame = default;
                return false;
            }

            // The effect reuses only the body texture and ignores any shadow.
            effectFrame = new MonsterDeathEffectFrame(
                loadedFrame.Body,
                effect.Blend,
                effect.Opacity,
                effect.Colour);
            return true;
        }

        /// <summary>
        /// Resolves the repeating directionless effect for the current time.
        /// </summary>
        public bool TryGetAmbientEffectFrame(
            long elapsedMilliseconds,
            out MonsterAmbientEffectFrame effectFrame)
        {
            if (_presentation.AmbientEffect is not { } effect
                || _ambientEffectLibrary is null)
            {
                effectFrame = default;
                return false;
            }

            // The frame comes from elapsed time and wraps around the animation. Example:
            // FrameMilliseconds 100, FrameCount 8 and 1250 ms give 12 % 8 = frame 4.
            int frame = (int)((elapsedMilliseconds / effect.Animation.FrameMilliseconds)
                % effect.Animation.FrameCount);
            // The effect has no direction, so one fixed direction is used both here and in the
            // prefetch.
            int imageIndex = effect.Animation.GetImageIndex(
                effect.ImageOffset,
                MapDirection.Up,
                frame);
            _ambientEffectLibrary.Load(imageIndex, FrameLoadPriority.Urgent);
            // Queues every ambient frame once, so the loop plays without waiting on later frames.
            RequestAmbientEffect();

            if (!_ambientEffectLibrary.TryGet(imageIndex, out LoadedMonsterFrame loadedFrame))
            {
                effectFrame = default;
                return false;
            }

            effectFrame = new MonsterAmbientEffectFrame(
                loadedFrame.Body,
                effect.Blend,
                effect.Opacity,
                effect.Colour);
            return true;
        }

        /// <summary>
        /// Resolves one directional frame of the primary authored attack action.
        /// </summary>
        public bool TryGetActionEffectFrame(
            MonsterSpriteAction action,
            MapDirection direction,
            int frame,
            out MonsterActionEffectFrame effectFrame)
        {
            // The primary and secondary effects share one implementation and differ only in their
            // presentation, library and prefetch set.
            return TryGetActionEffectFrame(
                _presentation.ActionEffect,
                _actionEffectLibrary,
                _requestedActionEffects,
                action,
                direction,
                frame,
                out effectFrame);
        }
        /// <summary>
        /// Resolves a secondary directional action frame.
        /// </summary>
        public bool TryGetSecondaryActionEffectFrame(
            MonsterSpriteAction action,
            MapDirection direction,
            int frame,
            out MonsterActionEffectFrame effectFrame)
        {
            return TryGetActionEffectFrame(
                _presentation.SecondaryActionEffect,
                _secondaryActionEffectLibrary,
                _requestedSecondaryActionEffects,
                action,
                direction,
                frame,
                out effectFrame);
        }

        /// <summary>
        /// Resolves a directional authored action-effect frame.
        /// </summary>
        private static bool TryGetActionEffectFrame(
            MonsterActionEffectPresentation? effect,
            LoadedMonsterLibrary? effectLibrary,
            HashSet<MonsterSpriteAction> requestedActions,
            MonsterSpriteAction action,
            MapDirection direction,
            int frame,
            out MonsterActionEffectFrame effectFrame)
        {
            // The frame is the monster's action frame, and the effect starts ActionFrameOffset
            // frames in. Example: an offset of 2 and FrameCount 5 map frames 2–6 to effect frames
            // 0–4; frames 1 and 7 return false.
            if (effect is not { } presentation
                || effectLibrary is null
                || !presentation.Actions.TryGetValue(action, out MonsterActionEffectLayout layout)
                || frame < layout.ActionFrameOffset
                || (uint)(frame - layout.ActionFrameOffset) >= layout.Animation.FrameCount)
            {
                effectFrame = default;
                return false;
            }

            // Offset 0 is passed, so the layout's indices address the effect library directly.
            int imageIndex = layout.Animation.GetImageIndex(0, direction, frame - layout.ActionFrameOffset);
            // Indices listed as missing are never requested, so they cannot fail in Read.
            if (presentation.MissingImageIndices.Contains(imageIndex))
            {
                effectFrame = default;
                return false;
            }

            effectLibrary.Load(imageIndex, FrameLoadPriority.Urgent);
            // The first request for this action also queues all of its directions in the
            // background.
            RequestActionEffect(effectLibrary, requestedActions, action, presentation, layout);
            if (!effectLibrary.TryGet(imageIndex, out LoadedMonsterFrame loadedFrame))
            {
                effectFrame = default;
                return false;
            }

            effectFrame = new MonsterActionEffectFrame(
                loadedFrame.Body,
                layout.Blend,
                layout.Opacity,
                layout.Colour);
            return true;
        }

        /// <summary>
        /// Queues directional sibling frames for a death effect.
        /// </summary>
        private void RequestDeathEffect()
        {
            if (_deathEffectRequested
                || _presentation.DeathEffect is not { } effect
                || _deathEffectLibrary is null)
            {
                return;
            }

            _deathEffectRequested = true;
            // Uses the authored count when present, matching the limit in TryGetDeathEffectFrame,
            // so frames that are never drawn are not loaded.
            int authoredFrames = effect.AuthoredFrameCount ?? effect.Animation.FrameCount;
            // Frames form the outer loop, so all eight directions of frame 0 are queued first and,
            // because of FIFO order within a priority, decode first.
            for (int authoredFrame = 0; authoredFrame < authoredFrames; authoredFrame++)
            {
                for (int direction = 0; direction < 8; direction++)
                {
                    int imageIndex = effect.Animation.GetImageIndex(
                        effect.ImageOffset,
                        (MapDirection)direction,
                        authoredFrame);
                    _deathEffectLibrary.Load(imageIndex, FrameLoadPriority.Background);
                }
            }
        }

        /// <summary>
        /// Resolves an authored monster's current temporary local light.
        /// </summary>
        public bool TryGetEffectLight(
            MonsterSpriteAction action,
            int frame,
            out float level,
            out Color4 colour)
        {
            MonsterEffectLight? light;
            // The die action takes its light from the death effect. Other actions use only the
            // primary action effect's layout for that action.
            if (action == MonsterSpriteAction.Die)
            {
                light = _presentation.DeathEffect?.Light;
            }
            else
            {
                light = _presentation.ActionEffect is { } actionEffect
                    && actionEffect.Actions.TryGetValue(action, out MonsterActionEffectLayout layout)
                    ? layout.Light
                    : null;
            }

            int authoredFrames;
            if (action == MonsterSpriteAction.Die)
            {
                // Death uses the full animation FrameCount here, not AuthoredFrameCount.
                authoredFrames = _presentation.DeathEffect?.Animation.FrameCount ?? 0;
            }
            else
            {
                authoredFrames = _presentation.ActionEffect is { } actionEffect
                    && actionEffect.Actions.TryGetValue(action, out MonsterActionEffectLayout layout)
                        ? layout.Animation.FrameCount
                        : 0;
            }

            // No declared light or no frames means no light; zeroing the outputs keeps the out
            // parameters defined.
            if (light is not { } declared || authoredFrames <= 0)
            {
                level = 0;
                colour = default;
                return false;
            }

            int effectFrame;
            if (action == MonsterSpriteAction.Die)
            {
                effectFrame = frame;
            }
            else
            {
                // Action frames are shifted by the layout's offset, so the light starts when the
                // effect starts.
                effectFrame = _presentation.ActionEffect is { } actionEffect
                    && actionEffect.Actions.TryGetValue(action, out MonsterActionEffectLayout layout)
                    ? frame - layout.ActionFrameOffset
                    : frame;
            }

            // A frame before the effect's offset gives no light.
            if (effectFrame < 0)
            {
                level = 0;
                colour = default;
                return false;
            }

            // Progress is effectFrame divided by the frame count, clamped to 0–1. Example: frame 3
            // of 6 gives 0.5, so a light from 0.2 to 1.0 gives level 0.6. The last frame, 5, gives
            // about 0.83, and only later frames reach EndLevel.
            float progress = Math.Clamp((float)effectFrame / authoredFrames, 0F, 1F);
            level = declared.StartLevel
                + (declared.EndLevel - declared.StartLevel) * progress;
            // Each colour channel, alpha included, is interpolated with the same progress as the
            // level.
            colour = new Color4(
                declared.StartColour.R + (declared.EndColour.R - declared.StartColour.R) * progress,
                declared.StartColour.G + (declared.EndColour.G - declared.StartColour.G) * progress,
                declared.StartColour.B + (declared.EndColour.B - declared.StartColour.B) * progress,
                declared.StartColour.A + (declared.EndColour.A - declared.StartColour.A) * progress);
            return true;
        }

        /// <summary>
        /// Queues sibling frames for an omnidirectional authored effect.
        /// </summary>
        private void RequestAmbientEffect()
        {
            if (_ambientEffectRequested
                || _presentation.AmbientEffect is not { } effect
                || _ambientEffectLibrary is null)
            {
                return;
            }

            // Set before the loop, so a second call returns early at once.
            _ambientEffectRequested = true;
            for (int frame = 0; frame < effect.Animation.FrameCount; frame++)
            {
                _ambientEffectLibrary.Load(
                    effect.Animation.GetImageIndex(
                        effect.ImageOffset,
                        MapDirection.Up,
                        frame),
                    FrameLoadPriority.Background);
            }
        }

        /// <summary>
        /// Queues every directional frame of an uncommon authored effect.
        /// </summary>
        private static void RequestActionEffect(
            LoadedMonsterLibrary effectLibrary,
            HashSet<MonsterSpriteAction> requestedActions,
            MonsterSpriteAction action,
            MonsterActionEffectPresentation effect,
            MonsterActionEffectLayout layout)
        {
            // HashSet.Add returning false means this action's frames were already queued for this
            // set.
            if (!requestedActions.Add(action))
                return;

            for (int direction = 0; direction < 8; direction++)
            {
                for (int frame = 0; frame < layout.Animation.FrameCount; frame++)
                {
                    // Offset 0 again, as in TryGetActionEffectFrame, so prefetch and lookup
                    // compute the same indices.
                    int imageIndex = layout.Animation.GetImageIndex(0, (MapDirection)direction, frame);
                    // Missing indices are skipped to match the lookup, which never requests them
                    // either.
                    if (!effect.MissingImageIndices.Contains(imageIndex))
                        effectLibrary.Load(imageIndex, FrameLoadPriority.Background);
                }
            }
        }

        /// <summary>
        /// Creates the world frame for a monster image.
        /// </summary>
        private static MonsterSpriteFrame CreateFrame(
            MonsterPresentation presentation,
            LoadedMonsterFrame loaded)
        {
            // Presentations without shadows, such as Mir2 companions, draw the body alone.
            if (presentation.ShadowPresentation == MonsterShadowPresentation.None)
            {
                return new MonsterSpriteFrame(loaded.Body, null);
            }

            // An authored shadow image from the file takes precedence over a generated projection.
            if (loaded.AuthoredShadow is not null)
            {
                return new MonsterSpriteFrame(
                    loaded.Body,
                    new WorldShadowFrame(
                        loaded.AuthoredShadow,
                        loaded.ShadowX,
                        loaded.ShadowY,
                        WorldShadowProjection.Authored));
            }

            // Otherwise the body texture itself is projected as a shadow when the rules give a
            // projection for the frame's shadow type. If they give none, the frame has no shadow.
            WorldShadowFrame? generatedShadow = WorldShadowRules.GetGeneratedProjection(loaded.ShadowType) is { } projection
                ? new WorldShadowFrame(
                    loaded.Body,
                    loaded.ShadowX,
                    loaded.ShadowY,
                    projection)
                : null;
            return new MonsterSpriteFrame(loaded.Body, generatedShadow);
        }
    }
}
