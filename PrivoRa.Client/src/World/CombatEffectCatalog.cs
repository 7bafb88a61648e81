/*
 * Loads two sets of six-frame additive effect animations from the MagicEx image library and gives
 * them, with matching light levels and colours, to the world renderer. The constructor fills one
 * texture array per CombatElement for monster hits and one per MapDirection for player attacks.
 * Any failure while loading disposes every texture created so far. Monster-hit playback is timed
 * from the Stopwatch start timestamp in MonsterHitEffectPresentation, while player-attack playback
 * follows the player's own Action and Frame. Once the dictionaries are empty, every query reports
 * no effect and every draw does nothing.
 */
using System.Diagnostics;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using System.Drawing;
using System.IO;
using Color = Vortice.Mathematics.Color4;

namespace PrivoRa.Client.World;

/// <summary>Immutable presentation key for one monster-hit overlay.</summary>
internal readonly record struct MonsterHitEffectPresentation(CombatElement Element, long StartedAt);

/// <summary>Loads and renders client-only combat overlays from installed Mir art.</summary>
internal sealed class CombatEffectCatalog : IDisposable
{
    /// <summary>
    /// Both animation kinds read exactly this many consecutive images per group and index frames 0
    /// to 5; with FrameMilliseconds this gives the 600ms monster-hit lifetime.
    /// </summary>
    private const int FrameCount = 6;
    private const int FrameMilliseconds = 100;

    /// <summary>
    /// Keyed by element; each value holds FrameCount textures owned by this catalog and released in
    /// Dispose.
    /// </summary>
    private readonly Dictionary<CombatElement, GraphicsTexture[]> _animations = new();
    /// <summary>
    /// Keyed by direction and built by LoadAttack; emptied by Dispose like _animations.
    /// </summary>
    private readonly Dictionary<MapDirection, GraphicsTexture[]> _attackAnimations = new();
    /// <summary>
    /// Set when loading fails with an exception that PresentationAssetRecovery.IsRecoverable
    /// accepts; by then Dispose has run, so the catalog holds no animations.
    /// </summary>
    public bool HasRecoverableFailure { get; private set; }
    /// <summary>
    /// Records the installed patch revision at the moment this instance was constructed.
    /// </summary>
    public long FailureRevision { get; }

    public CombatEffectCatalog(GraphicsDevice graphicsDevice, string dataDirectory, MirProfile assetProfile)
    {
        FailureRevision = PatchClient.InstalledRevision;
        // The MagicEx file is resolved inside the library directory for the given data directory
        // and asset profile; the same path is passed to Demand on a recoverable failure.
        var library = Path.Combine(
            MapAssetPaths.GetLibraryDirectory(dataDirectory, assetProfile),
            MirImageLibraries.GetFileName(MirImageLibrary.MagicEx));
        try
        {
            // One open library serves every element and direction; the using declaration closes it
            // when the try block exits, whether loading succeeded or failed.
            using var source = RuntimeImageLibrary.Open(library);
            // Add throws on a duplicate key; an element's array is added only after all six of its
            // textures were created.
            foreach (var element in Enum.GetValues<CombatElement>())
                _animations.Add(element, Load(graphicsDevice, source, element));
            foreach (var direction in Enum.GetValues<MapDirection>())
                _attackAnimations.Add(direction, LoadAttack(graphicsDevice, source, direction));
        }
        catch (Exception exception) when (PresentationAssetRecovery.IsRecoverable(exception))
        {
            HasRecoverableFailure = true;
            // Releases whatever the loops had already added, so a partly built catalog keeps no
            // textures.
            Dispose();
            PresentationAssetRecovery.Demand(exception, library);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>Returns whether the monster-hit animation is still playing.</summary>
    public bool IsActive(MonsterHitEffectPresentation? presentation, long timestamp)
        => presentation is { } active
            && _animations.ContainsKey(active.Element)
            && GetFrame(active, timestamp) < FrameCount;

    /// <summary>Returns local overlay emission for one monster-hit animation.</summary>
    public bool TryGetLight(
        MonsterHitEffectPresentation? presentation,
        long timestamp,
        out float level,
        out Color colour)
    {
        // A null presentation, or an element with no loaded frames, yields no light, matching
        // IsActive.
        if (presentation is not { } active || !_animations.ContainsKey(active.Element))
        {
            level = 0;
            colour = default;
            return false;
        }

        // The centre animation and overlay light share the same 0-600ms lifetime.
        var elapsed = GetElapsedMilliseconds(active, timestamp);
        const double duration = FrameCount * FrameMilliseconds;
        // A timestamp before StartedAt gives a negative elapsed value, which passes this check and
        // produces a level below 10.
        if (elapsed >= duration)
        {
            level = 0;
            colour = default;
            return false;
        }

        // The level rises linearly from 10 toward 30; at 300ms it is 10 + 20 × 0.5 = 20.
        level = 10f + 20f * (float)(elapsed / duration);
        colour = GetElementLightColour(active.Element);
        return true;
    }

    /// <summary>Draws the six-frame immutable Mir effect over the target cell.</summary>
    public void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        PointF objectLocation,
        MonsterHitEffectPresentation? presentation,
        long timestamp)
    {
        if (presentation is not { } active) return;
        var frame = GetFrame(active, timestamp);
        // GetFrame returns FrameCount once 600ms have passed, so an expired presentation draws
        // nothing and frames[frame] is only reached with frame 0 to 5.
        if (frame >= FrameCount) return;
        if (!_animations.TryGetValue(active.Element, out var frames)) return;
        // The texture's X and Y are offsets added to the object location, and the frame is drawn
        // with additive blending.
        var texture = frames[frame];
        graphicsDevice.DrawWorldTexture(
            texture,
            new RectangleF(
                objectLocation.X + texture.X,
                objectLocation.Y + texture.Y,
                texture.Width,
                texture.Height),
            viewport,
            TextureBlend.Additive);
    }

    /// <summary>Draws the six-frame directional effect over the player's presented cell.</summary>
    public void DrawPlayerAttack(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        PointF objectLocation,
        PlayerObject player)
    {
        // This check requires the attacking action, a frame below FrameCount, a non-None element,
        // loaded frames for the direction and an appearance that allows the effect, so
        // frames[player.Frame] is only reached after it passes.
        if (!HasPlayerAttackEffect(player)) return;
        if (!_attackAnimations.TryGetValue(player.Direction, out var frames)) return;
        // player.Frame picks the texture directly, so the attack art advances with the player's
        // animation rather than with a timer.
        var texture = frames[player.Frame];
        // Unlike monster hits, the attack texture is tinted with the element's light colour.
        graphicsDevice.DrawWorldTexture(
            texture,
            new RectangleF(
                objectLocation.X + texture.X,
                objectLocation.Y + texture.Y,
                texture.Width,
                texture.Height),
            viewport,
            TextureBlend.Additive,
            colour: GetElementLightColour(player.AttackElement));
    }

    /// <summary>Returns the process-local active-lighting contribution.</summary>
    public bool TryGetPlayerAttackLight(PlayerObject player, out float level, out Color colour)
    {
        if (!HasPlayerAttackEffect(player))
        {
            level = 0;
            colour = default;
            return false;
        }

        // Player effect light starts at 10 and increases by 3 for each of the
        // six 100ms frames.
        level = 10f + 15f * player.Frame / 5f;
        // The colour comes from the same table as the DrawPlayerAttack tint; at the last frame, 5,
        // the level reaches 25.
        colour = GetElementLightColour(player.AttackElement);
        return true;
    }

    /// <summary>Returns whether the decoded local element permits effect art.</summary>
    public bool HasPlayerAttackEffect(PlayerObject player)
        => player.Action == MapObjectAction.Attacking
            && player.Frame < FrameCount
            && player.AttackElement != CombatElement.None
            && _attackAnimations.ContainsKey(player.Direction)
            && CharacterTextureCatalog.UsesElementalAttackEffect(player.Appearance);

    /// <summary>
    /// Clearing both dictionaries after disposing makes a second call harmless and leaves every
    /// query and draw method reporting no effect; the constructor also calls this on failure.
    /// </summary>
    public void Dispose()
    {
        foreach (var frames in _animations.Values)
            foreach (var frame in frames) frame.Dispose();
        _animations.Clear();
        foreach (var frames in _attackAnimations.Values)
            foreach (var frame in frames) frame.Dispose();
        _attackAnimations.Clear();
    }

    private static GraphicsTexture[] Load(
        GraphicsDevice graphicsDevice,
        RuntimeImageLibrary library,
        CombatElement element)
    {
        // Fire starts at 790, so images 790 to 795 become frames 0 to 5.
        var start = GetStartIndex(element);
        var frames = new GraphicsTexture[FrameCount];
        try
        {
            for (var i = 0; i < frames.Length; i++)
            {
                var imageIndex = start + i;
                // A missing image fails the whole load instead of being skipped, so no element
                // ends up with fewer than six frames.
                if (!library.TryRead(imageIndex, out var image))
                    throw new InvalidDataException($"Required {element} monster-hit image MagicEx/{imageIndex:D5} is missing.");
                frames[i] = graphicsDevice.CreateTexture(image);
            }

            return frames;
        }
        catch
        {
            // The array was never handed to a dictionary, so the textures created before the
            // failure are disposed here; unfilled slots are null and skipped.
            foreach (var frame in frames) frame?.Dispose();
            throw;
        }
    }

    private static GraphicsTexture[] LoadAttack(
        GraphicsDevice graphicsDevice,
        RuntimeImageLibrary library,
        MapDirection direction)
    {
        // Groups lie ten images apart by the direction's underlying value; direction value 3 reads
        // images 1120 to 1125.
        var start = 1090 + (byte)direction * 10;
        var frames = new GraphicsTexture[FrameCount];
        try
        {
            for (var i = 0; i < frames.Length; i++)
            {
                var imageIndex = start + i;
                if (!library.TryRead(imageIndex, out var image))
                    throw new InvalidDataException($"Required {direction} player-attack image MagicEx/{imageIndex:D5} is missing.");
                frames[i] = graphicsDevice.CreateTexture(image);
            }
            return frames;
        }
        catch
        {
            foreach (var frame in frames) frame?.Dispose();
            throw;
        }
    }

    private static int GetFrame(MonsterHitEffectPresentation presentation, long timestamp)
    {
        var elapsed = GetElapsedMilliseconds(presentation, timestamp);
        // Zero or negative elapsed time shows frame 0.
        if (elapsed <= 0) return 0;
        // Returning FrameCount marks the animation finished for IsActive and Draw.
        if (elapsed >= FrameCount * FrameMilliseconds) return FrameCount;
        // Integer truncation: 250ms gives frame 2 and 599ms gives frame 5.
        return (int)(elapsed / FrameMilliseconds);
    }

    /// <summary>
    /// StartedAt and timestamp must both be Stopwatch tick values; the result is negative when
    /// timestamp comes before StartedAt.
    /// </summary>
    private static double GetElapsedMilliseconds(
        MonsterHitEffectPresentation presentation,
        long timestamp)
        => Stopwatch.GetElapsedTime(presentation.StartedAt, timestamp).TotalMilliseconds;

    /// <summary>
    /// Channels are byte values scaled to 0..1 by dividing by 255; None maps to white, and an
    /// undefined element value throws ArgumentOutOfRangeException.
    /// </summary>
    internal static Color GetElementLightColour(CombatElement element) => element switch
    {
        CombatElement.None => new Color(1, 1, 1),
        CombatElement.Fire => new Color(1, 69 / 255f, 0),
        CombatElement.Ice => new Color(175 / 255f, 238 / 255f, 238 / 255f),
        CombatElement.Wind => new Color(135 / 255f, 206 / 255f, 250 / 255f),
        CombatElement.Lightning => new Color(32 / 255f, 178 / 255f, 170 / 255f),
        CombatElement.Holy => new Color(189 / 255f, 183 / 255f, 107 / 255f),
        CombatElement.Dark => new Color(139 / 255f, 69 / 255f, 19 / 255f),
        CombatElement.Phantom => new Color(128 / 255f, 0, 128 / 255f),
        _ => throw new ArgumentOutOfRangeException(nameof(element))
    };

    /// <summary>
    /// Returns the first image of each element's monster-hit group in the
    /// installed image pack: fire 790, ice 810, wind 830, lightning 850,
    /// holy 870, dark 890, phantom 910, and base 930.
    /// </summary>
    private static int GetStartIndex(CombatElement element) => element switch
    {
        CombatElement.None => 930,
        CombatElement.Fire => 790,
        CombatElement.Ice => 810,
        CombatElement.Wind => 830,
        CombatElement.Lightning => 850,
        CombatElement.Holy => 870,
        CombatElement.Dark => 890,
        CombatElement.Phantom => 910,
        _ => throw new ArgumentOutOfRangeException(nameof(element))
    };
}
