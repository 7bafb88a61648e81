/*
 * Defines the private nested types the magic effect catalog uses to describe animations: light
 * ranges, frame sources that read textures from a shared cache, a mapping from image file numbers
 * to effect image libraries, and the record for an effect that is playing. AnimationFrameSource
 * covers a contiguous run of frames. Request asks the cache for each of those frames, and Frames
 * later yields only the ones the cache returns. Mir3ImageLibraries.Get turns a file number into a
 * library and its name, and throws for numbers it does not map or for optional libraries that were
 * not supplied.
 */
using PrivoRa.Client.Graphics;
using System.Drawing;
using System.IO;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

// Magic/spell animation definitions, caching and active visuals.
internal sealed partial class MagicEffectCatalog : IDisposable
{
    private readonly record struct AnimationLight(
        int StartLevel,
        int EndLevel,
        Color4 StartColour,
        Color4 EndColour);

    private sealed partial record Animation;

    /// <summary>
    /// Frame numbers passed in are relative to start, so with start 100, GetFrame(3) reads image
    /// 103 from path.
    /// </summary>
    private sealed class AnimationFrameSource
    {
        private MagicTextureCache cache;
        private string path;
        private int start;
        private int count;
        private bool sparse;

        public AnimationFrameSource(MagicTextureCache cache, string path, int start, int count, bool sparse = false)
        {
            this.cache = cache;
            this.path = path;
            this.start = start;
            this.count = count;
            this.sparse = sparse;
        }

        /// <summary>
        /// The returned textures are discarded; the loop only makes the cache look up every frame
        /// in the run ahead of drawing.
        /// </summary>
        public void Request()
        {
            for (var offset = 0; offset < count; offset++)
            {
                _ = cache.GetFrame(path, start + offset, sparse);
            }
        }

        public GraphicsTexture? GetFrame(int frame) => cache.GetFrame(path, start + frame, sparse);

        /// <summary>
        /// Frames whose lookup returns null are skipped, so fewer than count textures may be
        /// yielded.
        /// </summary>
        public IEnumerable<GraphicsTexture> Frames()
        {
            for (var frame = 0; frame < count; frame++)
            {
                if (GetFrame(frame) is { } image)
                {
                    yield return image;
                }
            }
        }
    }

    private sealed record EffectImageLibrary(string Path);

    /// <summary>
    /// Magic and MagicEx must be given to the constructor; the init-only libraries stay null unless
    /// set.
    /// </summary>
    private sealed record Mir3ImageLibraries(
        EffectImageLibrary Magic,
        EffectImageLibrary MagicEx,
        EffectImageLibrary? MagicEx2,
        EffectImageLibrary? MagicEx3)
    {
        public EffectImageLibrary? MagicEx4 { get; init; }
        public EffectImageLibrary? MonMagic { get; init; }
        public EffectImageLibrary? MonMagicEx { get; init; }
        public EffectImageLibrary? MonMagicEx2 { get; init; }
        public EffectImageLibrary? MonMagicEx3 { get; init; }
        public EffectImageLibrary? MonMagicEx4 { get; init; }
        public EffectImageLibrary? MonMagicEx5 { get; init; }
        public EffectImageLibrary? MonMagicEx8 { get; init; }

        /// <summary>
        /// A listed number whose library goes through Require throws InvalidOperationException when
        /// that library is null; for example, 138 with no MonMagicEx throws. Any number not listed
        /// throws InvalidDataException.
        /// </summary>
        public (EffectImageLibrary Library, string Name) Get(int imageFileNumber)
        {
            var library = imageFileNumber switch
            {
                81 => Magic,
                137 => MagicEx,
                138 => Require(MonMagicEx, "MonMagicEx"),
                140 => Require(MonMagicEx2, "MonMagicEx2"),
                143 => Require(MonMagicEx3, "MonMagicEx3"),
                148 => Require(MonMagicEx4, "MonMagicEx4"),
                158 => Require(MonMagicEx5, "MonMagicEx5"),
                149 => MagicEx2,
                157 => MagicEx3,
                197 => Require(MagicEx4, "MagicEx4"),
                129 => Require(MonMagic, "MonMagic"),
                183 => Require(MonMagicEx8, "MonMagicEx8"),
                _ => throw new InvalidDataException(
                    $"MInfo image file {imageFileNumber} has no runtime Magic library mapping.")
            };
            return (library, Mir3MagicPresentationRules.GetLibraryName(imageFileNumber));
        }

        private static EffectImageLibrary Require(EffectImageLibrary? library, string name)
        {
            return library ?? throw new InvalidOperationException($"{name} is required by the selected Mir 3 presentation.");
        }
    }

    private sealed partial record ActiveEffect(
        Animation Animation,
        EffectAnchor Anchor,
        long TargetObjectId,
        Point TargetLocation,
        Point OriginLocation,
        long StartedAt,
        int PlaybackDurationMilliseconds,
        long ExpiresAt,
        bool Loop,
        bool ContinueProjectile,
        EffectKey? Key,
        bool DrawAtWorldRow = false);
}
