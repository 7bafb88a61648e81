/*
 * Loads monster sound sets on demand and caches one per presentation key. Get resolves the
 * presentation for a profile and image, opens its audio library and reads every entry into a set.
 * Libraries are cached by relative path, ignoring case, and stay open until a refresh or disposal.
 * A recoverable load failure is cached as an empty set, and the lowest patch revision observed at
 * failure time is kept. RefreshRecoverableFailures uses that revision to drop all caches once a
 * newer revision is installed.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;

namespace PrivoRa.Client.Audio;

/// <summary>Lazily loaded native audio sets, one per exact monster presentation.</summary>
internal sealed class MonsterAudioCatalog : IDisposable
{
    private string _soundDirectory;
    private readonly Dictionary<MonsterAudioPresentationKey, MonsterAudioSet> _sets;
    private readonly Dictionary<string, RuntimeAudioLibrary> _libraries;
    private readonly HashSet<MonsterAudioPresentationKey> _failedSets;
    private long _failureRevision;

    public MonsterAudioCatalog(string soundDirectory)
    {
        _soundDirectory = soundDirectory;
        _sets = [];
        _libraries = new Dictionary<string, RuntimeAudioLibrary>(StringComparer.OrdinalIgnoreCase);
        _failedSets = [];
    }

    public MonsterAudioSet Get(MirProfile profile, ushort image)
    {
        // The revision is read before any loading, so a failure is recorded against the revision
        // that was in place when the attempt started.
        long observedInstalledRevision = PatchClient.InstalledRevision;
        MonsterAudioPresentation presentation = MonsterAudioPresentationCatalog.Get(profile, image);
        if (_sets.TryGetValue(presentation.Key, out MonsterAudioSet? cached)) return cached;
        // A presentation with no entries gets a cached empty set, and no library is opened for it.
        if (presentation.Entries.Count == 0)
        {
            cached = new MonsterAudioSet(new Dictionary<MonsterAudioAction, RuntimeAudio>());
            _sets.Add(presentation.Key, cached);
            return cached;
        }

        try
        {
            RuntimeAudioLibrary library = GetLibrary(presentation.LibraryPath);
            cached = new MonsterAudioSet(presentation.Entries.ToDictionary(
                entry => entry.Key,
                entry => library.Read(entry.Value)));
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            PresentationAssetRecovery.Demand(exception, Path.Combine(_soundDirectory, presentation.LibraryPath));
            cached = new MonsterAudioSet(new Dictionary<MonsterAudioAction, RuntimeAudio>());
            // Only a newly failed key updates the revision. The first failure after the set was
            // emptied overwrites any stale value, and later failures keep the minimum. For
            // example, failures seen at revisions 5 and 7 leave 5.
            if (_failedSets.Add(presentation.Key))
                _failureRevision = _failedSets.Count == 1
                    ? observedInstalledRevision
                    : Math.Min(_failureRevision, observedInstalledRevision);
        }
        _sets.Add(presentation.Key, cached);
        return cached;
    }

    public bool RefreshRecoverableFailures(long installedRevision)
    {
        // This does nothing unless some failure predates the given revision. With a stored
        // revision of 5, a call with 6 disposes and clears everything, while a call with 5 returns
        // false.
        if (_failedSets.Count == 0 || _failureRevision >= installedRevision) return false;
        foreach (RuntimeAudioLibrary library in _libraries.Values) library.Dispose();
        _libraries.Clear();
        _sets.Clear();
        _failedSets.Clear();
        return true;
    }

    public void Dispose()
    {
        foreach (RuntimeAudioLibrary library in _libraries.Values) library.Dispose();
        _libraries.Clear();
        _sets.Clear();
        _failedSets.Clear();
    }

    private RuntimeAudioLibrary GetLibrary(string libraryPath)
    {
        if (_libraries.TryGetValue(libraryPath, out RuntimeAudioLibrary? library)) return library;
        string path = Path.Combine(_soundDirectory, libraryPath);
        library = RuntimeAudioLibrary.Open(path);
        _libraries.Add(libraryPath, library);
        return library;
    }
}
