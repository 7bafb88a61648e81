/*
 * Schedules, draws and tears down magic effect animations, and fills the catalog's animation
 * tables from the Mir 2 and Mir 3 image libraries. Draw renders the active effects that are not
 * depth-sorted and drops finished projectiles; DrawWorldRow renders the depth-sorted ones one map
 * row at a time; DrawAttack overlays the player's own attack animation, timed from
 * _attackStartedAt. Loading opens libraries from the profile's library directory, builds
 * animations through Load or LoadSparse, then for Mir 3 replaces entries with copies carrying
 * light, blend, opacity and colour from the presentation data. Clear resets playback state only,
 * while Dispose calls Clear and then disposes textures and empties the loaded tables.
 */
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using System.Drawing;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>
    /// Attack queues one sweep at the cell returned by Move for three steps along the facing
    /// direction, starting 600 ms after timestamp; RangeAttack queues four spins anchored to the
    /// attacker; any other action throws, as does a missing animation.
    /// </summary>
    public void BeginFerociousIceTigerAttack(long attackerObjectId, Point attackerLocation, MapDirection direction, ObjectCombatAction action, long timestamp)
    {
        // The id is checked before either branch, so a non-positive id throws even for the sweep,
        // which does not use it.
        if (attackerObjectId <= 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(attackerObjectId));
        }

        if (action == ObjectCombatAction.Attack)
        {
            Animation sweep = _ferociousIceTigerSweep
                ?? throw new InvalidOperationException("Ferocious Ice Tiger sweep effect is unavailable.");
            // Location anchor with object id 0: the sweep is tied to the computed cell rather than
            // to the attacker, and its start is pushed 600 ms past timestamp.
            Add(sweep, EffectAnchor.Location, 0L, Move(attackerLocation, direction, 3), default, timestamp + ToStopwatchTicks(600));
            return;
        }

        if (action != ObjectCombatAction.RangeAttack)
        {
            throw new ArgumentOutOfRangeException(nameof(action));
        }

        Animation spin = _ferociousIceTigerSpin
            ?? throw new InvalidOperationException("Ferocious Ice Tiger spin effect is unavailable.");
        // Delays of 0, 150, 300 and 450 ms give four overlapping copies of the spin, each
        // following the attacker by its object id.
        for (int delay = 0; delay <= 450; delay += 150)
        {
            Add(spin, EffectAnchor.Object, attackerObjectId, attackerLocation, default, timestamp + ToStopwatchTicks(delay));
        }
    }

    public void DrawAttack(GraphicsDevice graphicsDevice, UiViewport viewport, PointF userLocation, PlayerObject player, long timestamp)
    {
        // Drawn only while the player is attacking with the magic last recorded in _attackMagic
        // and an animation exists for that magic and facing; RagingWheelCharge is never drawn here
        // even when it matches.
        if (player.Action != MapObjectAction.Attacking
            || player.PresentedMagic == MagicType.RagingWheelCharge
            || player.PresentedMagic != _attackMagic
            || !_attackAnimations.TryGetValue((player.PresentedMagic, player.Direction), out Animation animation))
        {
            return;
        }

        long startedAt = _attackStartedAt;
        // CounterAttack plays in two phases: from 300 ms after the attack starts the secondary
        // animation replaces the first, and its start moves forward 300 ms so it begins at its own
        // first frame; without a secondary entry the first keeps playing.
        if (player.PresentedMagic == MagicType.CounterAttack
            && timestamp >= _attackStartedAt + ToStopwatchTicks(300)
            && _secondaryAttackAnimations.TryGetValue((player.PresentedMagic, player.Direction), out Animation secondary))
        {
            animation = secondary;
            startedAt += ToStopwatchTicks(300);
        }

        // Plays once over the animation's own duration, with no looping.
        DrawAnimation(graphicsDevice, viewport, userLocation, animation, startedAt, timestamp, animation.DurationMilliseconds, false);
    }

    public void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        UserObject user,
        IReadOnlyList<MapObject> objects,
        Func<MapObject, PointF> getObjectLocation,
        Func<Point, PointF> getCellLocation,
        long timestamp)
    {
        // Allocated only when something finishes, and removal waits until after the loop so the
        // collection is not changed while it is being enumerated.
        List<ActiveEffect>? finished = null;
        foreach (ActiveEffect effect in _activeEffects)
        {
            // Depth-sorted effects belong to DrawWorldRow, and effects scheduled in the future,
            // such as the delayed tiger spins, are not drawn yet.
            if (IsDepthSortedWorldEffect(effect) || timestamp < effect.StartedAt)
            {
                continue;
            }

            PointF location = GetEffectLocation(effect, user, objects, getObjectLocation, getCellLocation, timestamp);
            // Only projectile-continuation effects are removed here, and only when their playback
            // time has passed and they are off screen; a 500 ms projectile still visible at 600 ms
            // keeps being drawn, and effects without ContinueProjectile are never removed by this
            // method.
            if (effect.ContinueProjectile
                && timestamp >= effect.StartedAt + ToStopwatchTicks(effect.PlaybackDurationMilliseconds)
                && !IsAnimationVisible(effect.Animation, location, viewport))
            {
                finished ??= new List<ActiveEffect>();
                finished.Add(effect);
            }
            else
            {
                DrawAnimation(graphicsDevice, viewport, location, effect.Animation, effect.StartedAt, timestamp, effect.PlaybackDurationMilliseconds, effect.Loop);
            }
        }

        if (finished != null)
        {
            foreach (ActiveEffect effect in finished)
            {
                _activeEffects.Remove(effect);
            }
        }
    }

    /// <summary>
    /// Draws only depth-sorted effects whose target cell lies on the given row, so a caller drawing
    /// rows in order can layer them between the rows' world objects; nothing is removed here.
    /// </summary>
    public void DrawWorldRow(GraphicsDevice graphicsDevice, UiViewport viewport, int row, Func<Point, PointF> getCellLocation, long timestamp)
    {
        foreach (ActiveEffect effect in _activeEffects)
        {
            if (!IsDepthSortedWorldEffect(effect) || effect.TargetLocation.Y != row || timestamp < effect.StartedAt)
            {
                continue;
            }

            // Projectiles get their position from GetProjectileLocation, seeded with the target
            // cell's screen position; other effects sit on the target cell.
            PointF location = effect.Anchor == EffectAnchor.Projectile
                ? GetProjectileLocation(effect, getCellLocation(effect.TargetLocation), getCellLocation, timestamp)
                : getCellLocation(effect.TargetLocation);
            DrawAnimation(graphicsDevice, viewport, location, effect.Animation, effect.StartedAt, timestamp, effect.PlaybackDurationMilliseconds, effect.Loop);
        }
    }

    /// <summary>
    /// Empties active effects, pending queues and attack prediction state but keeps every loaded
    /// animation table, so drawing can resume after new effects are added.
    /// </summary>
    public void Clear()
    {
        _miningRubble.Clear();
        _activeEffects.Clear();
        _pendingMir3MeteorTargets.Clear();
        _pendingAudio.Clear();
        _loopPlaybackStarts.Clear();
        _dragonRepulseFields.Clear();
        // Attack magic and start time are reset together because DrawAttack reads both to select
        // and time the attack animation.
        _attackMagic = default;
        _attackStartedAt = 0L;
        _predictedAttackEffect = null;
        _predictedAttackSecondaryCue = null;
        _lastMir3MeteorTravelAt = 0L;
    }

    /// <summary>
    /// Clear runs first so transient state is gone before the texture store is disposed; the lookup
    /// tables are then emptied and the single cached animations set to null.
    /// </summary>
    public void Dispose()
    {
        Clear();
        _textures.Dispose();
        _attackAnimations.Clear();
        _secondaryAttackAnimations.Clear();
        _selfAnimations.Clear();
        _secondarySelfAnimations.Clear();
        _targetAnimations.Clear();
        _bladeAvalancheAnimations.Clear();
        _effects.Clear();
        _variantEffects.Clear();
        _secondaryEffects.Clear();
        _projectiles.Clear();
        _projectiles16.Clear();
        _frostTigerProjectiles.Clear();
        _mir2MonsterProjectiles.Clear();
        _mir2ProjectileBanks.Clear();
        _mir2ProjectileDirectionCounts.Clear();
        _mir2MonsterDirectionalEffects.Clear();
        _mir2MonsterEffects.Clear();
        _mir2MonsterMagicEffects.Clear();
        _monsterProjectiles.Clear();
        _monsterProjectileDirectionCounts.Clear();
        _monsterSelfEffects.Clear();
        _monsterDirectionalSelfEffects.Clear();
        _monsterDirectionalCastSelfEffects.Clear();
        _monsterCastSelfEffects.Clear();
        _monsterTargetEffects.Clear();
        _monsterImpactEffects.Clear();
        _monsterAppearGroundEffects.Clear();
        _mir2AppearGroundEffects.Clear();
        _directionalEffects.Clear();
        _lineEffects.Clear();
        _randomWorldAnimations.Clear();
        _activeEffects.Clear();
        _pendingMir3MeteorTargets.Clear();
        _pendingAudio.Clear();
        _predictedAttackEffect = null;
        _predictedAttackSecondaryCue = null;
        _loopPlaybackStarts.Clear();
        _dragonRepulseFields.Clear();
        _entrapmentImpact = null;
        _hellFireEffect = null;
        _dragonRepulseGround = null;
        _dragonRepulseSpike = null;
        _dragonRepulseSpikeBackground = null;
        _frostTigerImpact = null;
        _redFoxTeleportOut = null;
        _redFoxTeleportIn = null;
        _archLichRangeCasts = null;
        _archLichRangeProjectiles = null;
        _archLichSummons = null;
        _werewolfFrozenEarthCast = null;
        _werewolfFrozenEarth = null;
        _werewolfFrozenEarthFloor = null;
        _ferociousIceTigerSweep = null;
        _ferociousIceTigerSpin = null;
    }

    /// <summary>
    /// Maps the library enum to its file name, joins it to the directory and makes the path
    /// absolute before constructing the library.
    /// </summary>
    private static EffectImageLibrary OpenLibrary(string directory, MirImageLibrary file)
    {
        return new EffectImageLibrary(Path.GetFullPath(Path.Combine(directory, MirImageLibraries.GetFileName(file))));
    }

    private void LoadMir2Presentation(GraphicsDevice graphicsDevice, string dataDirectory)
    {
        // Magic, Magic2 and Magic3 are opened once here and shared by several loaders; the
        // remaining libraries are opened inline and passed only to the world effect loader.
        string directory = MapAssetPaths.GetLibraryDirectory(dataDirectory, MirProfile.Mir2);
        EffectImageLibrary magic = OpenLibrary(directory, MirImageLibrary.Magic);
        EffectImageLibrary magic2 = OpenLibrary(directory, MirImageLibrary.Magic2);
        EffectImageLibrary magic3 = OpenLibrary(directory, MirImageLibrary.Magic3);
        LoadMir2PlayerAttackEffects(graphicsDevice, magic, magic2, magic3);
        LoadMir2WorldEffects(
            graphicsDevice,
            magic,
            magic2,
            OpenLibrary(directory, MirImageLibrary.Prguse2),
            OpenLibrary(directory, MirImageLibrary.Effect),
            OpenLibrary(directory, MirImageLibrary.Tiles),
            OpenLibrary(directory, MirImageLibrary.SmTiles),
            OpenLibrary(directory, MirImageLibrary.Objects),
            OpenLibrary(directory, MirImageLibrary.Dragon),
            OpenLibrary(directory, MirImageLibrary.Mon1),
            OpenLibrary(directory, MirImageLibrary.Mon3),
            OpenLibrary(directory, MirImageLibrary.Mon4),
            OpenLibrary(directory, MirImageLibrary.Mon8),
            OpenLibrary(directory, MirImageLibrary.Mon10),
            OpenLibrary(directory, MirImageLibrary.Mon11),
            OpenLibrary(directory, MirImageLibrary.Mon12),
            OpenLibrary(directory, MirImageLibrary.Mon13),
            OpenLibrary(directory, MirImageLibrary.Mon14));
        LoadWarrior(graphicsDevice, magic, magic2);
        LoadWizard(graphicsDevice, magic, magic2, magic3);
        LoadTaoist(graphicsDevice, magic, magic2, magic3);
        LoadAssassin(graphicsDevice, magic, magic2);
        // Called after all Mir 2 loaders have filled their tables.
        ApplyMir2MagicLights();
    }

    private void LoadMir3Presentation(GraphicsDevice graphicsDevice, string dataDirectory)
    {
        string directory = MapAssetPaths.GetLibraryDirectory(dataDirectory, MirProfile.Mir3);
        // The four main magic libraries go through the constructor and the monster and MagicEx4
        // libraries through the initializer, all before any loader runs.
        Mir3ImageLibraries libraries = new Mir3ImageLibraries(
            OpenLibrary(directory, MirImageLibrary.Magic),
            OpenLibrary(directory, MirImageLibrary.MagicEx),
            OpenLibrary(directory, MirImageLibrary.MagicEx2),
            OpenLibrary(directory, MirImageLibrary.MagicEx3))
        {
            MonMagic = OpenLibrary(directory, MirImageLibrary.MonMagic),
            MonMagicEx = OpenLibrary(directory, MirImageLibrary.MonMagicEx),
            MonMagicEx2 = OpenLibrary(directory, MirImageLibrary.MonMagicEx2),
            MonMagicEx3 = OpenLibrary(directory, MirImageLibrary.MonMagicEx3),
            MonMagicEx4 = OpenLibrary(directory, MirImageLibrary.MonMagicEx4),
            MonMagicEx5 = OpenLibrary(directory, MirImageLibrary.MonMagicEx5),
            MonMagicEx8 = OpenLibrary(directory, MirImageLibrary.MonMagicEx8),
            MagicEx4 = OpenLibrary(directory, MirImageLibrary.MagicEx4)
        };
        LoadMir3WorldEffects(graphicsDevice, libraries);
        LoadMir3PlayerAttackEffects(graphicsDevice, libraries);
        // MonMagicEx2 and MonMagicEx3 are passed both inside libraries and separately, while
        // MonMagicEx7 and MonMagicEx13 are opened only for this call.
        RegisterMir3MonsterEffects(
            graphicsDevice,
            libraries,
            libraries.MonMagicEx2,
            libraries.MonMagicEx3,
            OpenLibrary(directory, MirImageLibrary.MonMagicEx7),
            OpenLibrary(directory, MirImageLibrary.MonMagicEx13));
        LoadMir3Warrior(graphicsDevice, libraries);
        LoadMir3Wizard(graphicsDevice, libraries);
        LoadMir3Taoist(graphicsDevice, libraries);
        LoadMir3Assassin(graphicsDevice, libraries);
    }

    /// <summary>
    /// Looks up the presentation definition for the section and effect id, picks the library by its
    /// image file number, loads its frame range and duration sparsely or densely, then returns a
    /// copy carrying the definition's light, blend, opacity and colour.
    /// </summary>
    private Animation LoadMir3(GraphicsDevice graphicsDevice, Mir3ImageLibraries libraries, Mir3MagicPresentationSection section, int effectId, bool sparse = false)
    {
        Mir3MagicPresentationDefinition definition = Mir3MagicPresentationData.Get(section, effectId);
        (EffectImageLibrary library, string libraryName) = libraries.Get(definition.ImageFileNumber);
        return ApplyMir3Presentation(sparse
            ? LoadSparse(graphicsDevice, library, libraryName, definition.StartFrame, definition.FrameCount, definition.DurationMilliseconds)
            : Load(graphicsDevice, library, libraryName, definition.StartFrame, definition.FrameCount, definition.DurationMilliseconds, false), definition);
    }

    /// <summary>
    /// Loads one frame run per direction, spaced stride frames apart (10 by default), then rewrites
    /// every _attackAnimations entry keyed by this magic with the definition's presentation.
    /// </summary>
    private void LoadMir3DirectionalAttack(
        GraphicsDevice graphicsDevice,
        Mir3ImageLibraries libraries,
        MagicType magic,
        Mir3MagicPresentationSection section,
        int effectId,
        int stride = 10,
        bool sparse = false)
    {
        Mir3MagicPresentationDefinition definition = Mir3MagicPresentationData.Get(section, effectId);
        (EffectImageLibrary library, string libraryName) = libraries.Get(definition.ImageFileNumber);
        if (sparse)
        {
            LoadDirectionalAttackSparse(graphicsDevice, library, libraryName, magic, definition.StartFrame, stride, definition.FrameCount, definition.DurationMilliseconds);
        }
        else
        {
            LoadDirectionalAttack(graphicsDevice, library, libraryName, magic, definition.StartFrame, stride, definition.FrameCount, definition.DurationMilliseconds);
        }

        ApplyMir3Presentation(_attackAnimations, magic, definition);
    }

    /// <summary>
    /// The direction type picks the loader: MapDirection keys go to LoadDirectionalWizard and int
    /// keys to LoadDirectionalProjectile16; any other type throws before anything is loaded.
    /// </summary>
    private void LoadMir3Directional<TDirection>(
        GraphicsDevice graphicsDevice,
        Mir3ImageLibraries libraries,
        MagicType magic,
        Mir3MagicPresentationSection section,
        int effectId,
        int stride,
        Dictionary<(MagicType, TDirection), Animation> animations)
    {
        Mir3MagicPresentationDefinition definition = Mir3MagicPresentationData.Get(section, effectId);
        (EffectImageLibrary library, string libraryName) = libraries.Get(definition.ImageFileNumber);
        if (typeof(TDirection) == typeof(MapDirection))
        {
            // The cast through object hands the same dictionary instance to the loader, so the
            // entries it adds are the ones rewritten below.
            LoadDirectionalWizard(graphicsDevice, library, libraryName, magic, definition.StartFrame, stride, definition.FrameCount, definition.DurationMilliseconds,
                (Dictionary<(MagicType, MapDirection), Animation>)(object)animations);
        }
        else if (typeof(TDirection) == typeof(int))
        {
            LoadDirectionalProjectile16(graphicsDevice, library, libraryName, magic, definition.StartFrame, stride, definition.FrameCount, definition.DurationMilliseconds,
                (Dictionary<(MagicType, int), Animation>)(object)animations);
        }
        else
        {
            // Reached only when TDirection is neither MapDirection nor int.
            throw new NotSupportedException("Unsupported Mir 3 direction type " + typeof(TDirection).Name + ".");
        }

        ApplyMir3Presentation(animations, magic, definition);
    }

    /// <summary>
    /// Keys for this magic are copied to an array first so the loop walks a fixed snapshot while
    /// their values are replaced; entries for other magics are left alone, and nothing happens if
    /// no key matches.
    /// </summary>
    private static void ApplyMir3Presentation<TDirection>(Dictionary<(MagicType, TDirection), Animation> animations, MagicType magic, Mir3MagicPresentationDefinition definition)
    {
        foreach ((MagicType, TDirection) entry in animations.Keys.Where(key => key.Item1 == magic).ToArray())
        {
            animations[entry] = ApplyMir3Presentation(animations[entry], definition);
        }
    }

    private static Animation ApplyMir3Presentation(Animation animation, Mir3MagicPresentationDefinition definition)
    {
        // A light is built only when either size is non-zero; otherwise null is assigned, which
        // also removes any light the loaded animation had.
        AnimationLight? light = definition.SmallLightSize != 0 || definition.LargeLightSize != 0
            ? new AnimationLight(definition.SmallLightSize, definition.LargeLightSize, definition.SmallLightColour, definition.LargeLightColour)
            : null;
        // Returns a modified copy; blend and opacity come from the presentation rules and colour
        // straight from the definition, overwriting what the loader set.
        return animation with
        {
            Light = light,
            Blend = Mir3MagicPresentationRules.GetBlend(definition),
            Opacity = Mir3MagicPresentationRules.GetOpacity(definition),
            Colour = definition.EffectColour
        };
    }

    /// <summary>
    /// Only alpha-blended animations switch to additive; every other blend mode is returned
    /// unchanged.
    /// </summary>
    private static Animation PromoteAlphaToAdditive(Animation animation)
    {
        if (animation.Blend != TextureBlend.Alpha)
        {
            return animation;
        }

        return animation with { Blend = TextureBlend.Additive };
    }

    private void LoadZirconMonsterProjectile(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary library,
        string libraryName,
        Mir3MonsterImage image,
        int startIndex,
        int frameCount,
        int directionCount,
        int directionStride,
        TextureBlend blend = TextureBlend.Alpha,
        float opacity = 1f,
        AnimationLight? light = null,
        Color4? colour = null)
    {
        // The direction count is stored under the image beside the per-direction entries keyed
        // (image, 0) through (image, directionCount - 1).
        _monsterProjectileDirectionCounts.Add(image, directionCount);
        for (int direction = 0; direction < directionCount; direction++)
        {
            // Each direction starts directionStride frames after the previous one at 100 ms per
            // frame: start 200, stride 10 and 8 directions use frame starts 200, 210 and so on to
            // 270, and 6 frames last 600 ms.
            _monsterProjectiles.Add((image, direction), Load(graphicsDevice, library, libraryName, startIndex + direction * directionStride, frameCount, frameCount * 100, false) with
            {
                Blend = blend,
                Opacity = opacity,
                Light = light,
                Colour = colour
            });
        }
    }

    /// <summary>
    /// Uses the same stride and 100 ms per frame arithmetic as the projectile loader but returns an
    /// array indexed by direction instead of registering it, and the caller must supply blend and
    /// opacity.
    /// </summary>
    private Animation[] LoadZirconDirectionalEffect(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary library,
        string libraryName,
        int startIndex,
        int frameCount,
        int directionCount,
        int directionStride,
        TextureBlend blend,
        float opacity,
        AnimationLight? light = null,
        Color4? colour = null)
    {
        return Enumerable.Range(0, directionCount).Select(direction =>
            Load(graphicsDevice, library, libraryName, startIndex + direction * directionStride, frameCount, frameCount * 100, false) with
            {
                Blend = blend,
                Opacity = opacity,
                Light = light,
                Colour = colour
            }).ToArray();
    }

    /// <summary>
    /// The cast flag selects which self-effect table receives the entries, one per MapDirection
    /// value, each forced to scaled additive blending at BlendOpacity.
    /// </summary>
    private void LoadZirconMonsterSelfDirectional(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary library,
        string libraryName,
        Mir3MonsterImage image,
        int startIndex,
        int frameCount,
        int directionStride,
        int frameMilliseconds,
        AnimationLight? light = null,
        Color4? colour = null,
        bool cast = false,
        bool sparse = false)
    {
        var animations = cast ? _monsterDirectionalCastSelfEffects : _monsterDirectionalSelfEffects;
        foreach (MapDirection direction in Enum.GetValues<MapDirection>())
        {
            // The direction's underlying value picks its frame run: a direction with value 3,
            // stride 20 and start 500 begins at frame 560, and 10 frames at 80 ms last 800 ms.
            animations.Add((image, direction), (sparse
                ? LoadSparse(graphicsDevice, library, libraryName, startIndex + (byte)direction * directionStride, frameCount, frameCount * frameMilliseconds)
                : Load(graphicsDevice, library, libraryName, startIndex + (byte)direction * directionStride, frameCount, frameCount * frameMilliseconds, false)) with
            {
                Blend = TextureBlend.ScaledAdditive,
                Opacity = BlendOpacity,
                Light = light,
                Colour = colour
            });
        }
    }

    /// <summary>
    /// Builds one non-directional animation lasting frameCount times frameMilliseconds, so 8 frames
    /// at 120 ms last 960 ms; it defaults to scaled additive at BlendOpacity unless the caller
    /// overrides them.
    /// </summary>
    private Animation LoadZirconMonsterEffect(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary library,
        string libraryName,
        int startIndex,
        int frameCount,
        int frameMilliseconds,
        AnimationLight? light = null,
        Color4? colour = null,
        TextureBlend blend = TextureBlend.ScaledAdditive,
        float opacity = BlendOpacity,
        bool sparse = false)
    {
        return (sparse
            ? LoadSparse(graphicsDevice, library, libraryName, startIndex, frameCount, frameCount * frameMilliseconds)
            : Load(graphicsDevice, library, libraryName, startIndex, frameCount, frameCount * frameMilliseconds, false)) with
        {
            Blend = blend,
            Opacity = opacity,
            Light = light,
            Colour = colour
        };
    }
}
