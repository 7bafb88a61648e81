/*
 * Registers the Taoist and Assassin spell animations into the catalog's lookup tables and
 * schedules the visuals and audio cues when a wizard or Taoist cast begins. The loaders fill keyed
 * dictionaries for self animations, (magic, role) effects, per-direction projectiles, directional
 * effects and target animations. The cast methods then read those tables, so the loaders must run
 * first. A cast adds its self animation at the cast timestamp, then tries a 16-direction
 * projectile, then an 8-direction one, and only then a per-magic switch. Delays are written in
 * milliseconds, converted with ToStopwatchTicks and added to releaseAt or timestamp.
 */
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using System.Drawing;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>
    /// Uses Dictionary.Add throughout, so calling this twice on one catalog, or after another
    /// loader has registered the same key, throws an ArgumentException. Every animation here is
    /// loaded with the final Load flag set to false.
    /// </summary>
    private void LoadTaoist(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary magic,
        EffectImageLibrary magic2,
        EffectImageLibrary magic3)
    {
        // Keyed by magic type alone, so each type can have at most one self animation.
        void AddSelf(
            MagicType type,
            EffectImageLibrary library,
            string libraryName,
            int start,
            int frames,
            int duration)
        {
            _selfAnimations.Add(
                type,
                Load(
                    graphicsDevice,
                    library,
                    libraryName,
                    start,
                    frames,
                    duration,
                    false));
        }

        // Keyed by (type, role), so one magic can hold several effects, such as FomoHalls with
        // Target and Loop, or TwinDrakeBlade with Loop and World.
        void AddEffect(
            MagicType type,
            EffectRole role,
            EffectImageLibrary library,
            string libraryName,
            int start,
            int frames,
            int duration)
        {
            _effects.Add(
                (type, role),
                Load(
                    graphicsDevice,
                    library,
                    libraryName,
                    start,
                    frames,
                    duration,
                    false));
        }

        // Arguments after the library name are the start index, frame count and duration passed
        // straight to Load.
        AddSelf(MagicType.SpiritBlast, magic, "Magic", 200, 10, 600);
        AddSelf(MagicType.SoulBlaze, magic, "Magic", 600, 10, 600);
        AddSelf(MagicType.Curse, magic, "Magic", 1500, 10, 600);
        AddSelf(MagicType.Hemming, magic2, "Magic2", 0, 10, 600);
        AddSelf(MagicType.Mir2PoisonCloud, magic, "Magic", 1520, 10, 600);
        AddSelf(MagicType.FireStorm, magic, "Magic", 3990, 10, 1000);
        AddSelf(MagicType.FrostBiteSelf, magic2, "Magic2", 190, 6, 600);
        AddSelf(MagicType.PoisonOfFrost, magic, "Magic", 1380, 10, 600);
        AddSelf(MagicType.FrostRain, magic2, "Magic2", 600, 10, 600);
        AddSelf(MagicType.LightningRain, magic, "Magic", 1790, 10, 600);

        // All seven types share one projectile sprite set, so a single Animation is loaded per
        // direction and reused for each of them.
        MagicType[] projectileTypes =
        [
            MagicType.WideAttack,
            MagicType.FrostBite,
            MagicType.JudgmentOfHeaven,
            MagicType.SwiftFeet,
            MagicType.HolyBolt,
            MagicType.Purification,
            MagicType.ElementalBarrierRevive
        ];
        foreach (MapDirection direction in Enum.GetValues<MapDirection>())
        {
            // Each direction's three frames sit 20 indices apart, starting at 1160; a direction
            // whose byte value is 2 starts at 1200.
            int start = 1160 + (byte)direction * 20;
            Animation projectile = Load(graphicsDevice, magic, "Magic", start, 3, 600, false);
            // The same Animation object is stored under all seven (type, direction) keys for this
            // direction.
            foreach (MagicType type in projectileTypes)
                _projectiles.Add((type, direction), projectile);
        }

        AddEffect(MagicType.SpiritBlast, EffectRole.Target, magic, "Magic", 370, 10, 1000);
        AddEffect(MagicType.SoulBlaze, EffectRole.Target, magic, "Magic", 770, 10, 1000);
        AddEffect(MagicType.WideAttack, EffectRole.Target, magic, "Magic", 1360, 10, 500);
        AddEffect(MagicType.FrostBite, EffectRole.Target, magic, "Magic", 1540, 10, 800);
        AddEffect(MagicType.JudgmentOfHeaven, EffectRole.Target, magic, "Magic", 1320, 15, 1200);
        AddEffect(MagicType.FireStorm, EffectRole.Target, magic, "Magic", 3960, 20, 1800);
        AddEffect(MagicType.SwiftFeet, EffectRole.Target, magic, "Magic", 1340, 15, 1200);
        AddEffect(MagicType.FrostRain, EffectRole.Target, magic2, "Magic2", 620, 10, 800);
        AddEffect(MagicType.LightningRain, EffectRole.Target, magic, "Magic", 1800, 10, 1000);
        AddEffect(MagicType.HolyBolt, EffectRole.Target, magic2, "Magic2", 1110, 10, 1000);
        AddEffect(MagicType.StaticField, EffectRole.Target, magic2, "Magic2", 160, 15, 1500);
        AddEffect(MagicType.Purification, EffectRole.Target, magic2, "Magic2", 950, 23, 2000);
        AddEffect(MagicType.ElementalBarrierRevive, EffectRole.Target, magic3, "Magic3", 110, 10, 700);
        AddEffect(MagicType.FomoHalls, EffectRole.Target, magic2, "Magic2", 1880, 10, 1000);

        // Loop-role entries are kept apart from Target entries, so the same magic can register
        // both without a key clash.
        AddEffect(MagicType.PoisonOfFrost, EffectRole.Loop, magic, "Magic", 1390, 10, 1000);
        AddEffect(MagicType.IceCyclone, EffectRole.Loop, magic2, "Magic2", 1650, 20, 1800);
        AddEffect(MagicType.FomoHalls, EffectRole.Loop, magic2, "Magic2", 1900, 2, 400);
        AddEffect(MagicType.TwinDrakeBlade, EffectRole.Loop, magic2, "Magic2", 1680, 10, 1500);
        AddEffect(MagicType.TwinDrakeBlade, EffectRole.World, magic2, "Magic2", 1220, 20, 2000);

        // FomoHalls gets a third entry in a separate table, in addition to its Target and Loop
        // effects.
        _targetAnimations.Add(MagicType.FomoHalls, Load(graphicsDevice, magic2, "Magic2", 1890, 6, 400, false));
    }

    /// <summary>
    /// Same pattern as the Taoist loader, except that four types get their per-direction animations
    /// through LoadDirectionalWizard into _directionalEffects instead of through AddSelf.
    /// </summary>
    private void LoadAssassin(
        GraphicsDevice graphicsDevice,
        EffectImageLibrary magic,
        EffectImageLibrary magic2)
    {
        void AddSelf(
            MagicType type,
            EffectImageLibrary library,
            string libraryName,
            int start,
            int frames,
            int duration)
        {
            _selfAnimations.Add(
                type,
                Load(
                    graphicsDevice,
                    library,
                    libraryName,
                    start,
                    frames,
                    duration,
                    false));
        }

        void AddEffect(
            MagicType type,
            EffectRole role,
            EffectImageLibrary library,
            string libraryName,
            int start,
            int frames,
            int duration)
        {
            _effects.Add(
                (type, role),
                Load(
                    graphicsDevice,
                    library,
                    libraryName,
                    start,
                    frames,
                    duration,
                    false));
        }

        LoadDirectionalWizard(graphicsDevice, magic2, "Magic2", MagicType.CrossHalfMoon, 2140, 10, 6, 600, _directionalEffects);
        LoadDirectionalWizard(graphicsDevice, magic2, "Magic2", MagicType.FlashOfLight, 2230, 10, 10, 600, _directionalEffects);
        LoadDirectionalWizard(graphicsDevice, magic2, "Magic2", MagicType.Cloak, 2490, 10, 10, 1000, _directionalEffects);
        LoadDirectionalWizard(graphicsDevice, magic2, "Magic2", MagicType.PhantomBlink, 2620, 20, 14, 1000, _directionalEffects);
        AddSelf(MagicType.FlashDash, magic2, "Magic2", 2470, 10, 800);
        AddSelf(MagicType.HealingCircle, magic2, "Magic2", 2320, 10, 600);
        AddSelf(MagicType.PoisonFog, magic2, "Magic2", 2340, 10, 600);
        AddSelf(MagicType.Invisibility, magic2, "Magic2", 2380, 10, 1000);
        AddSelf(MagicType.ShadowGuard, magic2, "Magic2", 2440, 20, 1000);
        AddSelf(MagicType.SpectralShadow, magic, "Magic", 4010, 10, 600);
        AddEffect(MagicType.PoisonFog, EffectRole.Loop, magic2, "Magic2", 2360, 8, 1000);
        AddEffect(MagicType.SpectralShadow, EffectRole.World, magic, "Magic", 4020, 10, 500);
        _targetAnimations.Add(MagicType.ShadowStrike, Load(graphicsDevice, magic2, "Magic2", 380, 6, 800, false));
    }

    /// <summary>
    /// Plays the self animation at the cast timestamp and everything else at releaseAt. Lookups
    /// done with the indexer below throw KeyNotFoundException if the loader never registered that
    /// key.
    /// </summary>
    private void BeginWizardCast(
        MagicType magic,
        long targetObjectId,
        Point targetLocation,
        MapDirection direction,
        Point userLocation,
        long timestamp,
        long releaseAt)
    {
        if (_selfAnimations.TryGetValue(magic, out Animation? selfAnimation))
        {
            // These two casts pin their self animation to the ground at the caster's tile, so it
            // stays put if the caster moves. Every other cast follows the user and passes a
            // default point.
            EffectAnchor selfAnchor = magic is MagicType.ElementalBarrier or MagicType.SummonSkeleton
                ? EffectAnchor.Location
                : EffectAnchor.User;
            Add(selfAnimation, selfAnchor, 0, selfAnchor == EffectAnchor.Location ? userLocation : default,
                default, timestamp);
        }

        // A 16-direction projectile takes precedence. When one exists, the early return skips the
        // whole switch, so no case-specific effects or cues are added for that magic.
        int projectileDirection = GetProjectileDirection16(userLocation, targetLocation);
        if (_projectiles16.TryGetValue((magic, projectileDirection), out Animation? directionalProjectile))
        {
            int travelMilliseconds = GetMir2ProjectileTravelMilliseconds(userLocation, targetLocation);
            BeginProjectile(
                magic,
                directionalProjectile,
                targetObjectId,
                targetLocation,
                userLocation,
                releaseAt,
                travelMilliseconds);
            return;
        }

        switch (magic)
        {
            // Lays four fire segments along the facing direction, one to four tiles out, each 60
            // ms later than the last: part 1 at releaseAt+60 ms, part 4 at releaseAt+240 ms. The
            // null-forgiving _hellFireEffect must already be loaded.
            case MagicType.Hellfire:
            {
                Point delta = MovementRules.GetOffset(direction);
                for (int part = 1; part <= 4; part++)
                    Add(_hellFireEffect!, EffectAnchor.Location, 0,
                        new Point(userLocation.X + delta.X * part, userLocation.Y + delta.Y * part), default,
                        releaseAt + ToStopwatchTicks(part * 60));
                // Only one impact cue is played, at release, for all four segments.
                PlayCue(magic, MagicAudioCue.Impact, releaseAt);
                break;
            }
            case MagicType.FireBall or MagicType.FireWind or MagicType.FrostCrunch or MagicType.ThunderBolt
                or MagicType.ElectricShock:
            {
                AddEffectTarget(magic, targetObjectId, targetLocation, releaseAt);
                PlayCue(magic, MagicAudioCue.Impact, releaseAt);
                // The return effect only plays when there is a real target object. It is anchored
                // on the user 1000 ms after release, with its own Return cue.
                if (magic == MagicType.ThunderBolt && targetObjectId > 0)
                {
                    long returnAt = releaseAt + ToStopwatchTicks(1000);
                    Add(_effects[(magic, EffectRole.Return)], EffectAnchor.User, 0, default, default, returnAt);
                    PlayCue(magic, MagicAudioCue.Return, returnAt);
                }

                break;
            }
            case MagicType.IceStorm or MagicType.Inferno:
            {
                // Placed at the target tile rather than on an object, so it lands even if the
                // target has moved or no object was chosen.
                Add(_effects[(magic, EffectRole.Target)], EffectAnchor.Location, 0, targetLocation, default,
                    releaseAt);
                PlayCue(magic, MagicAudioCue.Impact, releaseAt);
                break;
            }
            // Has no visual here, only the impact cue.
            case MagicType.Repulsion:
            {
                PlayCue(magic, MagicAudioCue.Impact, releaseAt);
                break;
            }
            case MagicType.FlameWave:
            {
                Add(_directionalEffects[(magic, direction)], EffectAnchor.User, 0, default, default, releaseAt);
                PlayCue(magic, MagicAudioCue.Impact, releaseAt);
                break;
            }
            case MagicType.IceRain:
            {
                // Shifted 20 up on the Y axis from the target point. No audio cue is played for
                // this case.
                Add(_effects[(magic, EffectRole.Target)], EffectAnchor.Location, 0,
                    new Point(targetLocation.X, targetLocation.Y - 20), default, releaseAt);
                break;
            }
            case MagicType.FireRain:
            {
                Add(_effects[(magic, EffectRole.Target)], EffectAnchor.Location, 0, targetLocation, default,
                    releaseAt);
                // Uses the Travel cue instead of Impact.
                PlayCue(magic, MagicAudioCue.Travel, releaseAt);
                break;
            }
        }
    }

    /// <summary>
    /// Unlike the Mir2 path, both the self and the directional animation are added at timestamp,
    /// and neither ends the method. CastScope bundles the caster id, release time and user location
    /// so that its helpers can add effects without repeating them.
    /// </summary>
    private void BeginMir3WizardCast(
        MagicType magic,
        long targetObjectId,
        Point targetLocation,
        MapDirection direction,
        Point userLocation,
        long timestamp,
        long releaseAt,
        long casterObjectId)
    {
        CastScope cast = new()
        {
            catalog = this,
            casterObjectId = casterObjectId,
            releaseAt = releaseAt,
            userLocation = userLocation
        };
        if (_selfAnimations.TryGetValue(magic, out Animation? self))
            Add(self, EffectAnchor.User, 0, default, default, timestamp);
        if (_directionalEffects.TryGetValue((magic, direction), out Animation? directional))
            Add(directional, EffectAnchor.User, 0, default, default, timestamp);
        // FlameDisruptor launches one meteor per pending target queued by this caster and then
        // returns, skipping every projectile lookup.
        if (magic == MagicType.FlameDisruptor)
        {
            foreach (PendingMir3MeteorTarget pendingTarget in
                     _pendingMir3MeteorTargets.Where(cast.IsFromCaster))
            {
                BeginMir3MeteorProjectile(
                    pendingTarget.ObjectId,
                    pendingTarget.Location,
                    userLocation,
                    releaseAt);
            }

            // Removal happens after the loop because changing the list while the LINQ query is
            // still enumerating it would throw.
            _pendingMir3MeteorTargets.RemoveAll(cast.IsFromCasterForRemoval);
            return;
        }

        int projectileDirection = GetProjectileDirection16(userLocation, targetLocation);
        if (_projectiles16.TryGetValue((magic, projectileDirection), out Animation? directionalProjectile))
        {
            // Chebyshev distance in tiles at 48 ms per tile: a target 3 across and 5 down gives 5,
            // so 240 ms. Math.Max keeps a zero-distance cast at 1 ms.
            int distance = Math.Max(
                Math.Abs(targetLocation.X - userLocation.X),
                Math.Abs(targetLocation.Y - userLocation.Y));
            BeginProjectile(
                magic,
                directionalProjectile,
                targetObjectId,
                targetLocation,
                userLocation,
                releaseAt,
                Math.Max(1, distance * 48));
        }
        else
        if (_projectiles.TryGetValue((magic, direction), out Animation? projectile))
        {
            // ShiftAttack always flies 8 steps in the facing direction with no target object and a
            // fixed 800 ms. Because the object id is 0, BeginProjectile adds no object impact and
            // plays no impact cue for it.
            Point projectileTarget = magic == MagicType.ShiftAttack ? Move(userLocation, direction, 8) : targetLocation;
            long projectileTargetObjectId = magic == MagicType.ShiftAttack ? 0 : targetObjectId;
            int distance = Math.Max(
                Math.Abs(projectileTarget.X - userLocation.X),
                Math.Abs(projectileTarget.Y - userLocation.Y));
            BeginProjectile(
                magic,
                projectile,
                projectileTargetObjectId,
                projectileTarget,
                userLocation,
                releaseAt,
                magic == MagicType.ShiftAttack ? 800 : Math.Max(1, distance * 48));
        }
        else
        switch (magic)
        {
            // Reached only when neither projectile table has an entry. The delays given to the
            // CastScope helpers and to Later are in milliseconds from timestamp.
            case MagicType.TurnUndead:
                cast.AddObjectTarget(magic, targetObjectId, targetLocation, timestamp, 600);
                break;
            case MagicType.BatSummonHellse:
                cast.AddObjectTarget(magic, targetObjectId, targetLocation, timestamp, 600);
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, 600, releaseAt));
                break;
            case MagicType.SummonBloodBat:
                cast.AddObjectTarget(magic, targetObjectId, targetLocation, timestamp, 600);
                // The return effect is timed from timestamp rather than releaseAt, 1100 ms after
                // the cast, and sits on the target object. The indexer requires a Return entry for
                // this magic.
                Add(_effects[(magic, EffectRole.Return)], EffectAnchor.Object, targetObjectId, targetLocation,
                    default, timestamp + ToStopwatchTicks(1100));
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, 600, releaseAt));
                break;
            case MagicType.Delayedkill:
                cast.AddObjectTarget(magic, targetObjectId, targetLocation, timestamp, 500);
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, 500, releaseAt));
                break;
            case MagicType.Kamikazi:
                cast.AddDirectionalTargets(magic, direction, false, true);
                break;
            case MagicType.IceThunder:
                cast.AddDirectionalTargets(magic, direction, false, false);
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, 800, releaseAt));
                break;
            case MagicType.FireSpirit:
                cast.AddDirectionalTargets(magic, direction, true, false);
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, 800, releaseAt));
                break;
            case MagicType.MagicTeleport:
                // Indexer access: MagicTeleport must have a line effect for every direction it can
                // be cast in.
                Add(_lineEffects[(magic, direction)], EffectAnchor.User, 0, default, default, releaseAt);
                PlayCue(magic, MagicAudioCue.Impact, releaseAt);
                break;
            case MagicType.ChainLightning:
            case MagicType.ThunderStorm:
            case MagicType.FlameField:
                // These three spells share the same location effect timing and a 500 ms delay.
                cast.AddLocationTarget(magic, targetLocation, timestamp, 500);
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, 500, releaseAt));
                break;
            case MagicType.ExplosiveBubble:
                cast.AddLocationTarget(magic, targetLocation, timestamp, 1200);
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, 1200, releaseAt));
                break;
            case MagicType.Blizzard:
                cast.AddLocationTarget(magic, targetLocation, timestamp, 500);
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, 500, releaseAt));
                break;
            case MagicType.MagicShield:
                PlayCue(magic, MagicAudioCue.Impact, releaseAt);
                break;
        }
    }

    /// <summary>
    /// Adds the flying animation from the user to the target over travelMilliseconds, then an
    /// impact timed for its arrival. With a 240 ms travel, both the impact and its cue land at
    /// releaseAt plus 240 ms in ticks.
    /// </summary>
    private void BeginProjectile(
        MagicType magic,
        Animation projectile,
        long targetObjectId,
        Point targetLocation,
        Point userLocation,
        long releaseAt,
        int travelMilliseconds,
        bool playAudio = true)
    {
        Add(projectile, EffectAnchor.Projectile, targetObjectId, targetLocation, userLocation, releaseAt,
            travelMilliseconds, true);
        // The impact is only added when there is a target object and the magic has a Target
        // effect; a ground-targeted cast gets the projectile alone.
        if (targetObjectId > 0 && _effects.TryGetValue((magic, EffectRole.Target), out Animation? impact))
            Add(impact, EffectAnchor.Object, targetObjectId, targetLocation, default,
                releaseAt + ToStopwatchTicks(travelMilliseconds));
        // With playAudio false the visuals are still added, but both cues are skipped.
        if (!playAudio)
            return;
        PlayCue(magic, MagicAudioCue.Travel, releaseAt);
        if (targetObjectId > 0)
            PlayCue(magic, MagicAudioCue.Impact, releaseAt + ToStopwatchTicks(travelMilliseconds));
    }

    /// <summary>
    /// Same lookup order as the wizard path, but projectiles can impact on the ground and fallback
    /// effects use a per-magic delay.
    /// </summary>
    private void BeginMir3TaoistCast(
        MagicType magic,
        long targetObjectId,
        Point targetLocation,
        MapDirection direction,
        Point userLocation,
        long timestamp,
        long releaseAt)
    {
        if (_selfAnimations.TryGetValue(magic, out Animation? self))
            Add(self, EffectAnchor.User, 0, default, default, timestamp);
        if (_directionalEffects.TryGetValue((magic, direction), out Animation? directional))
            Add(directional, EffectAnchor.User, 0, default, default, timestamp);

        // Computed before the local functions so both the projectile travel time and
        // portraitDuration can use the same tile distance.
        int distance = Math.Max(
            Math.Abs(targetLocation.X - userLocation.X),
            Math.Abs(targetLocation.Y - userLocation.Y));
        // Uses 48 ms per tile, with a 1 ms floor. When IsMir3TaoistGroundImpact is true, the
        // impact is anchored to the target tile with object id 0 and is played even with no target
        // object. Otherwise it needs a target object and follows it.
        void BeginTaoistProjectile(Animation animation)
        {
            int travelMilliseconds = Math.Max(1, distance * 48);
            bool impactAtTarget = IsMir3TaoistGroundImpact(magic);
            Add(
                animation,
                EffectAnchor.Projectile,
                targetObjectId,
                targetLocation,
                userLocation,
                releaseAt,
                travelMilliseconds,
                true,
                impactAtTarget,
                false);
            long impactAt = releaseAt + ToStopwatchTicks(travelMilliseconds);
            if ((targetObjectId > 0 || impactAtTarget)
                && _effects.TryGetValue((magic, EffectRole.Target), out Animation? impact))
                Add(
                    impact,
                    impactAtTarget ? EffectAnchor.Location : EffectAnchor.Object,
                    impactAtTarget ? 0 : targetObjectId,
                    targetLocation,
                    default,
                    impactAt);
            // The Travel cue always plays at release. The Impact cue follows the same condition as
            // the impact visual, though the visual can still be skipped when no Target effect
            // exists.
            PlayCue(magic, MagicAudioCue.Travel, releaseAt);
            if (targetObjectId > 0 || impactAtTarget)
                PlayCue(magic, MagicAudioCue.Impact, impactAt);
        }

        // Silently does nothing when the magic has no Target effect. A positive object id anchors
        // the effect to that object, otherwise to the location.
        void AddTarget(MagicType type, long objectId, Point location, long dueAt)
        {
            if (!_effects.TryGetValue((type, EffectRole.Target), out Animation? animation))
                return;
            Add(animation, objectId > 0 ? EffectAnchor.Object : EffectAnchor.Location, objectId, location, default, dueAt);
        }

        // Delay before the fallback target effect and its cue. Most magics grow with distance: 4
        // tiles gives 500+192 = 692 ms. The two named magics use fixed delays.
        int portraitDuration = magic switch
        {
            MagicType.SoulshieldUp => 500,
            MagicType.DefensiveHolyShieldInitiate => 1500,
            _ => 500 + distance * 48
        };
        int projectileDirection = GetProjectileDirection16(userLocation, targetLocation);
        // A 16-direction projectile wins and returns. Otherwise the 8-direction table is tried,
        // and only when both miss does the switch run.
        if (_projectiles16.TryGetValue((magic, projectileDirection), out Animation? directionalProjectile))
        {
            BeginTaoistProjectile(directionalProjectile);
            return;
        }

        if (_projectiles.TryGetValue((magic, direction), out Animation? projectileAnimation))
            BeginTaoistProjectile(projectileAnimation);
        else
        switch (magic)
        {
            case MagicType.SoulshieldUp:
            case MagicType.TaoistAvalanche:
                AddTarget(magic, targetObjectId, targetLocation, Later(timestamp, portraitDuration, releaseAt));
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, portraitDuration, releaseAt));
                break;
            case MagicType.SummonJinSkeleton:
                // Without a target object this magic adds nothing and plays no cue.
                if (targetObjectId <= 0)
                    break;
                AddTarget(magic, targetObjectId, targetLocation, Later(timestamp, portraitDuration, releaseAt));
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, portraitDuration, releaseAt));
                break;
            case MagicType.DefensiveHolyShieldInitiate:
                AddTarget(magic, targetObjectId, targetLocation, Later(timestamp, portraitDuration, releaseAt));
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, portraitDuration, releaseAt));
                break;
            case MagicType.KinesisPowerUpInitiate:
                // Passes 0 as the object id, so the effect always sits at the target location even
                // when an object was targeted.
                AddTarget(magic, 0, targetLocation, Later(timestamp, portraitDuration, releaseAt));
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, portraitDuration, releaseAt));
                break;
            // These three only play the delayed impact cue, with no target visual.
            case MagicType.DarkSkull
            or MagicType.SoulWard
            or MagicType.SoulEscape:
                PlayCue(magic, MagicAudioCue.Impact, Later(timestamp, portraitDuration, releaseAt));
                break;
        }
    }
}
