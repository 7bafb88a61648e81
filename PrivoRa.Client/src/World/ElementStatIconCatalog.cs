using System;
using System.Collections.Generic;
using System.IO;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Shared;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>
/// Loads one stat icon per combat element from the GameInter image library.
/// While any icon is missing, loading is retried once a newer patch revision
/// has been installed.
/// </summary>
internal sealed class ElementStatIconCatalog : IDisposable
{
    private const int FirstElementIconIndex = 1510;
    private const int PhysicalIconIndex = 1517;

    private readonly GraphicsDevice _graphicsDevice;
    private readonly string _path;
    private readonly Dictionary<CombatElement, GraphicsTexture> _textures = [];
    private bool _complete;
    /// <summary>
    /// Holds the patch revision seen at the last load attempt, so TryGet retries only after that
    /// revision changes.
    /// </summary>
    private long _revision = -1;

    public ElementStatIconCatalog(GraphicsDevice graphicsDevice, string dataDirectory)
    {
        _graphicsDevice = graphicsDevice;
        _path = Path.Combine(MapAssetPaths.GetLibraryDirectory(dataDirectory, MirProfile.Mir3),
            MirImageLibraries.GetFileName(MirImageLibrary.GameInter));
        Load();
    }

    public bool TryGet(CombatElement element, out GraphicsTexture? texture)
    {
        // Once every icon is loaded, no further checks run; otherwise a reload happens at most
        // once per installed revision.
        if (!_complete && _revision != PatchClient.InstalledRevision)
            Load();
        return _textures.TryGetValue(element, out texture);
    }

    private void Load()
    {
        // The revision is recorded before opening the library, so a load that throws is also not
        // retried until the revision changes.
        _revision = PatchClient.InstalledRevision;
        try
        {
            using RuntimeImageLibrary library = RuntimeImageLibrary.Open(_path);
            bool complete = true;
            foreach (CombatElement element in Enum.GetValues<CombatElement>())
            {
                // Elements loaded by an earlier attempt are skipped, so a retry only creates the
                // missing textures and Add never meets a duplicate key.
                if (_textures.ContainsKey(element))
                    continue;

                // Element value 0 uses its own index; other values count up from the first index,
                // e.g. value 3 gives 1510 + 3 - 1 = 1512.
                int index = (byte)element == 0
                    ? PhysicalIconIndex
                    : FirstElementIconIndex + (byte)element - 1;
                if (!library.TryRead(index, out RuntimeImage image))
                {
                    PresentationAssetRecovery.DemandMissing(
                        $"{element} stat icon GameInter/{index:D5}");
                    complete = false;
                    continue;
                }

                _textures.Add(element, _graphicsDevice.CreateTexture(image, false, false));
            }

            // This is reached only if the library opened without a recoverable exception; after
            // one, _complete keeps its previous value.
            _complete = complete;
        }
        catch (Exception ex) when (PresentationAssetRecovery.IsRecoverable(ex))
        {
            PresentationAssetRecovery.Demand(ex, _path);
        }
    }

    public void Dispose()
    {
        // Every texture created by any load attempt is released, and clearing the map prevents a
        // second Dispose from releasing them again.
        foreach (GraphicsTexture texture in _textures.Values)
            texture.Dispose();
        _textures.Clear();
    }
}
