/*
 * Turns map layers into render layers by reading their frame images on background tasks, at most
 * two at once. Resolve starts the load and returns null until the result is completed on the
 * calling thread by CompleteLoads or CompleteAllLoads. Completion turns prepared images into
 * texture references shared by key across layers. A continuation queues each finished load.
 * CompletionVersion rises when a layer becomes usable or failed loads are dropped, so callers can
 * tell that results changed. Dispose cancels pending work, disposes the shared textures, and frees
 * the semaphore and token source once every preparation has ended.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed class MapTextureCatalog : IDisposable
{
    private readonly MapTextureCache _cache;
    private readonly MirProfile _profile;
    private readonly bool _resolveAnimationOffsets;
    private readonly Dictionary<MapTextureKey, MapTextureReference> _textures = [];
    private readonly Dictionary<MapLayer, LayerLoad> _layers = [];
    private readonly ConcurrentQueue<LayerLoad> _completedLayers = [];
    /// <summary>
    /// Caps concurrent Prepare calls at two. Further loads wait here and can be cancelled by
    /// _retirement.
    /// </summary>
    private readonly SemaphoreSlim _loadSlots = new(2);
    private readonly CancellationTokenSource _retirement = new();
    /// <summary>
    /// Bumped only with Interlocked and read with Volatile, because readers may run on other
    /// threads.
    /// </summary>
    private int _completionVersion;
    private int _disposed;

    public MapTextureCatalog(MapTextureCache cache, MirProfile mapProfile)
    {
        _cache = cache;
        _profile = mapProfile;
        _resolveAnimationOffsets = mapProfile == MirProfile.Mir2;
    }

    public int CompletionVersion => Volatile.Read(ref _completionVersion);

    /// <summary>
    /// Forgets completed loads that produced no layer or missed frames, but only if they started
    /// under an older installed revision than the one given. The next Resolve then reloads them.
    /// Returns true if any were dropped.
    /// </summary>
    public bool RefreshRecoverableFailures(long installedRevision)
    {
        MapLayer[] recoverable = _layers
            .Where(pair => pair.Value.IsCompleted &&
                (pair.Value.Layer is null || pair.Value.HasRecoverableFailure) &&
                pair.Value.Revision < installedRevision)
            .Select(pair => pair.Key)
            .ToArray();
        if (recoverable.Length == 0)
            return false;

        foreach (MapLayer layer in recoverable)
            _layers.Remove(layer);

        // Bumped even though no new layer exists yet, so consumers re-resolve and trigger the
        // retry.
        _ = Interlocked.Increment(ref _completionVersion);
        return true;
    }

    public MapRenderLayer? Resolve(MapLayer layer)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (!_layers.TryGetValue(layer, out LayerLoad? load))
        {
            // The revision is captured at start and later compared in RefreshRecoverableFailures.
            load = new LayerLoad(PrepareAsync(layer), PatchClient.InstalledRevision);
            _layers.Add(layer, load);
            // Runs on success, fault or cancellation alike, so every started load reaches the
            // queue. Passing state lets the lambda stay static.
            _ = load.Preparation.ContinueWith(
                static (Task<PreparedMapRenderLayer?> _, object? state) =>
                {
                    CompletionState completion = (CompletionState)state!;
                    completion.Catalog._completedLayers.Enqueue(completion.Load);
                },
                new CompletionState(this, load),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        // Stays null while loading, and also when the first image was missing.
        return load.Layer;
    }

    /// <summary>
    /// The do-while makes at least one dequeue even with a zero budget. It stops when the queue is
    /// empty or the elapsed time reaches the budget.
    /// </summary>
    public void CompleteLoads(TimeSpan budget)
    {
        long started = Stopwatch.GetTimestamp();
        do
        {
            if (!_completedLayers.TryDequeue(out LayerLoad? completion))
                break;
            Complete(completion);
        }
        while (Stopwatch.GetElapsedTime(started) < budget);
    }

    /// <summary>
    /// Blocks on every unfinished preparation. It then drains the queue, whose entries are already
    /// complete, so Complete would skip them anyway.
    /// </summary>
    public void CompleteAllLoads()
    {
        foreach (LayerLoad load in _layers.Values)
            Complete(load);
        while (_completedLayers.TryDequeue(out _))
        {
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _retirement.Cancel();
        _ = Task.WhenAll(_layers.Values.Select(static load => load.Preparation)).ContinueWith(
            static (Task completed, object? state) =>
            {
                // Reading Exception observes any fault so it is not reported as unobserved.
                _ = completed.Exception;
                MapTextureCatalog catalog = (MapTextureCatalog)state!;
                catalog._loadSlots.Dispose();
                catalog._retirement.Dispose();
            },
            this,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // Each key has one shared reference, so each is disposed once, however many layers used
        // it.
        foreach (MapTextureReference texture in _textures.Values)
            texture.Dispose();
    }

    private Task<PreparedMapRenderLayer?> PrepareAsync(MapLayer layer)
    {
        return Task.Run(async () =>
        {
            await _loadSlots.WaitAsync(_retirement.Token).ConfigureAwait(false);
            // The slot is released even if Prepare throws or is cancelled.
            try { return Prepare(layer, _retirement.Token); }
            finally { _ = _loadSlots.Release(); }
        }, _retirement.Token);
    }

    private PreparedMapRenderLayer? Prepare(MapLayer layer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A count of 0 still yields one frame. A count of 4 reads ImageIndex through ImageIndex+3.
        int frameCount = Math.Max(1, (int)layer.AnimationFrameCount);
        PreparedMapTexture?[] frames = new PreparedMapTexture?[frameCount];
        bool complete = true;

        MapTextureKey firstKey = CreateKey(layer.LibraryId, layer.ImageIndex);
        RuntimeImage? firstImage = _cache.ReadImage(firstKey);
        if (firstImage is null)
            return null;
        frames[0] = new PreparedMapTexture(firstKey, firstImage);

        for (int frame = 1; frame < frameCount; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int imageIndex = layer.ImageIndex + frame;
            MapTextureKey key = CreateKey(layer.LibraryId, imageIndex);
            RuntimeImage? image = _cache.ReadImage(key);
            if (image is not null)
                frames[frame] = new PreparedMapTexture(key, image);
            else
                complete = false;
        }

        Point? animationOffset = default;
        if (_resolveAnimationOffsets && layer.AnimationFrameCount != 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For animated layers the offset comes from the image just before the frames:
            // ImageIndex 10 with 4 frames reads index 9.
            int originalIndex = layer.AnimationFrameCount > 1 ? layer.ImageIndex - 1 : layer.ImageIndex;
            if (_cache.ReadImage(CreateKey(layer.LibraryId, originalIndex)) is { } original)
                animationOffset = new Point(original.X, original.Y);
        }

        return new PreparedMapRenderLayer(
            frames,
            layer.Blend,
            RowSorted: layer.AnimationFrameCount != 0 || layer.Blend,
            layer.IgnoreImageOffset,
            layer.DrawOnFloor,
            animationOffset,
            complete);
    }

    private MapRenderLayer CreateLayer(PreparedMapRenderLayer prepared)
    {
        var frames = new MapTextureReference?[prepared.Frames.Length];
        for (int index = 0; index < frames.Length; index++)
        {
            if (prepared.Frames[index] is { } texture)
                frames[index] = CreateTexture(texture);
        }

        return new MapRenderLayer(
            frames,
            prepared.Blend,
            prepared.RowSorted,
            prepared.IgnoreImageOffset,
            prepared.DrawOnFloor,
            prepared.AnimationOffset);
    }

    /// <summary>
    /// Reuses the reference for a key already acquired, so layers sharing an image share one
    /// texture.
    /// </summary>
    private MapTextureReference CreateTexture(PreparedMapTexture prepared)
    {
        if (_textures.TryGetValue(prepared.Key, out MapTextureReference? reference))
            return reference;

        reference = _cache.Acquire(prepared.Key, prepared.Image);
        _textures.Add(prepared.Key, reference);
        return reference;
    }

    private void Complete(LayerLoad load)
    {
        if (load.IsCompleted)
            return;
        // Blocks if preparation is still running, and rethrows its fault or cancellation here on
        // the caller's thread.
        PreparedMapRenderLayer? prepared = load.Preparation.GetAwaiter().GetResult();
        load.Layer = prepared is null ? null : CreateLayer(prepared);
        load.HasRecoverableFailure = prepared is not null && !prepared.Complete;
        load.IsCompleted = true;
        // Only a usable layer bumps the version. A null result leaves it unchanged.
        if (load.Layer is not null)
            _ = Interlocked.Increment(ref _completionVersion);
    }

    private MapTextureKey CreateKey(int libraryId, int imageIndex) =>
        new(_profile, libraryId, imageIndex);

    /// <summary>
    /// Tracks one layer's load task and, once completed, its result and retry eligibility.
    /// </summary>
    private sealed class LayerLoad
    {
        public LayerLoad(Task<PreparedMapRenderLayer?> preparation, long revision)
        {
            Preparation = preparation;
            Revision = revision;
        }

        public Task<PreparedMapRenderLayer?> Preparation { get; }
        public long Revision { get; }
        public MapRenderLayer? Layer { get; set; }
        public bool HasRecoverableFailure { get; set; }
        public bool IsCompleted { get; set; }
    }

    private sealed record CompletionState(MapTextureCatalog Catalog, LayerLoad Load);

    private sealed record PreparedMapRenderLayer(
        PreparedMapTexture?[] Frames,
        bool Blend,
        bool RowSorted,
        bool IgnoreImageOffset,
        bool DrawOnFloor,
        Point? AnimationOffset,
        bool Complete);

    private readonly record struct PreparedMapTexture(MapTextureKey Key, RuntimeImage Image);
}
