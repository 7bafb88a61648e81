/*
 * Schedules and draws timed spell visuals and sounds for the magic effect catalog. The Begin
 * methods look up preloaded animations keyed by magic type, direction or role, and pass them to
 * Add. Add appends ActiveEffect records with start and end stopwatch timestamps to the shared
 * _activeEffects list. Impacts and audio cues are timed at release plus a computed travel time.
 * The Load helpers fill those lookup dictionaries with one animation per direction. At draw time
 * GetEffectLocation turns an effect's anchor into a screen point and DrawAnimation picks the frame
 * from elapsed time; sounds due later wait in _pendingAudio, and _suppressAudio blocks both
 * immediate and queued sounds.
 */
using System.Drawing;
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>
    /// Uses one of 16 projectile directions and 48 ms per cell of Chebyshev distance. For user
    /// (10,10) and target (13,15) the distance is 5, so travel is 240 ms and the impact starts 240
    /// ms after release. If either animation is missing, nothing is scheduled and no sound plays; a
    /// zero distance still gets a 1 ms flight.
    /// </summary>
    private void BeginMir3MeteorProjectile(long targetObjectId, Point targetLocation, Point userLocation, long releaseAt)
    {
        var directionIndex = GetProjectileDirection16(userLocation, targetLocation);
        if (!_projectiles16.TryGetValue((MagicType.MeteorStrike, directionIndex), out var projectile) || !_effects.TryGetValue((MagicType.MeteorStrike, EffectRole.Target), out var impact)) { return; }
        var distance = Math.Max(Math.Abs(targetLocation.X - userLocation.X), Math.Abs(targetLocation.Y - userLocation.Y));
        var travel = Math.Max(1, distance * 48);
        Add(projectile, EffectAnchor.Projectile, targetObjectId, targetLocation, userLocation, releaseAt, travel);
        var impactAt = releaseAt + ToStopwatchTicks(travel);
        Add(impact, EffectAnchor.Object, targetObjectId, targetLocation, new(), impactAt);
        // The travel sound is throttled: it plays only for the first meteor or when more than 100
        // ms separate two releases. A volley therefore makes one travel cue, while every meteor
        // still gets its own impact cue.
        if (_lastMir3MeteorTravelAt == 0 || releaseAt - _lastMir3MeteorTravelAt > ToStopwatchTicks(100)) { PlayCue(MagicType.MeteorStrike, MagicAudioCue.Travel, releaseAt); _lastMir3MeteorTravelAt = releaseAt; }
        PlayCue(MagicType.MeteorStrike, MagicAudioCue.Impact, impactAt);
    }

    /// <summary>
    /// Yields 8 cells along the direction, starting one step from origin. With greater set, it also
    /// yields the two neighbouring directions (shift -1 and +1), giving 24 cells in three rays. The
    /// cells are not clipped to any map bounds.
    /// </summary>
    private static IEnumerable<Point> GetDirectionalLocations(Point origin, MapDirection direction, bool greater)
    {
        int start = greater ? -1 : 0, end = greater ? 1 : 0;
        for (var shift = start; shift <= end; shift++)
        {
            var current = RotateDirection(direction, shift);
            var forward = MovementRules.GetOffset(current);
            for (var distance = 1; distance <= 8; distance++) { yield return new(origin.X + forward.X * distance, origin.Y + forward.Y * distance); }
        }
    }

    /// <summary>
    /// Steps distance cells along the direction's unit offset. Zero returns origin and a negative
    /// distance walks backwards.
    /// </summary>
    private static Point Move(Point origin, MapDirection direction, int distance)
    {
        var offset = MovementRules.GetOffset(direction);
        return new(origin.X + offset.X * distance, origin.Y + offset.Y * distance);
    }

    /// <summary>
    /// Wraps around the eight directions: direction 7 with amount 1 gives (7+1+8)%8 = 0. The +8
    /// keeps the sum non-negative only for amounts of -8 or more.
    /// </summary>
    private static MapDirection RotateDirection(MapDirection direction, int amount) => (MapDirection)(((byte)direction + amount + 8) % 8);

    /// <summary>
    /// The self animation starts at the cast timestamp, while projectiles and impacts are timed
    /// from releaseAt. SwiftWind and StormEscape show only the self animation.
    /// </summary>
    private void BeginTaoistCast(MagicType magic, long targetObjectId, Point targetLocation, MapDirection direction, Point userLocation, long timestamp, long releaseAt)
    {
        if (_selfAnimations.TryGetValue(magic, out var self)) { Add(self, EffectAnchor.User, 0, new(), new(), timestamp); }
        if (magic is MagicType.SwiftWind or MagicType.StormEscape) { return; }
        var distance = Math.Max(Math.Abs(targetLocation.X - userLocation.X), Math.Abs(targetLocation.Y - userLocation.Y));
        // Projectile path: the animation is looped for the flight time and drawn moving from the
        // user cell to the target.
        if (_projectiles.TryGetValue((magic, direction), out var projectile))
        {
            var travelMilliseconds = Math.Max(1, distance * LeftGuardFireBallPerCellMilliseconds);
            var groundImpact = IsTaoistGroundImpact(magic);
            // Ground-impact charms drop the object id, so they aim at the cell. Because
            // stopAtTarget is set for them, they halt there. Without an object target, other
            // projectiles keep flying past the target cell, because Add gives them no end time.
            var continuousTargetObjectId = groundImpact ? 0 : targetObjectId;
            Add(projectile, EffectAnchor.Projectile, continuousTargetObjectId, targetLocation, userLocation, releaseAt, travelMilliseconds, true, groundImpact, false);
            // An impact is shown only when something was hit, meaning an object or, for charms,
            // the ground. Inside this branch an object id of 0 implies a ground impact, so the
            // effect anchors to the cell.
            if ((targetObjectId > 0 || groundImpact) && _effects.TryGetValue((magic, EffectRole.Target), out var impact))
            {
                Add(impact, groundImpact || targetObjectId == 0 ? EffectAnchor.Location : EffectAnchor.Object, continuousTargetObjectId, targetLocation, new(), releaseAt + ToStopwatchTicks(travelMilliseconds));
            }
            PlayCue(magic, MagicAudioCue.Travel, releaseAt);
            if (targetObjectId > 0 || groundImpact) { PlayCue(magic, MagicAudioCue.Impact, releaseAt + ToStopwatchTicks(travelMilliseconds)); }
            return;
        }
        // Spells without a projectile use a fixed delay from the cast timestamp. FireBall also
        // adds per-cell travel; for example, 3 cells add three times
        // LeftGuardFireBallPerCellMilliseconds to the 500 ms base.
        var targetDelayMilliseconds = magic switch { MagicType.FireWall or MagicType.FlameDisruptor => 400, MagicType.Lightning or MagicType.ThunderStrike => 500, MagicType.FireBall => 500 + distance * LeftGuardFireBallPerCellMilliseconds, MagicType.FireStorm => 1400, _ => 0 };
        var targetTime = Later(timestamp, targetDelayMilliseconds, releaseAt);
        if (_effects.TryGetValue((magic, EffectRole.Target), out var target)) { Add(target, targetObjectId > 0 ? EffectAnchor.Object : EffectAnchor.Location, targetObjectId, targetLocation, new(), targetTime); }
        // The impact sound is scheduled even when no target animation exists.
        PlayCue(magic, MagicAudioCue.Impact, targetTime);
    }

    /// <summary>
    /// Both the self and the direction-specific animations are anchored on the user at cast time;
    /// no sound or target effect is scheduled here.
    /// </summary>
    private void BeginAssassinCast(MagicType magic, MapDirection direction, long timestamp)
    {
        if (_selfAnimations.TryGetValue(magic, out var self)) { Add(self, EffectAnchor.User, 0, new(), new(), timestamp); }
        if (_directionalEffects.TryGetValue((magic, direction), out var directional)) { Add(directional, EffectAnchor.User, 0, new(), new(), timestamp); }
    }

    private void BeginMir3WarriorCast(MagicType magic, MapDirection direction, long timestamp)
    {
        if (_selfAnimations.TryGetValue(magic, out var self)) { Add(self, EffectAnchor.User, 0, new(), new(), timestamp); }
        if (_directionalEffects.TryGetValue((magic, direction), out var directional)) { Add(directional, EffectAnchor.User, 0, new(), new(), timestamp); }
    }

    /// <summary>
    /// Up to three user-anchored animations start at the cast time. Only MirFlameShield goes on to
    /// the target effects.
    /// </summary>
    private void BeginMir3AssassinCast(MagicType magic, long targetObjectId, Point targetLocation, MapDirection direction, long timestamp, long releaseAt)
    {
        if (_selfAnimations.TryGetValue(magic, out var self)) { Add(self, EffectAnchor.User, 0, new(), new(), timestamp); }
        if (_secondarySelfAnimations.TryGetValue(magic, out var secondarySelf)) { Add(secondarySelf, EffectAnchor.User, 0, new(), new(), timestamp); }
        if (_directionalEffects.TryGetValue((magic, direction), out var directional)) { Add(directional, EffectAnchor.User, 0, new(), new(), timestamp); }
        if (magic != MagicType.MirFlameShield) { return; }
        var physical = releaseAt;
        // These indexers throw KeyNotFoundException unless both target animations were loaded for
        // MirFlameShield.
        var effect = _effects[(magic, EffectRole.Target)];
        var secondaryEffect = _secondaryEffects[(magic, EffectRole.Target)];
        // The lifetime is the longer of the two one-shot animations. Looped playback for this
        // spell and target is held back until both have finished.
        var effectLifetime = ToStopwatchTicks(Math.Max(effect.DurationMilliseconds, secondaryEffect.DurationMilliseconds));
        // The key uses an empty location when an object is targeted, so looped effects are matched
        // by object id alone.
        DelayLoopPlayback(new(magic, targetObjectId, targetObjectId > 0 ? new() : targetLocation), physical + effectLifetime);
        Add(effect, EffectAnchor.Object, targetObjectId, targetLocation, new(), physical);
        Add(secondaryEffect, EffectAnchor.Object, targetObjectId, targetLocation, new(), physical);
    }

    private void AddEffectTarget(MagicType magic, long targetObjectId, Point targetLocation, long timestamp)
    {
        if (_effects.TryGetValue((magic, EffectRole.Target), out var target)) { Add(target, EffectAnchor.Object, targetObjectId, targetLocation, new(), timestamp); }
    }

    /// <summary>
    /// A missing cue for this magic is silently skipped.
    /// </summary>
    private void PlayCue(MagicType magic, MagicAudioCue cue, long dueAt)
    {
        if (!_audio.TryGet(magic, cue, out var audio)) { return; }
        PlayAudio(audio, dueAt);
    }

    private void PlayAudio(RuntimeAudio audio, long dueAt)
    {
        // Timestamps are Stopwatch ticks. A due time at or before now plays immediately; anything
        // later is queued.
        if (dueAt <= Stopwatch.GetTimestamp()) { PlaySound(audio); return; }
        QueueAudio(audio, dueAt);
    }

    private void PlaySound(RuntimeAudio audio) { if (!_suppressAudio) { _playSound.Invoke(audio); } }
    private void QueueAudio(RuntimeAudio audio, long dueAt) { if (!_suppressAudio) { _pendingAudio.Add(new(audio, dueAt)); } }

    /// <summary>
    /// The library stores only directions 0 to 4. Directions 5 to 7 reuse 3 to 1 with horizontal
    /// mirroring, so direction 6 loads block 2 mirrored. Dictionary.Add throws if this magic was
    /// already loaded into the target.
    /// </summary>
    private void LoadDirectionalFiveWay(GraphicsDevice graphicsDevice, EffectImageLibrary library, string libraryName, MagicType magic, int start, int directionStride, int frameCount, int durationMilliseconds, Dictionary<(MagicType, MapDirection), Animation> target)
    {
        foreach (var direction in Enum.GetValues<MapDirection>())
        {
            var serverDirection = (int)direction;
            var mirror = serverDirection > 4;
            var libraryDirection = mirror ? 8 - serverDirection : serverDirection;
            target.Add((magic, direction), Load(graphicsDevice, library, libraryName, start + (libraryDirection * directionStride), frameCount, durationMilliseconds, mirror));
        }
    }

    /// <summary>
    /// One block per direction at start + direction × stride, stored in _attackAnimations; loading
    /// the same magic twice throws.
    /// </summary>
    private void LoadDirectionalAttack(GraphicsDevice graphicsDevice, EffectImageLibrary library, string libraryName, MagicType magic, int start, int directionStride, int frameCount, int durationMilliseconds)
    {
        foreach (var direction in Enum.GetValues<MapDirection>()) { _attackAnimations.Add((magic, direction), Load(graphicsDevice, library, libraryName, start + (int)direction * directionStride, frameCount, durationMilliseconds)); }
    }

    /// <summary>
    /// Same layout as LoadDirectionalAttack, but the frame source is created with its extra true
    /// flag.
    /// </summary>
    private void LoadDirectionalAttackSparse(GraphicsDevice graphicsDevice, EffectImageLibrary library, string libraryName, MagicType magic, int start, int directionStride, int frameCount, int durationMilliseconds)
    {
        foreach (var direction in Enum.GetValues<MapDirection>()) { _attackAnimations.Add((magic, direction), LoadSparse(graphicsDevice, library, libraryName, start + (int)direction * directionStride, frameCount, durationMilliseconds)); }
    }

    private void LoadDirectionalWizard(GraphicsDevice graphicsDevice, EffectImageLibrary library, string libraryName, MagicType magic, int start, int directionStride, int frameCount, int durationMilliseconds, Dictionary<(MagicType, MapDirection), Animation> target)
    {
        foreach (var direction in Enum.GetValues<MapDirection>()) { target.Add((magic, direction), Load(graphicsDevice, library, libraryName, start + (int)direction * directionStride, frameCount, durationMilliseconds)); }
    }

    /// <summary>
    /// Sixteen directional blocks: with start 100 and stride 10, direction 3 reads frames from 130.
    /// </summary>
    private void LoadDirectionalProjectile16(GraphicsDevice graphicsDevice, EffectImageLibrary library, string libraryName, MagicType magic, int start, int directionStride, int frameCount, int durationMilliseconds, Dictionary<(MagicType, int), Animation> target)
    {
        for (var direction = 0; direction < 16; direction++) { target.Add((magic, direction), Load(graphicsDevice, library, libraryName, start + direction * directionStride, frameCount, durationMilliseconds)); }
    }

    /// <summary>
    /// Every loaded animation uses additive blending at BlendOpacity, reading frameCount frames
    /// from the library file beginning at start.
    /// </summary>
    private Animation Load(GraphicsDevice graphicsDevice, EffectImageLibrary library, string libraryName, int start, int frameCount, int durationMilliseconds, bool mirrorHorizontal = false) => new(new AnimationFrameSource(_textures, library.Path, start, frameCount), frameCount, durationMilliseconds, mirrorHorizontal, null, TextureBlend.Additive, BlendOpacity);
    private Animation LoadSparse(GraphicsDevice graphicsDevice, EffectImageLibrary library, string libraryName, int start, int frameCount, int durationMilliseconds) => new(new AnimationFrameSource(_textures, library.Path, start, frameCount, true), frameCount, durationMilliseconds, false, null, TextureBlend.Additive, BlendOpacity);

    /// <summary>
    /// Convenience overload that never stops a projectile at its target.
    /// </summary>
    private ActiveEffect Add(Animation animation, EffectAnchor anchor, long targetObjectId, Point targetLocation, Point originLocation, long timestamp, int? playbackDurationMilliseconds = null, bool loop = false, bool drawAtWorldRow = false, EffectKey? key = null) => Add(animation, anchor, targetObjectId, targetLocation, originLocation, timestamp, playbackDurationMilliseconds, loop, false, drawAtWorldRow, key);

    private ActiveEffect Add(Animation animation, EffectAnchor anchor, long targetObjectId, Point targetLocation, Point originLocation, long timestamp, int? playbackDurationMilliseconds, bool loop, bool stopAtTarget, bool drawAtWorldRow, EffectKey? key = null)
    {
        // While a remote cast is being replayed, effects meant for the local user are reattached
        // to the caster object.
        if (anchor == EffectAnchor.User && _remoteCastCasterObjectId != 0) { anchor = EffectAnchor.Object; targetObjectId = _remoteCastCasterObjectId; }
        var activeDurationMilliseconds = playbackDurationMilliseconds ?? animation.DurationMilliseconds;
        // A projectile with no object target, distinct endpoints and no stopAtTarget flag never
        // expires: endAt becomes long.MaxValue. Its drawn position keeps extrapolating past the
        // target.
        var continueProjectile = anchor == EffectAnchor.Projectile && targetObjectId == 0 && targetLocation != originLocation && !stopAtTarget;
        var endAt = continueProjectile ? long.MaxValue : timestamp + ToStopwatchTicks(activeDurationMilliseconds);
        var effect = new ActiveEffect(animation, anchor, targetObjectId, targetLocation, originLocation, timestamp, activeDurationMilliseconds, endAt, loop, continueProjectile, key, drawAtWorldRow);
        // Frames are requested when the effect is scheduled as well as on every draw.
        animation.FrameSource.Request();
        _activeEffects.Add(effect);
        return effect;
    }

    /// <summary>
    /// Stores the start for later loops with this key, overwriting any earlier value. Active looped
    /// effects with the same key are also pushed forward; Math.Max means they are never moved
    /// earlier. The records are replaced with a with copy rather than edited in place.
    /// </summary>
    private void DelayLoopPlayback(EffectKey key, long playbackStartsAt)
    {
        _loopPlaybackStarts[key] = playbackStartsAt;
        for (var index = 0; index < _activeEffects.Count; index++)
        {
            var effect = _activeEffects[index];
            if (effect.Loop && effect.Key == key) { _activeEffects[index] = effect with { StartedAt = Math.Max(effect.StartedAt, playbackStartsAt) }; }
        }
    }

    /// <summary>
    /// Puts three layered one-shot animations on one random cell within ±3 of centre; Next(-3, 4)
    /// excludes 4. The secondary sound plays at once and skips the queue, but suppression still
    /// applies.
    /// </summary>
    private void AddDragonRepulseSpike(EffectKey key, Point centre, long timestamp)
    {
        ActiveEffect AddKeyed(Animation animation, Point targetLocation) => new(animation, EffectAnchor.Location, 0, targetLocation, new(), timestamp, animation.DurationMilliseconds, timestamp + ToStopwatchTicks(animation.DurationMilliseconds), false, false, key);
        var targetLocation = new Point(centre.X + Random.Shared.Next(-3, 4), centre.Y + Random.Shared.Next(-3, 4));
        _activeEffects.Add(AddKeyed(_dragonRepulseGround, targetLocation));
        _activeEffects.Add(AddKeyed(_dragonRepulseSpike, targetLocation));
        _activeEffects.Add(AddKeyed(_dragonRepulseSpikeBackground, targetLocation));
        if (_audio.TryGet(MagicType.DragonRepulse, MagicAudioCue.Secondary, out var audio)) { PlaySound(audio); }
    }

    /// <summary>
    /// A random gap of 300 to 500 ms inclusive, converted to stopwatch ticks.
    /// </summary>
    private static long GetNextDragonRepulseSpikeDelay() => ToStopwatchTicks(Random.Shared.Next(300, 501));

    private static bool IsTaoistGroundImpact(MagicType magic) => magic is MagicType.FireCharm or MagicType.ExplosiveCharm or MagicType.IceCharm or MagicType.ThunderCharm;

    private static bool IsMir3TaoistGroundImpact(MagicType magic) => magic is MagicType.Blizzard or MagicType.MagicRecallGrid or MagicType.MagicRecallSquare or MagicType.IceStorm or MagicType.IceRain;

    /// <summary>
    /// A negative elapsed time means the effect has not started yet. Looped effects wrap on the
    /// animation's own duration; one-shots stop after their playback duration.
    /// </summary>
    private static void DrawAnimation(GraphicsDevice graphicsDevice, UiViewport viewport, PointF location, Animation animation, long startedAt, long timestamp, int playbackDurationMilliseconds, bool loop)
    {
        var elapsed = GetElapsedMilliseconds(startedAt, timestamp);
        if (elapsed < 0) { return; }
        if (loop) { elapsed %= animation.DurationMilliseconds; } else if (elapsed >= playbackDurationMilliseconds) { return; }
        // Frames advance in proportion to time: with 10 frames over 500 ms, elapsed 260 gives
        // (int)5.2 = 5. Min keeps the last frame for rounding at the end.
        var frame = Math.Min(animation.FrameCount - 1, (int)(elapsed * animation.FrameCount / (loop ? animation.DurationMilliseconds : playbackDurationMilliseconds)));
        animation.FrameSource.Request();
        if (animation.FrameSource.GetFrame(frame) is not { } texture) { return; }
        // Centred animations sit on the anchor. Mirrored ones negate the texture's x offset,
        // measuring from its right edge. Others add the stored offsets.
        var x = animation.CenterOnAnchor ? location.X - (texture.Width / 2f) : animation.MirrorHorizontal ? location.X - texture.X - texture.Width : location.X + texture.X;
        var y = animation.CenterOnAnchor ? location.Y - (texture.Height / 2f) : location.Y + texture.Y;
        var colour = animation.Colour;
        // For scaled additive blending every colour channel, alpha included, is multiplied by the
        // opacity.
        if (animation.Blend == TextureBlend.ScaledAdditive && colour is { } source) { colour = new(source.R * animation.Opacity, source.G * animation.Opacity, source.B * animation.Opacity, source.A * animation.Opacity); }
        graphicsDevice.DrawWorldTexture(texture, new(x, y, texture.Width, texture.Height), viewport, animation.Blend, animation.Opacity, colour: colour, flipHorizontal: animation.MirrorHorizontal);
    }

    /// <summary>
    /// Effects drawn at a world row, and looped effects fixed to a cell, take part in depth sorting
    /// with map objects.
    /// </summary>
    private static bool IsDepthSortedWorldEffect(ActiveEffect effect) => effect.DrawAtWorldRow || (effect.Loop && effect.Anchor == EffectAnchor.Location);
    private static PointF GetEffectLocation(ActiveEffect effect, UserObject user, IReadOnlyList<MapObject> objects, Func<MapObject, PointF> getObjectLocation, Func<Point, PointF> getCellLocation, long timestamp)
    {
        // SingleOrDefault throws if two objects share the id. A target that is no longer present
        // falls back to the stored target cell.
        var target = effect.TargetObjectId == 0 ? null : objects.SingleOrDefault(value => value.ObjectId == effect.TargetObjectId);
        var targetLocation = target == null ? getCellLocation(effect.TargetLocation) : getObjectLocation(target);
        return effect.Anchor switch
        {
            EffectAnchor.User => getObjectLocation(user),
            EffectAnchor.Object => targetLocation,
            EffectAnchor.Location => getCellLocation(effect.TargetLocation),
            EffectAnchor.Projectile => GetProjectileLocation(effect, targetLocation, getCellLocation, timestamp),
            _ => throw new ArgumentOutOfRangeException(nameof(effect)),
        };
    }

    /// <summary>
    /// Position is linear between origin and target. For origin x 0 and target x 96, progress 0.5
    /// gives x 48.
    /// </summary>
    private static PointF GetProjectileLocation(ActiveEffect effect, PointF targetLocation, Func<Point, PointF> getCellLocation, long timestamp)
    {
        var origin = getCellLocation(effect.OriginLocation);
        var progress = (float)(GetElapsedMilliseconds(effect.StartedAt, timestamp) / effect.PlaybackDurationMilliseconds);
        // Only continuing projectiles may exceed progress 1; at 2 they sit twice as far from the
        // origin, along the same line.
        if (!effect.ContinueProjectile) { progress = Math.Clamp(progress, 0, 1); }
        return new(origin.X + ((targetLocation.X - origin.X) * progress), origin.Y + ((targetLocation.Y - origin.Y) * progress));
    }

    /// <summary>
    /// Travel time comes from the shared combat rules, so client visuals match their timing.
    /// </summary>
    private static int GetMir3MonsterProjectileTravelMilliseconds(Mir3MonsterImage image, int distance) => CombatRules.GetZirconMonsterProjectileTravelMilliseconds(image, distance);

}
