/*
 * Loads a fixed run of level-up images from a profile-specific library into textures, then plays
 * them as a timed additive overlay alongside a separate light pulse. Begin stamps a Stopwatch
 * timestamp that both timelines measure from. Draw picks a frame from the elapsed time, while
 * UpdateLight and TryGetLight run the light on their own, so either can outlast the other. Reset
 * stops both. Asset failures that the recovery helper accepts are recorded rather than thrown, and
 * they leave empty frames that draw nothing.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>Own the fixed-frame level-up effect and its asynchronous light pulse.</summary>
internal sealed class LevelUpAnimation : IDisposable
{
    /// <summary>
    /// Each frame shows for 100 ms, so frame = elapsed / 100. The 20-frame Mir2 set therefore runs
    /// 2000 ms and the 16-frame Mir3 set runs 1600 ms.
    /// </summary>
    private const int FrameMilliseconds = 100;
    private const int LightDurationMilliseconds = 1600;
    private const float StartLight = 50f;
    private const float EndLight = 120f;
    /// <summary>
    /// A slot stays null when its image could not be read, and Draw skips that slot while time
    /// still moves past it.
    /// </summary>
    private readonly GraphicsTexture?[] _frames;
    private readonly Color4 _lightColour;
    private long _startedAt;
    private bool _lightActive;

    public LevelUpAnimation(GraphicsDevice graphicsDevice, string dataDirectory, MirProfile profile)
    {
        // Captured at construction so callers can tell which installed revision this load and its
        // failure flag belong to.
        FailureRevision = Patching.PatchClient.InstalledRevision;
        (string libraryName, int firstImageIndex, int imageCount, Color4 lightColour) = profile switch
        {
            MirProfile.Mir2 => ("Magic2", 1200, 20, new Color4(72f / 255f, 46f / 255f, 107f / 255f, 1f)),
            MirProfile.Mir3 => ("MagicEx", 2030, 16, new Color4(0f, 191f / 255f, 1f, 1f)),
            _ => throw new ArgumentOutOfRangeException(nameof(profile))
        };
        _lightColour = lightColour;
        string libraryPath = Path.Combine(MapAssetPaths.GetLibraryDirectory(dataDirectory, profile), libraryName + ".maim");
        _frames = new GraphicsTexture?[imageCount];
        try
        {
            using RuntimeImageLibrary images = RuntimeImageLibrary.Open(libraryPath);
            for (int frame = 0; frame < imageCount; frame++)
            {
                int imageIndex = firstImageIndex + frame;
                // A single missing image is reported and leaves its slot null instead of failing
                // the whole load.
                if (!images.TryRead(imageIndex, out RuntimeImage? image))
                {
                    HasRecoverableFailure = true;
                    PresentationAssetRecovery.DemandMissing($"{profile} level-up image {libraryName}/{imageIndex:D5}");
                    continue;
                }
                _frames[frame] = graphicsDevice.CreateTexture(image, false, false);
            }
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            HasRecoverableFailure = true;
            foreach (GraphicsTexture? frame in _frames)
                frame?.Dispose();
            // After a recoverable failure every slot is cleared, so no disposed texture can be
            // drawn.
            Array.Clear(_frames);
            PresentationAssetRecovery.Demand(exception, libraryPath);
        }
        catch
        {
            // Unrecoverable failures release any textures already created before rethrowing,
            // because the caller never receives this object to dispose.
            foreach (GraphicsTexture? frame in _frames)
                frame?.Dispose();
            throw;
        }
    }

    public bool HasRecoverableFailure { get; private set; }

    public long FailureRevision { get; private set; }

    public void Begin(long timestamp)
    {
        _startedAt = timestamp;
        _lightActive = true;
    }

    /// <summary>Advance this independent active light timeline without consulting frame visibility.</summary>
    public bool UpdateLight(long timestamp)
    {
        if (!_lightActive)
            return false;
        // The call that sees expiry still returns true, giving the caller one last update before
        // later calls return false.
        if (GetElapsedMilliseconds(timestamp) >= LightDurationMilliseconds)
            _lightActive = false;
        return true;
    }

    /// <summary>Return the independently continuing level-up light level.</summary>
    public bool TryGetLight(long timestamp, out float level)
    {
        if (!_lightActive)
        {
            level = 0f;
            return false;
        }
        double elapsed = GetElapsedMilliseconds(timestamp);
        if (elapsed >= LightDurationMilliseconds)
        {
            level = 0f;
            return false;
        }
        // Example: at 800 ms elapsed, level = 50 + 70 * 0.5 = 85.
        level = StartLight + ((EndLight - StartLight) * (float)(elapsed / LightDurationMilliseconds));
        return true;
    }

    public Color4 LightColour => _lightColour;

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, PointF objectLocation, long timestamp)
    {
        // A zero start timestamp marks the frame animation as idle.
        if (_startedAt == 0)
            return;
        int frame = (int)(GetElapsedMilliseconds(timestamp) / FrameMilliseconds);
        if (frame >= _frames.Length)
        {
            // Passing the last frame stops only the frame timeline, and the light carries on.
            _startedAt = 0;
            return;
        }
        GraphicsTexture? texture = _frames[frame];
        if (texture == null)
            return;
        // The texture's own X/Y offset places it relative to the object's location.
        graphicsDevice.DrawWorldTexture(
            texture,
            new RectangleF(objectLocation.X + texture.X, objectLocation.Y + texture.Y, texture.Width, texture.Height),
            viewport,
            TextureBlend.Additive,
            1f,
            default(TextureLight),
            TextureEffect.None,
            TextureSampling.Point,
            0f,
            null,
            false,
            default(Vector2));
    }

    public void Reset()
    {
        _startedAt = 0;
        _lightActive = false;
    }

    public void Dispose()
    {
        foreach (GraphicsTexture? frame in _frames)
            frame?.Dispose();
    }

    /// <summary>
    /// Both values are Stopwatch timestamps, not milliseconds.
    /// </summary>
    private double GetElapsedMilliseconds(long timestamp) =>
        Stopwatch.GetElapsedTime(_startedAt, timestamp).TotalMilliseconds;
}
