/*
 * Loads map images on demand from per-profile library files and turns them into GPU textures that
 * callers share by reference count. ReadImage decodes and caches a RuntimeImage, opening each
 * library file once through ReadImageCore and OpenLibrary. Acquire creates or reuses a texture and
 * returns a MapTextureReference whose Use and Dispose call back into Use and Release. Process,
 * given a Stopwatch timestamp, drops textures with no references that have been idle for ten
 * minutes, and cached images idle that long with no texture. Image and library maps are
 * concurrent, but the texture Dictionary is not synchronized.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed class MapTextureCache : IDisposable
{
    private static readonly TimeSpan IdleDuration = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ExpirationScanInterval = TimeSpan.FromSeconds(1);

    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    /// <summary>
    /// Lazy with ExecutionAndPublication makes concurrent GetOrAdd calls for one key share a single
    /// open of the library file.
    /// </summary>
    private readonly ConcurrentDictionary<(MirProfile Profile, int LibraryId), Lazy<RuntimeImageLibrary?>> _libraries = [];
    private readonly ConcurrentDictionary<MapTextureKey, Lazy<RuntimeImage?>> _images = [];
    private readonly ConcurrentDictionary<MapTextureKey, long> _imageLastUsed = [];
    /// <summary>
    /// Keeps every library that was opened, even after its _libraries entry is removed, so Dispose
    /// can still close it.
    /// </summary>
    private readonly ConcurrentBag<RuntimeImageLibrary> _openedLibraries = [];
    private readonly Dictionary<MapTextureKey, CacheEntry> _textures = [];
    private long _lastExpirationScan = Stopwatch.GetTimestamp();

    public MapTextureCache(GraphicsDevice graphicsDevice, string dataDirectory)
    {
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
    }

    public RuntimeImage? ReadImage(MapTextureKey key)
    {
        // Stamped before loading, so Process's image scan counts this read as recent use.
        _imageLastUsed[key] = Stopwatch.GetTimestamp();
        Lazy<RuntimeImage?> loader = _images.GetOrAdd(key, static (imageKey, cache) =>
            new Lazy<RuntimeImage?>(() => cache.ReadImageCore(imageKey), LazyThreadSafetyMode.ExecutionAndPublication), this);

        try
        {
            RuntimeImage? image = loader.Value;
            if (image is null)
            {
                ((ICollection<KeyValuePair<MapTextureKey, Lazy<RuntimeImage?>>>)_images).Remove(new(key, loader));
                _imageLastUsed.TryRemove(key, out _);
                _libraries.TryRemove((key.Profile, key.LibraryId), out _);
            }
            return image;
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            ((ICollection<KeyValuePair<MapTextureKey, Lazy<RuntimeImage?>>>)_images).Remove(new(key, loader));
            _imageLastUsed.TryRemove(key, out _);
            _libraries.TryRemove((key.Profile, key.LibraryId), out _);
            // Removing the library entry means a later call tries to open the library again, for
            // example once its file exists.
            PresentationAssetRecovery.Demand(exception, $"map image {key.LibraryId}:{key.ImageIndex}");
            return null;
        }
        catch
        {
            ((ICollection<KeyValuePair<MapTextureKey, Lazy<RuntimeImage?>>>)_images).Remove(new(key, loader));
            // A Lazy caches its factory's exception, so the loader is dropped to keep the same
            // failure from repeating on every later read.
            _imageLastUsed.TryRemove(key, out _);
            throw;
        }
    }
    public MapTextureReference Acquire(MapTextureKey key, RuntimeImage image)
    {
        long timestamp = Stopwatch.GetTimestamp();
        // An existing entry is reused and the passed image is ignored.
        if (!_textures.TryGetValue(key, out CacheEntry? entry))
        {
            entry = new CacheEntry(_graphicsDevice.CreateTexture(image, false, false), timestamp);
            _textures.Add(key, entry);
        }

        // Each Acquire must be matched by exactly one Dispose of the returned reference.
        entry.ReferenceCount++;
        entry.LastUsed = timestamp;
        return new MapTextureReference(this, key);
    }

    public void Process(long timestamp)
    {
        // Scans run at most once per second; calls in between return at once.
        if (Stopwatch.GetElapsedTime(_lastExpirationScan, timestamp) < ExpirationScanInterval)
            return;

        _lastExpirationScan = timestamp;
        // Iterates a snapshot because removing from a Dictionary while enumerating it throws.
        foreach ((MapTextureKey key, CacheEntry entry) in _textures.ToArray())
        {
            // An entry with no references that was last used nine minutes ago stays; at ten
            // minutes its texture is disposed.
            if (entry.ReferenceCount != 0 || Stopwatch.GetElapsedTime(entry.LastUsed, timestamp) < IdleDuration)
                continue;

            _textures.Remove(key);
            _images.TryRemove(key, out _);
            entry.Texture.Dispose();
        }

        foreach ((MapTextureKey key, long lastUsed) in _imageLastUsed.ToArray())
        {
            // Images that still back a texture are kept however long ago they were read.
            if (!_textures.ContainsKey(key) && Stopwatch.GetElapsedTime(lastUsed, timestamp) >= IdleDuration)
            {
                _imageLastUsed.TryRemove(key, out _);
                _images.TryRemove(key, out _);
            }
        }
    }

    public void Dispose()
    {
        foreach (CacheEntry entry in _textures.Values)
            entry.Texture.Dispose();

        foreach (RuntimeImageLibrary library in _openedLibraries)
            library.Dispose();
    }

    internal GraphicsTexture Use(MapTextureKey key)
    {
        // A referenced entry is never evicted, so a live reference always finds its key here.
        CacheEntry entry = _textures[key];
        entry.LastUsed = Stopwatch.GetTimestamp();
        return entry.Texture;
    }

    internal void Release(MapTextureKey key)
    {
        CacheEntry entry = _textures[key];
        // The entry stays at zero references and is disposed later by Process once idle.
        if (--entry.ReferenceCount < 0)
            throw new InvalidOperationException("A map texture cache reference was released more than once.");
    }

    private RuntimeImage? ReadImageCore(MapTextureKey key)
    {
        RuntimeImageLibrary library = _libraries.GetOrAdd((key.Profile, key.LibraryId),
            static (libraryKey, cache) => new Lazy<RuntimeImageLibrary?>(() => cache.OpenLibrary(libraryKey.Profile, libraryKey.LibraryId),
                LazyThreadSafetyMode.ExecutionAndPublication), this).Value!;
        // The unsigned cast rejects negative and too-large indices in one test; -1 becomes
        // 4294967295.
        if ((uint)key.ImageIndex >= (uint)library.Count)
        {
            PresentationAssetRecovery.DemandMissing($"map image {key.LibraryId}:{key.ImageIndex}");
            return null;
        }

        if (library.TryRead(key.ImageIndex, out RuntimeImage image))
            return image;

        PresentationAssetRecovery.DemandMissing($"map image {key.LibraryId}:{key.ImageIndex}");
        return null;
    }

    private RuntimeImageLibrary? OpenLibrary(MirProfile profile, int libraryId)
    {
        string directory = MapAssetPaths.GetLibraryDirectory(_dataDirectory, profile);
        string fileName = MapImageLibrary.GetFileName(libraryId);
        string path = Path.Combine(directory, fileName);
        // This exception surfaces through the Lazy in ReadImage and is handled by its catch
        // clauses.
        if (!File.Exists(path))
            throw new FileNotFoundException("The map image library is not downloaded.", path);

        RuntimeImageLibrary library = RuntimeImageLibrary.Open(path);
        _openedLibraries.Add(library);
        return library;
    }

    private sealed class CacheEntry
    {
        public CacheEntry(GraphicsTexture texture, long lastUsed)
        {
            Texture = texture;
            LastUsed = lastUsed;
        }

        public GraphicsTexture Texture { get; }
        public long LastUsed { get; set; }
        /// <summary>
        /// Counts live MapTextureReference objects; Process only evicts entries at zero.
        /// </summary>
        public int ReferenceCount { get; set; }
    }
}

internal sealed class MapTextureReference : IDisposable
{
    private readonly MapTextureKey _key;
    /// <summary>
    /// Set to null on Dispose, after which Use throws ObjectDisposedException.
    /// </summary>
    private MapTextureCache? _cache;

    public MapTextureReference(MapTextureCache cache, MapTextureKey key)
    {
        _key = key;
        _cache = cache;
    }

    public GraphicsTexture Use() =>
        (_cache ?? throw new ObjectDisposedException(nameof(MapTextureReference))).Use(_key);

    public void Dispose()
    {
        // Exchange ensures Release runs only once per reference, even if Dispose is called twice
        // or concurrently.
        Interlocked.Exchange(ref _cache, null)?.Release(_key);
    }
}

/// <summary>
/// Value equality of the record struct lets it serve as the key in each cache dictionary.
/// </summary>
internal readonly record struct MapTextureKey(MirProfile Profile, int LibraryId, int ImageIndex);
