/*
 * Lazily opens per-profile item-icon and ground-item image libraries and turns their images into
 * GPU textures, cached by (profile, image index) in two separate caches. Each lookup first
 * compares the library file's asset revision with the last one seen; on a change, the open library
 * and all of that profile's cached textures of that kind are dropped. A missing image asks the
 * patch client for the library. A recoverable read failure also closes the library and suppresses
 * further attempts for about a second unless the installed revision changes. Dispose releases
 * textures before libraries.
 */
using System.Diagnostics;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed class ItemTextureCatalog : IDisposable
{
    /// <summary>
    /// Stopwatch.Frequency ticks equal one second of timestamps.
    /// </summary>
    private static readonly long MissingLibraryRetryTicks = Stopwatch.Frequency;
    private readonly Dictionary<MirProfile, RuntimeImageLibrary> _libraries = [];
    private readonly Dictionary<MirProfile, RuntimeImageLibrary> _groundLibraries = [];
    private readonly Dictionary<(MirProfile Profile, int Index), GraphicsTexture> _textures = [];
    private readonly Dictionary<(MirProfile Profile, int Index), GraphicsTexture> _groundTextures = [];
    /// <summary>
    /// Per profile and library kind: the earliest timestamp for a retry, and the installed revision
    /// at the time of the failure.
    /// </summary>
    private readonly Dictionary<(MirProfile Profile, bool Ground), (long NotBefore, long Revision)> _retryAfter = [];
    /// <summary>
    /// The asset revision last seen for each library, compared on every lookup.
    /// </summary>
    private readonly Dictionary<(MirProfile Profile, bool Ground), long> _libraryRevisions = [];
    private readonly Func<RuntimeImage, bool, GraphicsTexture> _createTexture;
    private readonly Action<string> _demand;
    private readonly Func<string, long> _revision;
    private readonly string _dataDirectory;

    public ItemTextureCatalog(GraphicsDevice graphicsDevice, string dataDirectory)
        : this((image, hitTestable) => graphicsDevice.CreateTexture(image, hitTestable),
            dataDirectory)
    {
    }

    /// <summary>
    /// Lets texture creation, asset demand and revision lookup be substituted. Each defaults to
    /// PatchClient or to the graphics device.
    /// </summary>
    internal ItemTextureCatalog(Func<RuntimeImage, bool, GraphicsTexture> createTexture,
        string dataDirectory,
        Action<string>? demand = null,
        Func<string, long>? revision = null)
    {
        _createTexture = createTexture;
        _dataDirectory = dataDirectory;
        _demand = demand ?? (path => PatchClient.Demand(path));
        _revision = revision ?? PatchClient.GetAssetRevision;
    }

    public bool TryGet(ItemDefinition definition, out GraphicsTexture texture) =>
        TryGet(definition.Profile, definition.IconIndex, out texture);

    public bool TryGet(MirProfile profile, int index, out GraphicsTexture texture)
    {
        RefreshLibrary(profile, false);
        var key = (profile, index);
        // A cache hit returns without touching the library or the retry state.
        if (_textures.TryGetValue(key, out texture!))
        {
            return true;
        }

        // During a retry delay the method fails quietly, without demanding the library again.
        if (!CanAttempt(profile, false))
        {
            texture = null!;
            return false;
        }

        try
        {
            if (!GetLibrary(profile).TryRead(index, out var image))
            {
                // An absent image demands the library but sets no delay, so the next call tries
                // again at once.
                _demand(GetLibraryPath(profile, false));
                texture = null!;
                return false;
            }

            texture = _createTexture(image, false);
            _textures.Add(key, texture);
            // A success clears any pending delay for this library.
            _retryAfter.Remove((profile, false));
            return true;
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            // The library is closed so the next attempt reopens it from disk. Then the retry is
            // deferred and the file is requested.
            RemoveLibrary(profile, false);
            DeferRetry(profile, false);
            _demand(GetLibraryPath(profile, false));
            texture = null!;
            return false;
        }
    }

    public bool TryGetGround(ItemDefinition definition, int amount, out GraphicsTexture texture)
    {
        RefreshLibrary(definition.Profile, true);
        // Gold uses an amount-dependent image index, while other items use their icon index.
        // Because the key holds that image index, gold amounts that map to the same image share
        // one texture.
        var imageIndex = definition.SubType == ItemSubType.Gold
            ? GoldGroundImageRules.GetImageIndex(definition.Profile, amount)
            : definition.IconIndex;
        var key = (definition.Profile, imageIndex);
        if (_groundTextures.TryGetValue(key, out texture!))
        {
            return true;
        }

        if (!CanAttempt(definition.Profile, true))
        {
            texture = null!;
            return false;
        }

        try
        {
            if (!GetGroundLibrary(definition.Profile).TryRead(imageIndex, out var image))
            {
                _demand(GetLibraryPath(definition.Profile, true));
                texture = null!;
                return false;
            }

            // Ground textures are created hit-testable, whereas icon textures are not.
            texture = _createTexture(image, true);
            _groundTextures.Add(key, texture);
            _retryAfter.Remove((definition.Profile, true));
            return true;
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            RemoveLibrary(definition.Profile, true);
            DeferRetry(definition.Profile, true);
            _demand(GetLibraryPath(definition.Profile, true));
            texture = null!;
            return false;
        }
    }

    public void Dispose()
    {
        foreach (var texture in _groundTextures.Values) texture.Dispose();
        foreach (var texture in _textures.Values) texture.Dispose();
        foreach (var library in _groundLibraries.Values) library.Dispose();
        foreach (var library in _libraries.Values) library.Dispose();
    }

    private RuntimeImageLibrary GetLibrary(MirProfile profile)
    {
        if (_libraries.TryGetValue(profile, out var library))
        {
            return library;
        }

        // Opened once per profile and kept until a revision change or a recoverable failure
        // removes it.
        library = RuntimeImageLibrary.Open(GetLibraryPath(profile, false));
        if (library.IsNamed)
        {
            // A library with named entries is disposed before throwing, so it is neither cached
            // nor left open.
            library.Dispose();
            throw new InvalidDataException("Item image libraries must use numeric indexes.");
        }

        _libraries.Add(profile, library);
        return library;
    }

    private RuntimeImageLibrary GetGroundLibrary(MirProfile profile)
    {
        if (_groundLibraries.TryGetValue(profile, out var library))
        {
            return library;
        }

        library = RuntimeImageLibrary.Open(GetLibraryPath(profile, true));
        if (library.IsNamed)
        {
            library.Dispose();
            throw new InvalidDataException("Ground-item image libraries must use numeric indexes.");
        }

        _groundLibraries.Add(profile, library);
        return library;
    }

    /// <summary>
    /// Icons come from the Items library for both profiles. Ground images come from DnItems for
    /// Mir2 and from Ground for Mir3.
    /// </summary>
    private string GetLibraryPath(MirProfile profile, bool ground) => profile switch
    {
        MirProfile.Mir2 => Path.Combine(MapAssetPaths.GetLibraryDirectory(_dataDirectory, profile),
            MirImageLibraries.GetFileName(ground ? MirImageLibrary.DnItems : MirImageLibrary.Items)),
        MirProfile.Mir3 => Path.Combine(MapAssetPaths.GetLibraryDirectory(_dataDirectory, profile),
            MirImageLibraries.GetFileName(ground ? MirImageLibrary.Ground : MirImageLibrary.Items)),
        _ => throw new ArgumentOutOfRangeException(nameof(profile))
    };

    private void RemoveLibrary(MirProfile profile, bool ground)
    {
        if ((ground ? _groundLibraries : _libraries).Remove(profile, out var library))
        {
            library.Dispose();
        }
    }

    private void RefreshLibrary(MirProfile profile, bool ground)
    {
        var path = GetLibraryPath(profile, ground);
        var revision = _revision(path);
        var key = (profile, ground);
        // On the first lookup the revision is only recorded. Later, only a different revision
        // invalidates anything.
        if (_libraryRevisions.TryGetValue(key, out var installed) && installed != revision)
        {
            RemoveLibrary(profile, ground);
            var cache = ground ? _groundTextures : _textures;
            // The keys are copied with ToArray because removing entries while enumerating the
            // dictionary's Keys would throw.
            foreach (var image in cache.Keys.Where(image => image.Profile == profile).ToArray())
            {
                cache[image].Dispose();
                cache.Remove(image);
            }

            // The retry delay is dropped so the new files are tried immediately.
            _retryAfter.Remove(key);
        }

        _libraryRevisions[key] = revision;
    }

    /// <summary>
    /// An attempt is allowed when there is no delay, when the delay has elapsed, or when the
    /// installed revision differs from the one recorded at the failure.
    /// </summary>
    private bool CanAttempt(MirProfile profile, bool ground) =>
        !_retryAfter.TryGetValue((profile, ground), out var delay)
        || Stopwatch.GetTimestamp() >= delay.NotBefore
        || delay.Revision != PatchClient.InstalledRevision;

    private void DeferRetry(MirProfile profile, bool ground) =>
        _retryAfter[(profile, ground)] =
            (Stopwatch.GetTimestamp() + MissingLibraryRetryTicks, PatchClient.InstalledRevision);
}
