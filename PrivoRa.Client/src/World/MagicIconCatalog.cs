/*
 * Opens each profile's icon library from the data directory when first needed, and turns the image
 * at index (int)type into a GPU texture that is cached per (profile, type). Failures are
 * remembered in two sets, one of missing icons and one of unavailable libraries, so repeat lookups
 * return false without touching disk; each failure is reported once to PresentationAssetRecovery.
 * Every TryGet first checks PatchClient.InstalledRevision, and when it has risen the failure sets
 * and opened libraries are dropped so repaired files can be retried. Textures already created
 * survive that refresh and are released only by Dispose.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed class MagicIconCatalog : IDisposable
{
    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _dataDirectory;
    private readonly Dictionary<MirProfile, RuntimeImageLibrary> _libraries = new();
    private readonly HashSet<MirProfile> _unavailableLibraries = [];
    private readonly Dictionary<(MirProfile Profile, MagicType Type), GraphicsTexture> _textures = new();
    private readonly HashSet<(MirProfile Profile, MagicType Type)> _missing = new();
    /// <summary>
    /// Installed revision last seen by RefreshRecoverableFailures; a failure is cleared only once a
    /// newer revision appears.
    /// </summary>
    private long _revision;

    public MagicIconCatalog(GraphicsDevice graphicsDevice, string dataDirectory)
    {
        _graphicsDevice = graphicsDevice;
        _dataDirectory = dataDirectory;
        _revision = PatchClient.InstalledRevision;
    }

    public bool TryGet(MagicDefinition definition, out GraphicsTexture? texture) => TryGet(definition.Profile, definition.Type, out texture);

    public bool TryGet(MirProfile profile, MagicType type, out GraphicsTexture? texture)
    {
        RefreshRecoverableFailures();
        var key = (profile, type);
        // Cached textures are checked before the failure sets, so a key that once loaded never
        // becomes missing again.
        if (_textures.TryGetValue(key, out texture)) return true;
        if (_missing.Contains(key))
        {
            texture = null;
            return false;
        }

        try
        {
            // An image with zero or negative width or height counts as missing, just like an index
            // the library lacks.
            if (!TryGetLibrary(profile, out var library) || !library!.TryRead((int)type, out var image) ||
                image.Width <= 0 || image.Height <= 0)
            {
                _missing.Add(key);
                PresentationAssetRecovery.DemandMissing($"{profile} magic icon {(int)type}");
                texture = null;
                return false;
            }

            texture = _graphicsDevice.CreateTexture(image);
            _textures.Add(key, texture);
            return true;
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            // Marks the profile unavailable, so a later TryGetLibrary with no opened library for
            // it returns false without trying to open the file again.
            _unavailableLibraries.Add(profile);
            PresentationAssetRecovery.Demand(exception, $"{profile} magic-icon library");
            texture = null;
            return false;
        }
    }

    private void RefreshRecoverableFailures()
    {
        var revision = PatchClient.InstalledRevision;
        // With no failures recorded, the stored revision just follows the installed one. For
        // example, a patch from 5 to 6 with nothing failed updates _revision to 6, and a failure
        // recorded afterwards is kept until revision 7.
        if (_missing.Count == 0 && _unavailableLibraries.Count == 0)
        {
            _revision = revision;
            return;
        }

        // An equal or older revision keeps every recorded failure, so missing files are not probed
        // on every frame.
        if (_revision >= revision) return;

        // Missing icons and failed libraries represent externally repairable
        // files. Rebuild those retained missing-state entries only after the
        // patcher has atomically installed another immutable revision.
        foreach (var library in _libraries.Values) library.Dispose();
        // Libraries are closed and reopened lazily so the new revision's files are read; the
        // _textures cache is left untouched.
        _libraries.Clear();
        _unavailableLibraries.Clear();
        _missing.Clear();
        _revision = revision;
    }

    public void Dispose()
    {
        foreach (var texture in _textures.Values) texture.Dispose();
        foreach (var library in _libraries.Values) library.Dispose();
    }

    private bool TryGetLibrary(MirProfile profile, out RuntimeImageLibrary? library)
    {
        // An opened library wins over the unavailable set, so only a profile never opened
        // successfully is short-circuited there.
        if (_libraries.TryGetValue(profile, out library)) return true;
        if (_unavailableLibraries.Contains(profile))
        {
            library = null;
            return false;
        }
        var directory = MapAssetPaths.GetLibraryDirectory(_dataDirectory, profile);
        var path = Path.Combine(directory, "Magic.Icons.maim");
        if (!File.Exists(path))
        {
            _unavailableLibraries.Add(profile);
            PresentationAssetRecovery.DemandMissing(path);
            library = null;
            return false;
        }

        library = RuntimeImageLibrary.Open(path);
        // Icons are looked up by the numeric magic type, so a name-indexed library is rejected; it
        // is disposed first so its handle is not kept.
        if (library.IsNamed)
        {
            library.Dispose();
            throw new InvalidDataException("Magic icon libraries must use numeric indexes.");
        }
        _libraries.Add(profile, library);
        return true;
    }
}
