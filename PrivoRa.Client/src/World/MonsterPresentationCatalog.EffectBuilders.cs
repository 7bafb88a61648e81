/*
 * Builds presentation records for Mir3 monsters: body animation tables, death effects and action
 * overlays. The magic-based builders read an effect from Mir3MagicPresentationData. They throw
 * InvalidDataException when its metadata breaks the rules they check, and take blend and opacity
 * from Mir3MagicPresentationRules. The other builders wrap frame numbers passed in by the caller,
 * supplying fixed defaults for blend, opacity and stride.
 */
using System.IO;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal static partial class MonsterPresentationCatalog
{
    /// <summary>
    /// Pins the second constructor argument to 0, the slot OffsetDeathEffect fills with an image
    /// offset, so frames are read from the given library at startIndex as passed. Blend and opacity
    /// default to ScaledAdditive and 0.70, the same pair ActionEffectLayout hard-codes.
    /// </summary>
    internal static MonsterDeathEffectPresentation DeathEffect(MirImageLibrary library, int startIndex, int frameCount,
        int directionStride, TextureBlend blend = TextureBlend.ScaledAdditive, float opacity = 0.70f,
        int frameMilliseconds = 100) => new(library, 0,
            new MonsterAnimationLayout(startIndex, frameCount, directionStride, frameMilliseconds), blend, opacity);

    /// <summary>
    /// Attack1, Spell and Attack2 share the block at 160. Dead at 329 is the final Die frame,
    /// 320 + 10 - 1, held for 1000 ms.
    /// </summary>
    internal static MonsterPresentation StandardMir3Monster(Mir3MonsterImage image, MirImageLibrary library, int imageOffset,
        MonsterDeathEffectPresentation? deathEffect = null,
        MonsterActionEffectPresentation? actionEffect = null) =>
        new(new MonsterPresentationKey(MirProfile.Mir3, (ushort)image),
            library, imageOffset, TextureEffect.None, MonsterShadowPresentation.Rectangular,
            new Dictionary<MonsterSpriteAction, MonsterAnimationLayout>
            {
                [MonsterSpriteAction.Standing] = new(0, 4, 10, 500, true),
                [MonsterSpriteAction.Walking] = new(80, 6, 10, 100, true),
                [MonsterSpriteAction.Attack1] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Spell] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Attack2] = new(160, 6, 10, 100),
                [MonsterSpriteAction.Struck] = new(240, 2, 10, 100),
                [MonsterSpriteAction.Die] = new(320, 10, 10, 100),
                [MonsterSpriteAction.Dead] = new(329, 1, 10, 1000, true)
            },
            deathEffect: deathEffect, actionEffect: actionEffect);

    /// <summary>
    /// Reuses a body animation table as an overlay table. The with-expression copies each layout
    /// and changes only StartIndex, so frame count, stride, timing and looping carry over
    /// unchanged.
    /// </summary>
    private static MonsterActionEffectPresentation OffsetActionEffects(int indexOffset,
        IReadOnlyDictionary<MonsterSpriteAction, MonsterAnimationLayout> animations)
    {
        var layouts = new Dictionary<MonsterSpriteAction, MonsterActionEffectLayout>();
        // Die is left out, so the resulting action effects never cover death. Each kept layout is
        // shifted into the MonsterEffect library. For example, Walking at 80 with an offset of
        // 1000 starts at 1080.
        foreach (var (action, animation) in animations)
            if (action is not MonsterSpriteAction.Die)
                layouts[action] = new MonsterActionEffectLayout(animation with
                {
                    StartIndex = animation.StartIndex + indexOffset
                });
        // Every layout built here gets the MonMagic library and an empty integer set, whatever
        // table was passed in.
        return new MonsterActionEffectPresentation(MirImageLibrary.MonMagic, layouts, new HashSet<int>());
    }

    /// <summary>
    /// Only Colour and Light are set by name, so blend and opacity come from the record's own
    /// defaults rather than the ScaledAdditive and 0.70 defaults of DeathEffect.
    /// </summary>
    internal static MonsterDeathEffectPresentation LitDeathEffect(MirImageLibrary library, int startIndex, int frameCount,
        int directionStride, int frameMilliseconds, MonsterEffectLight? light = null, Color4? colour = null) => new(
            library, 0,
            new MonsterAnimationLayout(startIndex, frameCount, directionStride, frameMilliseconds), Colour: colour,
            Light: light);

    internal static MonsterActionEffectLayout ActionEffectLayout(int startIndex, int frameCount, int directionStride,
        int frameMilliseconds, MonsterEffectLight? light = null,
        int actionFrameOffset = 0, Color4? colour = null) => new(
            new MonsterAnimationLayout(startIndex, frameCount, directionStride, frameMilliseconds),
            TextureBlend.ScaledAdditive, 0.70f, Colour: colour,
            Light: light, ActionFrameOffset: actionFrameOffset);

    internal static MonsterActionEffectLayout MagicActionEffect(Mir3MagicPresentationSection section, int effectId,
        int imageFileNumber, bool directional)
    {
        var effect = Mir3MagicPresentationData.Get(section, effectId);
        // The image file must match imageFileNumber and every playback flag must be zero; any
        // other value throws instead of being ignored.
        if (effect.ImageFileNumber != imageFileNumber || effect.DirectionDefinition != 0 || effect.Repeat != 0 ||
            effect.Fixed != 0 || effect.ShowLight != 0 || effect.UseTarget != 0 || effect.UnknownPlaybackFlag != 0)
            throw new InvalidDataException(
                $"MInfo {section} effect {effectId} does not match the monster action-overlay contract.");
        // A directional effect gets a stride of 10 and a non-directional one gets 0, so the
        // caller's flag alone decides the stride.
        return new MonsterActionEffectLayout(
            new MonsterAnimationLayout(effect.StartFrame, effect.FrameCount, directional ? 10 : 0,
                effect.FrameDelayMilliseconds),
            Mir3MagicPresentationRules.GetBlend(effect),
            Mir3MagicPresentationRules.GetOpacity(effect), effect.EffectColour);
    }

    /// <summary>
    /// Only the animation is given: stride 10 and 100 ms per frame, with blend and opacity left to
    /// the layout constructor's defaults.
    /// </summary>
    internal static MonsterActionEffectLayout AdditiveActionEffect(int startIndex, int frameCount) => new(
        new MonsterAnimationLayout(startIndex, frameCount, 10, 100));

    /// <summary>
    /// Passes a null library and only an offset, unlike the other death builders, which pass a
    /// library and an offset of 0.
    /// </summary>
    internal static MonsterDeathEffectPresentation OffsetDeathEffect(int imageOffset, MonsterAnimationLayout animation) =>
        new(null, imageOffset, animation);

    internal static MonsterDeathEffectPresentation MagicDeathEffect(Mir3MagicPresentationSection section, int effectId,
        int? authoredFrameCount = null)
    {
        var effect = Mir3MagicPresentationData.Get(section, effectId);
        // Unlike MagicActionEffect, this does not check the image file number; the library is
        // instead derived from it below.
        if (effect.DirectionDefinition != 0 || effect.Repeat != 0 || effect.Fixed != 0 || effect.ShowLight != 0 ||
            effect.UseTarget != 0 || effect.UnknownPlaybackFlag != 0)
            throw new InvalidDataException(
                $"MInfo {section} effect {effectId} uses playback metadata unsupported by monster death effects.");
        // A null authoredFrameCount passes, because lifted comparisons with null are false.
        // Otherwise it must lie between 1 and effect.FrameCount. With FrameCount 10, a value of 6
        // is accepted, while 0 or 12 throws.
        if (authoredFrameCount <= 0 || authoredFrameCount > effect.FrameCount)
            throw new InvalidDataException(
                $"MInfo {section} effect {effectId} has an invalid authored frame count.");
        // Uses a direction stride of 0, the same as MagicActionEffect for non-directional effects.
        return new MonsterDeathEffectPresentation(
            MirImageLibraries.FromName(Mir3MagicPresentationRules.GetLibraryName(effect.ImageFileNumber)),
            0,
            new MonsterAnimationLayout(effect.StartFrame, effect.FrameCount, 0, effect.FrameDelayMilliseconds),
            Mir3MagicPresentationRules.GetBlend(effect), Mir3MagicPresentationRules.GetOpacity(effect),
            effect.EffectColour, AuthoredFrameCount: authoredFrameCount);
    }
}
