/*
 * Nested helper types for the magic effect catalog. The load scopes hold a catalog together with
 * either a graphics device and Mir3 libraries or a data directory. Each of their calls then needs
 * only a magic type and an effect id, and it stores the loaded animations in the catalog's own
 * collections. CastScope holds a caster id, a release tick and the user's location, and uses them
 * to schedule target effects through the catalog's Add. The records hold effect identity, pending
 * meteor targets, repulse fields and delayed audio cues.
 */
using System.Drawing;
using Gdi = System.Drawing;
using Point = System.Drawing.Point;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class MagicEffectCatalog : IDisposable
{
    /// <summary>
    /// Callers must set all three fields before calling any method, because every loader reads them
    /// directly.
    /// </summary>
    private sealed class Mir3LoadScope
    {
        public MagicEffectCatalog catalog;

        public GraphicsDevice graphicsDevice;

        public Mir3ImageLibraries libraries;

        internal Animation LoadIndexedMagic(int index)
        {
            // Indexed magic is read from a fixed base in the Magic section, so an index of 2 loads
            // effect 332.
            return catalog.LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, 330 + index, sparse: false);
        }

        /// <summary>
        /// Directional spells come from the Spell section, while the line and 16-direction
        /// projectile loaders below read the Magic section. Each loader writes into a different
        /// catalog collection.
        /// </summary>
        internal void LoadDirectionalSpell(MagicType type, int effectId)
        {
            catalog.LoadMir3Directional(graphicsDevice, libraries, type, Mir3MagicPresentationSection.Spell, effectId, 10, catalog._directionalEffects);
        }

        internal void LoadLineEffect(MagicType type, int effectId)
        {
            catalog.LoadMir3Directional(graphicsDevice, libraries, type, Mir3MagicPresentationSection.Magic, effectId, 10, catalog._lineEffects);
        }

        internal void AddSelfAnimation(MagicType type, Mir3MagicPresentationSection section, int effectId, bool sparse = false)
        {
            catalog._selfAnimations.Add(type, catalog.LoadMir3(graphicsDevice, libraries, section, effectId, sparse));
        }

        internal void LoadProjectile16(MagicType type, int effectId)
        {
            catalog.LoadMir3Directional(graphicsDevice, libraries, type, Mir3MagicPresentationSection.Magic, effectId, 10, catalog._projectiles16);
        }

        internal void AddUndirectedProjectile(MagicType type, int effectId)
        {
            // A single animation instance is loaded once and stored under every MapDirection key.
            // Undirected projectiles therefore look the same whichever way they travel.
            Animation projectile = catalog.LoadMir3(graphicsDevice, libraries, Mir3MagicPresentationSection.Magic, effectId, sparse: false);

            foreach (MapDirection direction in Enum.GetValues<MapDirection>())
                catalog._projectiles.Add((type, direction), projectile);
        }

        internal void AddEffect(MagicType type, EffectRole role, Mir3MagicPresentationSection section, int effectId)
        {
            // The Target role entry stored here is the one CastScope looks up, so it must be
            // loaded before any cast for that type.
            catalog._effects.Add((type, role), catalog.LoadMir3(graphicsDevice, libraries, section, effectId, sparse: false));
        }
    }

    private sealed class CastScope
    {
        public long casterObjectId;

        public MagicEffectCatalog catalog;
        public long releaseAt;

        public Point userLocation;

        /// <summary>
        /// This check and IsFromCasterForRemoval both match on SourceObjectId only, so they return
        /// the same result for any target.
        /// </summary>
        internal bool IsFromCaster(PendingMir3MeteorTarget target)
        {
            return target.SourceObjectId == casterObjectId;
        }

        internal bool IsFromCasterForRemoval(PendingMir3MeteorTarget target)
        {
            return target.SourceObjectId == casterObjectId;
        }

        internal void AddObjectTarget(MagicType type, long objectId, Point location, long startedAt, int delayMilliseconds)
        {
            catalog.Add(
                catalog._effects[(type, EffectRole.Target)],
                EffectAnchor.Object,
                objectId,
                location,
                default,
                Later(startedAt, delayMilliseconds, releaseAt));
        }

        internal void AddLocationTarget(MagicType type, Point location, long startedAt, int delayMilliseconds)
        {
            catalog.Add(
                catalog._effects[(type, EffectRole.Target)],
                EffectAnchor.Location,
                0,
                location,
                default,
                Later(startedAt, delayMilliseconds, releaseAt));
        }

        internal void AddDirectionalTargets(MagicType type, MapDirection castDirection, bool greater, bool fire)
        {
            foreach (Gdi::Point location in GetDirectionalLocations(userLocation, castDirection, greater))
            {
                // The range is the Chebyshev distance in cells. A user at (10,10) and a cell at
                // (13,11) give a range of 3.
                int range = Math.Max(Math.Abs(location.X - userLocation.X), Math.Abs(location.Y - userLocation.Y));
                // Each cell starts later in proportion to its range after the release tick.
                // Farther cells therefore light up in sequence outward from the caster.
                long at = releaseAt + ToStopwatchTicks(range * LeftGuardFireBallPerCellMilliseconds);
                catalog.Add(catalog._effects[(type, EffectRole.Target)], EffectAnchor.Location, 0, location, default, at);

                if (fire)
                {
                    // Fire casts add a second effect 500 ms after the cell's own effect. It is
                    // chosen uniformly from the type's random world animations, which must be
                    // registered for that type.
                    long randomAt = at + ToStopwatchTicks(500);
                    Animation[] randomEffects = catalog._randomWorldAnimations[type];
                    catalog.Add(randomEffects[Random.Shared.Next(randomEffects.Length)], EffectAnchor.Location, 0, location, default, randomAt);
                }
            }
        }
    }

    /// <summary>
    /// Identifies an effect by its magic type, object and cell.
    /// </summary>
    private readonly record struct EffectKey(
        MagicType Magic,
        long ObjectId,
        Point Location);

    /// <summary>
    /// A meteor target that is waiting to resolve. It records the object, the cell, the casting
    /// object for the caster checks and an expiry tick.
    /// </summary>
    private readonly record struct PendingMir3MeteorTarget(
        long ObjectId,
        Point Location,
        long SourceObjectId,
        long ExpiresAt);

    private sealed class MiningLoadScope
    {
        public string dataDirectory;
        public MagicEffectCatalog catalog;

        /// <summary>
        /// Both library paths are resolved under the profile's library directory. The impacts and
        /// rubble are then keyed by profile, so each profile can be loaded once.
        /// </summary>
        internal void LoadMining(MirProfile profile, string impactLibrary, int impactStart, int directionStride, string rubbleLibrary, int rubbleStart)
        {
            string libraryDirectory = MapAssetPaths.GetLibraryDirectory(dataDirectory, profile);
            string impactPath = Path.Combine(libraryDirectory, impactLibrary);
            string rubblePath = Path.Combine(libraryDirectory, rubbleLibrary);

            foreach (MapDirection direction in Enum.GetValues<MapDirection>())
            {
                // The impact frames for each direction start at a stride offset. With impactStart
                // 100 and stride 10, direction value 2 starts at image 110 + 10, which is 120.
                catalog._miningImpacts.Add(
                    (profile, direction),
                    new Animation(
                        new AnimationFrameSource(
                            catalog._textures,
                            impactPath,
                            impactStart + (byte)direction * directionStride,
                            3,
                            sparse: false),
                        3,
                        300));
            }

            // Five rubble stages take consecutive single images from rubbleStart to rubbleStart +
            // 4, and each is alpha blended.
            catalog._miningRubbleStages.Add(
                profile,
                Enumerable.Range(0, 5)
                    .Select(stage => new Animation(
                        new AnimationFrameSource(
                            catalog._textures,
                            rubblePath,
                            rubbleStart + stage,
                            1,
                            sparse: false),
                        1,
                        100,
                        Blend: TextureBlend.Alpha))
                    .ToArray());
        }
    }

    /// <summary>
    /// An active repulse field, with its centre cell, an expiry tick and the tick of its next
    /// spike.
    /// </summary>
    private sealed record DragonRepulseField(
        Point Centre,
        long ExpiresAt,
        long NextSpikeAt);

    /// <summary>
    /// An audio cue that is held until its due tick.
    /// </summary>
    private sealed record PendingAudioCue(
        RuntimeAudio Audio,
        long DueAt);
}
