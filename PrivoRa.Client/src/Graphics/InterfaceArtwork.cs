/*
 * Loads interface images on demand from the shared interface library and caches each texture by
 * index. When a load fails in a way PresentationAssetRecovery counts as recoverable, the failure
 * is reported. Get then returns null for that index for five seconds, unless the installed patch
 * revision changes first. Dispose releases every cached texture.
 */
using System.IO;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Patching;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.Graphics;

internal sealed class InterfaceArtwork : IDisposable
{
    private GraphicsDevice _graphics;
    private readonly string _path;
    private readonly Dictionary<int, GraphicsTexture> _textures;
    /// <summary>
    /// Holds, for each failed index, the patch revision at the failure and the Stopwatch timestamp
    /// before which Get will not retry it.
    /// </summary>
    private readonly Dictionary<int, (long Revision, long Due)> _retries;

    public InterfaceArtwork(GraphicsDevice graphics)
    {
        _graphics = graphics;
        _path = MapAssetPaths.GetSharedLibraryPath(
            ClientAssetPaths.DataDirectory,
            MirImageLibraries.GetFileName(MirImageLibrary.Interface));
        _textures = new Dictionary<int, GraphicsTexture>();
        _retries = new Dictionary<int, (long Revision, long Due)>();
    }

    public GraphicsTexture? Get(int index)
    {
        if (_textures.TryGetValue(index, out GraphicsTexture? texture))
        {
            return texture;
        }

        if (_retries.TryGetValue(index, out var retry)
            && retry.Revision == PatchClient.InstalledRevision
            && System.Diagnostics.Stopwatch.GetTimestamp() < retry.Due)
        {
            return null;
        }

        try
        {
            using RuntimeImageLibrary library = RuntimeImageLibrary.Open(_path);
            if (!library.TryRead(index, out RuntimeImage image))
            {
                throw new InvalidDataException($"Interface artwork {index} is missing from Interface.maim.");
            }

            texture = _graphics.CreateTexture(image);
            _textures.Add(index, texture);
            _retries.Remove(index);
            return texture;
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            PresentationAssetRecovery.Demand(exception, _path);
            // Due is five seconds ahead in Stopwatch ticks, because Frequency is the number of
            // ticks per second.
            _retries[index] = (PatchClient.InstalledRevision, System.Diagnostics.Stopwatch.GetTimestamp() + System.Diagnostics.Stopwatch.Frequency * 5);
            return null;
        }
    }

    public void Dispose()
    {
        foreach (GraphicsTexture texture in _textures.Values)
        {
            texture.Dispose();
        }
    }
}
