/*
 * Holds one monster's fixed rendering settings: its image library and offset, shadow, per-action
 * animation layouts, draw offset and optional death, ambient, action and triggered effects.
 * Callers fetch an action's animation, which falls back to Standing, and ask whether that action
 * needs direct world composition. That answer depends on the blend modes of the ambient effect and
 * of the primary and secondary action effects for that action.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

/// <summary>
/// Drawing settings for one triggered effect; DirectionCount is 8 unless a caller passes another
/// value.
/// </summary>
internal readonly record struct MonsterTriggeredEffectPresentation(
    MonsterTriggeredEffectRole Role,
    MirImageLibrary Library,
    MonsterAnimationLayout Animation,
    TextureBlend Blend,
    float Opacity,
    Vortice.Mathematics.Color4? Colour = null,
    int DirectionCount = 8);

internal sealed class MonsterPresentation
{
    public MonsterPresentation(
        MonsterPresentationKey key,
        MirImageLibrary library,
        int imageOffset,
        TextureEffect effect,
        MonsterShadowPresentation shadowPresentation,
        IReadOnlyDictionary<MonsterSpriteAction, MonsterAnimationLayout> animations,
        MonsterDeathEffectPresentation? deathEffect = null,
        MonsterAmbientEffectPresentation? ambientEffect = null,
        MonsterActionEffectPresentation? actionEffect = null,
        MonsterActionEffectPresentation? secondaryActionEffect = null,
        Point? drawOffset = null,
        IReadOnlyList<MonsterTriggeredEffectPresentation>? triggeredEffects = null)
    {
        Key = key;
        Library = library;
        ImageOffset = imageOffset;
        Effect = effect;
        ShadowPresentation = shadowPresentation;
        Animations = animations;
        DeathEffect = deathEffect;
        AmbientEffect = ambientEffect;
        ActionEffect = actionEffect;
        SecondaryActionEffect = secondaryActionEffect;
        // Null optional arguments become Point.Empty and an empty list, so readers of DrawOffset
        // and TriggeredEffects never need a null check.
        DrawOffset = drawOffset ?? Point.Empty;
        TriggeredEffects = triggeredEffects ??
            Array.Empty<MonsterTriggeredEffectPresentation>();
    }

    public MonsterPresentationKey Key { get; }
    public MirImageLibrary Library { get; }
    public int ImageOffset { get; }
    public TextureEffect Effect { get; }
    public MonsterShadowPresentation ShadowPresentation { get; }
    public IReadOnlyDictionary<MonsterSpriteAction, MonsterAnimationLayout> Animations { get; }
    public MonsterDeathEffectPresentation? DeathEffect { get; }
    public MonsterAmbientEffectPresentation? AmbientEffect { get; }
    public MonsterActionEffectPresentation? ActionEffect { get; }
    public MonsterActionEffectPresentation? SecondaryActionEffect { get; }
    public Point DrawOffset { get; }
    public IReadOnlyList<MonsterTriggeredEffectPresentation> TriggeredEffects { get; }

    /// <summary>
    /// If the action has no layout, the Standing layout is used; if Standing is also absent, the
    /// indexer throws KeyNotFoundException.
    /// </summary>
    public MonsterAnimationLayout GetAnimation(MonsterSpriteAction action)
    {
        return Animations.TryGetValue(action, out MonsterAnimationLayout layout)
            ? layout
            : Animations[MonsterSpriteAction.Standing];
    }

    /// <summary>
    /// The ambient effect counts for every action, while action effects count only for the asked
    /// action; death and triggered effects are not consulted.
    /// </summary>
    public bool RequiresDirectWorldComposition(MonsterSpriteAction action)
    {
        if (AmbientEffect is { } ambient &&
            RequiresDestinationBlend(ambient.Blend))
            return true;

        // With no ActionEffect the chained call yields null, and comparing with true makes that
        // false, so the check falls through.
        if (ActionEffect?.Actions.TryGetValue(
                action,
                out MonsterActionEffectLayout layout) == true &&
            RequiresDestinationBlend(layout.Blend))
            return true;

        return SecondaryActionEffect?.Actions.TryGetValue(
            action,
            out MonsterActionEffectLayout secondaryLayout) == true &&
            RequiresDestinationBlend(secondaryLayout.Blend);
    }

    private static bool RequiresDestinationBlend(TextureBlend blend)
    {
        // Additive, subtractive and light modes return true, and opaque and alpha modes return
        // false; any other value throws, so each new blend mode must be listed here.
        return blend switch
        {
            TextureBlend.Additive or
                TextureBlend.ScaledAdditive or
                TextureBlend.Subtractive or
                TextureBlend.LightContribution or
                TextureBlend.LightMap => true,
            TextureBlend.Opaque or
                TextureBlend.Alpha or
                TextureBlend.PremultipliedAlpha => false,
            _ => throw new ArgumentOutOfRangeException(nameof(blend))
        };
    }
}
