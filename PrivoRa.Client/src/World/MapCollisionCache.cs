/*
 * Keeps one lazily opened map file reader per map id so collision lookups reuse open files. Get
 * replaces an entry whose profile or file name no longer matches the history, Synchronize drops
 * entries for maps missing from the supplied list or changed in it, and Dispose closes them all.
 * The outer lock guards the dictionary, and each entry has its own lock around its reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
namespace PrivoRa.Client.World;

internal sealed class MapCollisionCache : IDisposable
{
    private string dataDirectory;
    private readonly object _sync;
    private readonly Dictionary<long, CacheEntry> _entries;
    private bool _disposed;

    public MapCollisionCache(string dataDirectory)
    {
        this.dataDirectory = dataDirectory;
        _sync = new object();
        _entries = [];
    }

    public IMapCellSource Get(AccountMapHistory history)
    {
        CacheEntry entry;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // TryGetValue sets entry to null when the id is missing, which the null-conditional
            // Dispose below allows for. A stale entry is disposed before its replacement is
            // stored.
            if (!_entries.TryGetValue(history.MapId, out entry!) ||
                entry.Profile != history.Profile ||
                entry.FileName != history.FileName)
            {
                entry?.Dispose();
                entry = new CacheEntry(
                    dataDirectory, history.Profile, history.FileName);
                _entries[history.MapId] = entry;
            }
        }

        // The file is opened outside the outer lock, so a slow open does not block lookups for
        // other maps. It throws FileNotFoundException when the map file is absent.
        return entry.Get();
    }

    /// <summary>
    /// Returns null when the map file does not exist yet instead of letting Get throw.
    /// </summary>
    public IMapCellSource? TryGet(AccountMapHistory history)
    {
        var path = MapAssetPaths.GetMapPath(
            dataDirectory,
            history.Profile,
            history.FileName);
        if (!File.Exists(path))
        {
            return null;
        }

        return Get(history);
    }

    public void Synchronize(IEnumerable<AccountMapHistory> histories)
    {
        // ToDictionary throws if two histories share a map id.
        var active = histories.ToDictionary(
            value => value.MapId,
            value => (value.Profile, value.FileName));
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Iterates over a snapshot so entries can be removed from the dictionary inside the
            // loop.
            foreach (var (id, entry) in _entries.ToArray())
            {
                if (!active.TryGetValue(id, out var asset) ||
                    asset.Profile != entry.Profile ||
                    !string.Equals(asset.FileName, entry.FileName, StringComparison.Ordinal))
                {
                    _entries.Remove(id);
                    entry.Dispose();
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var entry in _entries.Values)
            {
                entry.Dispose();
            }
            _entries.Clear();
        }
    }

    private sealed class CacheEntry : IDisposable
    {
        private readonly string _path;
        private readonly object _sync = new();
        private MapFileReader? _map;
        private bool _disposed;

        public CacheEntry(
            string dataDirectory,
            MirProfile profile,
            string fileName)
        {
            Profile = profile;
            FileName = fileName;
            _path = MapAssetPaths.GetMapPath(dataDirectory, profile, fileName);
        }

        public MirProfile Profile { get; }

        public string FileName { get; }

        public MapFileReader Get()
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_map is not null)
                {
                    return _map;
                }
            }

            if (!File.Exists(_path))
            {
                throw new FileNotFoundException("The map is not downloaded.", _path);
            }

            // Opened without holding the entry lock, so two callers may both open the file. The
            // second reader to arrive is disposed and the first is kept.
            var loaded = MapFile.Open(_path);
            lock (_sync)
            {
                // A Dispose that ran during the open wins: the newly opened reader is closed
                // rather than stored.
                if (_disposed)
                {
                    loaded.Dispose();
                    throw new ObjectDisposedException(nameof(CacheEntry));
                }

                if (_map is null)
                {
                    _map = loaded;
                }
                else
                {
                    loaded.Dispose();
                }

                return _map;
            }
        }

        public void Dispose()
        {
            MapFileReader? map;
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                map = _map;
                _map = null;
            }

            // The reader is released outside the lock, after the entry is already marked disposed.
            map?.Dispose();
        }
    }
}
