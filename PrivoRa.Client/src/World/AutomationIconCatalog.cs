/*
 * Loads 100 by 100 automation icons from a shared image library into textures, one slot per
 * AutomationIcon value. Loading runs once in the constructor. It runs again on lookup while any
 * icon is missing and the installed patch revision has changed, so a patch can fill the gaps.
 * Icons that are already loaded are kept. Missing or wrongly sized icons are reported to asset
 * recovery, and their slots stay empty.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed class AutomationIconCatalog : IDisposable
{
    private const int IconSize = 100;
    private readonly GraphicsDevice _graphicsDevice;
    /// <summary>
    /// Slots are indexed by (int)icon; null means the icon is not loaded.
    /// </summary>
    private readonly GraphicsTexture?[] _textures = new GraphicsTexture?[Enum.GetValues<AutomationIcon>().Length];
    private readonly string _path;
    private bool _complete;
    private long _revision = -1;

    public AutomationIconCatalog(GraphicsDevice graphicsDevice, string dataDirectory)
    {
        _graphicsDevice = graphicsDevice;
        _path = MapAssetPaths.GetSharedLibraryPath(dataDirectory, "Automation.Icons.maim");
        Load();
    }

    public bool TryGet(AutomationIcon icon, out GraphicsTexture texture)
    {
        // Retries only after the installed revision changes, so a missing icon is not reread on
        // every call.
        if (!_complete && _revision != PatchClient.InstalledRevision)
            Load();

        texture = _textures[(int)icon]!;
        return texture is not null;
    }

    private void Load()
    {
        _revision = PatchClient.InstalledRevision;
        try
        {
            using var library = RuntimeImageLibrary.Open(_path);
            var complete = true;
            foreach (var icon in Enum.GetValues<AutomationIcon>())
            {
                var index = (int)icon;
                // Keeps textures from an earlier load, so a retry only fills the empty slots.
                if (_textures[index] is not null)
                    continue;

                if (!library.TryRead(index, out var image))
                {
                    PresentationAssetRecovery.DemandMissing($"Automation.Icons/{index:D5} ({icon})");
                    complete = false;
                    continue;
                }

                if (image.Width != IconSize || image.Height != IconSize)
                {
                    complete = false;
                    PresentationAssetRecovery.Demand(
                        new InvalidDataException($"Automation icon Automation.Icons/{index:D5} ({icon}) must be {IconSize} by {IconSize} pixels."),
                        $"Automation.Icons/{index:D5} ({icon})");
                    continue;
                }

                _textures[index] = _graphicsDevice.CreateTexture(image, false, false);
            }

            // Stays false if any icon failed, which keeps later retries possible.
            _complete = complete;
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            // The revision was already recorded, so after a library failure the next retry waits
            // for a new revision.
            PresentationAssetRecovery.Demand(exception, _path);
        }
    }

    public void Dispose()
    {
        foreach (var texture in _textures)
            texture?.Dispose();
        // Nulls the slots so TryGet no longer returns disposed textures.
        Array.Clear(_textures);
    }
}
