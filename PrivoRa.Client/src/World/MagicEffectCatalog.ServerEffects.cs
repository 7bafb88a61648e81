/*
 * Turns server-announced and locally triggered magic events into timed visual effects, delayed
 * audio cues and DragonRepulse ground fields. The Begin methods and Apply pick an animation from
 * lookup tables keyed by magic, role, direction or variant, then queue it through Add with a
 * stopwatch start time that is often set in the future. Update must run each frame with the
 * current stopwatch timestamp. It expires pending meteor targets, fires due audio, spawns
 * DragonRepulse spikes and drops finished effects and loop start records. The light and depth-sort
 * members read the same _activeEffects list, and RemoveObjectEffects clears every per-object
 * record when an object leaves view.
 */
using System.Drawing;
using System.Numerics;
using Vortice.Mathematics;
using PrivoRa.Client.Audio;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>Starts the server-announced static mass spell feedback from its normal origin and direction.</summary>
    public void BeginUmaKingMassEffect(
        MagicType magic,
        long sourceObjectId,
        Point sourceLocation,
        long targetObjectId,
        Point targetLocation,
        long timestamp)
    {
        // The source must be a positive object id; zero or a negative id throws before anything is
        // queued.
        if (sourceObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceObjectId));

        switch (magic)
        {
            case MagicType.HellfireSwordsmanship:
                // HellfireSwordsmanship picks from the 16-step projectile table. The distance is
                // the larger of the X and Y cell gaps. For a source at (10,10) and a target at
                // (13,15) the distance is 5, so the flight lasts 500 + 5 * 48 = 740 ms.
                int direction = GetProjectileDirection16(sourceLocation, targetLocation);
                int distance = Math.Max(Math.Abs(targetLocation.X - sourceLocation.X), Math.Abs(targetLocation.Y - sourceLocation.Y));
                BeginProjectile(magic, _projectiles16[(magic, direction)], targetObjectId, targetLocation, sourceLocation, timestamp, 500 + distance * 48, false);
                return;
            case MagicType.FireSorcery:
                // The target effect follows the target object when its id is positive; otherwise
                // it stays pinned to the target cell.
                Add(_effects[(magic, EffectRole.Target)],
                    targetObjectId > 0L ? EffectAnchor.Object : EffectAnchor.Location,
                    targetObjectId,
                    targetLocation,
                    default,
                    timestamp,
                    null,
                    false,
                    false);
                return;
            default:
                // Any other magic is rejected rather than silently ignored.
                throw new ArgumentOutOfRangeException(nameof(magic));
        }
    }

    public void BeginMonsterMagicEffect(MagicType magic, Point sourceLocation, Point effectLocation, long timestamp)
    {
        // The map direction from the source toward the effect cell selects the Shockwave line
        // effect and the LightningBeam projectile. It is computed for every magic but only those
        // two cases use it.
        MapDirection direction = MovementRules.GetDirection(effectLocation.X - sourceLocation.X, effectLocation.Y - sourceLocation.Y);
        switch (magic)
        {
            case MagicType.FireStorm:
                Add(_effects[(magic, EffectRole.Target)], EffectAnchor.Location, 0, effectLocation, default, timestamp, null, false, false);
                MagicEffectCatalog.Animation[] worldAnimations = _randomWorldAnimations[magic];
                // A random world animation from the magic's array starts 500 ms after the target
                // effect at the same cell.
                Add(worldAnimations[Random.Shared.Next(worldAnimations.Length)], EffectAnchor.Location, 0, effectLocation, default, timestamp + ToStopwatchTicks(500), null, false, false);
                break;
            case MagicType.Shockwave:
                // Shockwave is drawn from the source cell, not the effect cell, because the line
                // effect carries its own direction.
                Add(_lineEffects[(magic, direction)], EffectAnchor.Location, 0, sourceLocation, default, timestamp, null, false, false);
                break;
            case MagicType.LightningBeam:
                // LightningBeam uses the 8-direction projectile table with a fixed 800 ms flight,
                // whatever the distance.
                BeginProjectile(magic, _projectiles[(magic, direction)], 0, effectLocation, sourceLocation, timestamp, 800, false);
                break;
            case MagicType.Snow:
            case MagicType.FrostFlash:
                Add(_effects[(magic, EffectRole.Target)], EffectAnchor.Location, 0, effectLocation, default, timestamp, null, false, false);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(magic));
        }
    }

    /// <summary>
    /// Announces an Arch Lich ranged attack as one normal cast-effect plus a projectile.
    /// The projectile is authoritative impact feedback and must not be duplicated by the damage event.
    /// </summary>
    public void BeginArchLichRangeAttack(long sourceObjectId, Point sourceLocation, long targetObjectId, Point targetLocation, long timestamp)
    {
        // Both ids must be positive because the cast follows the source object and the projectile
        // homes on the target object.
        if (sourceObjectId <= 0 || targetObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetObjectId));
        // The cast table is indexed by direction / 2, so the 16-step projectile direction folds
        // onto eight cast entries; direction 5 uses cast entry 2.
        int direction = GetProjectileDirection16(sourceLocation, targetLocation);
        Animation[] casts = _archLichRangeCasts
            ?? throw new InvalidOperationException("The Arch Lich range cast is unavailable.");
        Add(casts[direction / 2], EffectAnchor.Object, sourceObjectId, sourceLocation, default,
            timestamp, null, false, false);
        Animation[] projectiles = _archLichRangeProjectiles
            ?? throw new InvalidOperationException("The Arch Lich projectile is unavailable.");
        // The projectile starts 400 ms after the cast and flies for 400 ms, so it reaches the
        // target 800 ms after the timestamp.
        Add(projectiles[direction], EffectAnchor.Projectile, targetObjectId, targetLocation, sourceLocation,
            timestamp + ToStopwatchTicks(400), 400, true, false);
    }

    /// <summary>Plays the local Arch Lich summon as feedback after the normal attack animation has completed.</summary>
    public void BeginArchLichSummon(long sourceObjectId, Point sourceLocation, MapDirection direction, long timestamp)
    {
        if (sourceObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceObjectId));

        // A missing summon table throws instead of skipping, so an unloaded asset shows up at
        // once.
        Animation[] animations = _archLichSummons
            ?? throw new InvalidOperationException("The Arch Lich summon effect is unavailable.");
        // The MapDirection value is used directly as the array index, one animation per facing.
        Add(animations[(int)direction], EffectAnchor.Object, sourceObjectId, sourceLocation, default,
            timestamp, null, false, false);
    }

    /// <summary>Starts one locally duplicated server-announced magic visual.</summary>
    public void Apply(
        MagicEffectEventMessage message,
        long timestamp,
        MapDirection? objectDirection,
        Point userLocation)
    {
        // Object-anchored effects are keyed by object id with an empty location, and cell-anchored
        // ones by the cell. A later Stop or Loop for the same magic and anchor then matches the
        // same key.
        var location = new Point(message.X, message.Y);
        var key = new EffectKey(message.Magic, message.ObjectId, message.ObjectId > 0 ? default : location);
        // Stop clears the visuals, the loop start record and any DragonRepulse field for the key,
        // and it does no animation lookup.
        if (message.Kind == MagicEffectEventKind.Stop)
        {
            _activeEffects.RemoveAll(effect => effect.Key == key);
            _loopPlaybackStarts.Remove(key);
            _dragonRepulseFields.Remove(key);
            return;
        }
        // A MassiveExplosion one-shot draws nothing here; it only records the target for five
        // seconds so related events in that window can find it.
        if (message.Kind == MagicEffectEventKind.OneShot && message.Magic == MagicType.MassiveExplosion)
        {
            // Keep the predetermined targets synchronized during the server-owned delay.
            _pendingMir3MeteorTargets.Add(new PendingMir3MeteorTarget(
                message.ObjectId, location, message.SourceObjectId,
                timestamp + ToStopwatchTicks(5_000)));
            return;
        }
        // A Loop uses the World role, Blink variant 1 uses Return, and every other event uses
        // Target.
        var effectRole = message.Kind == MagicEffectEventKind.Loop ? EffectRole.World
            : message.Magic == MagicType.Blink && message.Variant == 1 ? EffectRole.Return
            : EffectRole.Target;
        bool playsTargetImpact = false;
        // The lookups run in a fixed order: a server-chosen variant, then a random world
        // animation, then a fixed world animation, and only then role- or direction-based effects.
        // Reordering them would change which visual a OneShot event shows.
        if (message.Kind == MagicEffectEventKind.OneShot
            && _variantEffects.TryGetValue((message.Magic, message.Variant), out var animation))
        {
            // The variant was already selected by the server's predetermined outcome.
        }
        else if (message.Kind == MagicEffectEventKind.OneShot && message.Variant == 0
            && _randomWorldAnimations.TryGetValue(message.Magic, out var worldAnimations))
        {
            // Each event picks a fresh random entry, so repeated casts can differ.
            animation = worldAnimations[Random.Shared.Next(worldAnimations.Length)];
        }
        else if (message.Kind == MagicEffectEventKind.OneShot && message.Variant == 0
            && _effects.TryGetValue((message.Magic, EffectRole.World), out var worldAnimation))
        {
            animation = worldAnimation;
        }
        else
        {
            // Damage-over-time and through hits announce their own target effects after the attack animation.
            // Their one-shot cast event has no usable target, so it falls back to the ordinary world effect.
            bool deferredTargetImpact = message.Kind == MagicEffectEventKind.OneShot
                && message.Variant == 0
                && message.Magic is MagicType.TigerFang or MagicType.FlamingSword;
            // TigerFang and FlamingSword one-shots with a real target object are promoted to the
            // Target role and later play the impact cue instead of the world cue.
            if (deferredTargetImpact
                && message.ObjectId > 0
                && _effects.TryGetValue((message.Magic, EffectRole.Target), out var targetAnimation))
            {
                effectRole = EffectRole.Target;
                animation = targetAnimation;
                playsTargetImpact = true;
            }
            else if (message.Kind == MagicEffectEventKind.OneShot && message.Variant == 0
                && message.ObjectId > 0 && objectDirection.HasValue
                && _directionalEffects.ContainsKey((message.Magic, objectDirection.Value)))
            {
                // The facing-based effect is used only when the caller supplied the object's
                // direction and a matching entry exists.
                _directionalEffects.TryGetValue((message.Magic, objectDirection.Value), out animation);
            }
            else
                _effects.TryGetValue((message.Magic, effectRole), out animation);
        }
        // With no matching animation the event shows nothing and plays no audio.
        if (animation is null) return;
        // The secondary effect is looked up by the final role, so a promoted TigerFang uses its
        // Target secondary.
        _secondaryEffects.TryGetValue((message.Magic, effectRole), out var secondaryAnimation);

        var anchor = message.ObjectId > 0 ? EffectAnchor.Object : EffectAnchor.Location;
        if (message.Kind == MagicEffectEventKind.Loop)
        {
            // Removing the old effects first makes a repeated Loop replace the running visual
            // instead of stacking a copy.
            _activeEffects.RemoveAll(effect => effect.Key == key);
            // A stored start later than now delays the loop until that time; otherwise it starts
            // now. Either way it expires at now plus the message duration.
            long startedAt = _loopPlaybackStarts.TryGetValue(key, out long existingStart)
                ? Math.Max(timestamp, existingStart)
                : timestamp;
            _activeEffects.Add(new ActiveEffect(animation, anchor, message.ObjectId, location, default,
                startedAt, animation.DurationMilliseconds, timestamp + ToStopwatchTicks(message.DurationMilliseconds),
                true, false, key));
            if (secondaryAnimation is not null)
                _activeEffects.Add(new ActiveEffect(secondaryAnimation, anchor, message.ObjectId, location, default,
                    startedAt, secondaryAnimation.DurationMilliseconds, timestamp + ToStopwatchTicks(message.DurationMilliseconds),
                    true, false, key));
            // DragonRepulse's Mir3 server sends one [Loop] back-and-forth pass.
            // Keep dropping/spiking only for the existing reliable expiry event.
            if (message.Magic == MagicType.DragonRepulse && _dragonRepulseGround is not null
                && _dragonRepulseSpike is not null && _dragonRepulseSpikeBackground is not null)
                _dragonRepulseFields[key] = new DragonRepulseField(location,
                    timestamp + ToStopwatchTicks(message.DurationMilliseconds),
                    timestamp + GetNextDragonRepulseSpikeDelay());
            return;
        }

        // LionRoar is drawn with its Y value reduced by 20; every other magic uses the message
        // location unchanged.
        Point drawOffsetLocation = message.Magic == MagicType.LionRoar
            ? new Point(location.X, location.Y - 20)
            : location;
        Add(animation, anchor, message.ObjectId, drawOffsetLocation, default, timestamp, null, false, false);
        if (secondaryAnimation is not null)
            Add(secondaryAnimation, anchor, message.ObjectId, drawOffsetLocation, default, timestamp, null, false, false);
        // Exactly one cue is chosen: impact for promoted hits, return for Blink's return, and
        // otherwise the world cue if one exists.
        if (playsTargetImpact)
            PlayCue(message.Magic, MagicAudioCue.Impact, timestamp);
        else if (effectRole == EffectRole.Return)
            PlayCue(message.Magic, MagicAudioCue.Return, timestamp);
        else if (_audio.TryGet(message.Magic, MagicAudioCue.World, out RuntimeAudio? worldCue))
            PlaySound(worldCue);

        // Mir3's Go Back wrapper returns the caster after the server-announced portal delay.
        if (message.Magic == MagicType.GoBack && _effects.TryGetValue((MagicType.GoBack, EffectRole.Return), out var returnAnimation))
        {
            // The return effect follows the source object when its id is positive; otherwise it is
            // anchored to the user, and it starts 600 ms after the portal.
            long returnAt = timestamp + ToStopwatchTicks(600);
            Add(returnAnimation, message.SourceObjectId > 0 ? EffectAnchor.Object : EffectAnchor.User,
                message.SourceObjectId, default, default, returnAt, null, false, false);
            PlayCue(MagicType.GoBack, MagicAudioCue.Return, returnAt);
        }
    }

    /// <summary>Removes any active effects attached directly to an object that can no longer be seen.</summary>
    public void RemoveObjectEffects(long objectId)
    {
        // Pending meteor targets are dropped when the object is either the caster or the target.
        _pendingMir3MeteorTargets.RemoveAll(target => target.SourceObjectId == objectId || target.ObjectId == objectId);
        _activeEffects.RemoveAll(effect => effect.Key?.ObjectId == objectId);
        // The keys are copied with ToArray first because removing from a dictionary while
        // enumerating it throws.
        foreach (var key in _loopPlaybackStarts.Keys.Where(key => key.ObjectId == objectId).ToArray())
            _loopPlaybackStarts.Remove(key);
        foreach (var key in _dragonRepulseFields.Keys.Where(key => key.ObjectId == objectId).ToArray())
            _dragonRepulseFields.Remove(key);
    }

    public void Update(long timestamp)
    {
        // Stale meteor targets go first, five seconds after they were recorded.
        _pendingMir3MeteorTargets.RemoveAll(target => timestamp >= target.ExpiresAt);
        // A snapshot is taken because due cues are removed inside the loop. A played cue also
        // clears _predictedAttackSecondaryCue when it is that cue.
        foreach (PendingAudioCue cue in _pendingAudio.Where(cue => timestamp >= cue.DueAt).ToArray())
        {
            _pendingAudio.Remove(cue);
            if (cue == _predictedAttackSecondaryCue)
                _predictedAttackSecondaryCue = null;
            PlaySound(cue.Audio);
        }
        // Working on a copy lets the loop remove or replace field entries safely. Expiry is
        // checked before the spike, so no spike is spawned on the frame a field ends.
        foreach (var (key, field) in _dragonRepulseFields.ToArray())
        {
            if (timestamp >= field.ExpiresAt)
                _dragonRepulseFields.Remove(key);
            else if (timestamp >= field.NextSpikeAt)
            {
                AddDragonRepulseSpike(key, field.Centre, timestamp);
                // The next spike is timed from the current frame, not the missed due time, so a
                // late frame produces one spike rather than a burst.
                _dragonRepulseFields[key] = field with { NextSpikeAt = timestamp + GetNextDragonRepulseSpikeDelay() };
            }
        }
        _activeEffects.RemoveAll(effect => timestamp >= effect.ExpiresAt);
        // Once a stored start has passed, Max(timestamp, existingStart) in Apply would return the
        // timestamp anyway, so the record is no longer needed.
        foreach (var key in _loopPlaybackStarts
            .Where(pair => timestamp >= pair.Value)
            .Select(pair => pair.Key)
            .ToArray())
            _loopPlaybackStarts.Remove(key);
    }

    /// <summary>
    /// Effects scheduled to start later, or already expired, do not count as active lights.
    /// </summary>
    public bool HasActiveLights(long timestamp)
    {
        return _activeEffects.Any(effect => effect.Animation.Light.HasValue
            && timestamp >= effect.StartedAt && timestamp < effect.ExpiresAt);
    }

    public void VisitActiveLights(
        UserObject user,
        IReadOnlyList<MapObject> objects,
        Func<MapObject, PointF> getObjectLocation,
        Func<Point, PointF> getCellLocation,
        long timestamp,
        Action<PointF, float, Color4> visit)
    {
        foreach (var effect in _activeEffects)
        {
            if (effect.Animation.Light is not AnimationLight light) continue;
            if (timestamp < effect.StartedAt || timestamp >= effect.ExpiresAt) continue;
            // A looping non-projectile effect wraps its elapsed time. With a 1000 ms animation,
            // 2500 ms elapsed becomes 500, giving a progress of 0.5 and a level and colour halfway
            // between start and end.
            double elapsed = GetElapsedMilliseconds(effect.StartedAt, timestamp);
            if (effect.Loop && effect.Anchor != EffectAnchor.Projectile)
                elapsed %= effect.Animation.DurationMilliseconds;
            // The clamp holds one-shots and projectiles at the end values once their animation
            // time has run out.
            float progress = Math.Clamp((float)(elapsed / effect.Animation.DurationMilliseconds), 0f, 1f);
            float level = light.StartLevel + (light.EndLevel - light.StartLevel) * progress;
            var colour = new Color4(
                light.StartColour.R + (light.EndColour.R - light.StartColour.R) * progress,
                light.StartColour.G + (light.EndColour.G - light.StartColour.G) * progress,
                light.StartColour.B + (light.EndColour.B - light.StartColour.B) * progress,
                light.StartColour.A + (light.EndColour.A - light.StartColour.A) * progress);
            visit(GetEffectLocation(effect, user, objects, getObjectLocation, getCellLocation, timestamp), level, colour);
        }
    }

    /// <summary>
    /// True when any active effect passes IsDepthSortedWorldEffect, so callers can skip depth
    /// sorting when none exist.
    /// </summary>
    public bool HasDepthSortedWorldEffects => _activeEffects.Any(IsDepthSortedWorldEffect);

    /// <summary>Plays the delayed target-side feedback for a targeted magic.</summary>
    public void BeginMagicImpact(MagicType magic, long targetObjectId, Point targetLocation, long timestamp)
    {
        // Only magics with a target animation draw here; the secondary effect and the cue below
        // are handled separately.
        if (_targetAnimations.TryGetValue(magic, out Animation? animation))
        {
            EffectKey? impactKey = null;
            // The drain magics share a key per target. A refresh removes the previous one-shot
            // drain, and DelayLoopPlayback receives the time this impact animation ends for the
            // same key.
            if (magic is MagicType.BloodExtraction or MagicType.FatalDrain)
            {
                // A later refresh takes over from the previous drain animation without stopping it too early.
                impactKey = new EffectKey(magic, targetObjectId, default);
                _activeEffects.RemoveAll(effect => !effect.Loop && effect.Key == impactKey);
                DelayLoopPlayback(impactKey.Value, timestamp + ToStopwatchTicks(animation.DurationMilliseconds));
            }
            Add(animation, EffectAnchor.Object, targetObjectId, targetLocation, default, timestamp, null, false, false, impactKey);
        }
        // BlowEarth alone adds its Target secondary effect on impact.
        if (magic == MagicType.BlowEarth && _secondaryEffects.TryGetValue((magic, EffectRole.Target), out Animation? secondaryAnimation))
            Add(secondaryAnimation, EffectAnchor.Object, targetObjectId, targetLocation, default, timestamp, null, false, false);
        // Only the listed magics play an impact cue here; others stay silent at impact.
        if (magic is MagicType.RedMoonEvilSlayerYA or MagicType.Singtae or MagicType.Ig or MagicType.MilesStone or MagicType.Sulkang or MagicType.BlowEarth or MagicType.TwinDragonKick or MagicType.Focus)
            PlayCue(magic, MagicAudioCue.Impact, timestamp);
    }

    /// <summary>Starts Frost Tiger's delayed, source-owned ranged strike from an already resolved impact timestamp.</summary>
    public void BeginFrostTigerRangeAttack(
        long targetObjectId,
        Point targetLocation,
        Point attackerLocation,
        MapDirection direction,
        RuntimeAudio? travelAudio,
        RuntimeAudio? impactAudio,
        long timestamp)
    {
        // The strike homes on a target object, so a target id that is not positive throws.
        if (targetObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(targetObjectId));
        // Impact time comes from the larger of the X and Y cell gaps between attacker and target.
        int impactMilliseconds = CombatRules.GetFrostTigerRangeImpactMilliseconds(Math.Max(
            Math.Abs(targetLocation.X - attackerLocation.X),
            Math.Abs(targetLocation.Y - attackerLocation.Y)));
        const int delayMilliseconds = 300;
        Point offset = MovementRules.GetOffset(direction);
        // The projectile leaves from the cell one step ahead of the attacker in its facing
        // direction, and its 16-step direction is measured from there.
        Point projectileOrigin = new(attackerLocation.X + offset.X, attackerLocation.Y + offset.Y);
        int projectileDirection = GetProjectileDirection16(projectileOrigin, targetLocation);
        // The flight fills the time between the 300 ms cast delay and impact. If impact falls at
        // 700 ms, the projectile travels for 400 ms and lands as the impact effect starts.
        long travelStart = timestamp + ToStopwatchTicks(delayMilliseconds);

        // Do not draw any ice projectile pixels until the cast delay is over.
        Add(_frostTigerProjectiles[projectileDirection], EffectAnchor.Projectile, targetObjectId, targetLocation,
            projectileOrigin, travelStart, impactMilliseconds - delayMilliseconds, true, false);
        // The impact animation must already be loaded; the null-forgiving operator assumes it is.
        Add(_frostTigerImpact!, EffectAnchor.Object, targetObjectId, targetLocation, default, timestamp + ToStopwatchTicks(impactMilliseconds),
            null, false, false);
        // The travel sound starts with the projectile and the impact sound with the impact effect,
        // and either may be null.
        PlayAudio(travelAudio, travelStart);
        PlayAudio(impactAudio, timestamp + ToStopwatchTicks(impactMilliseconds));
    }
}
