/*
 * Plain data records for monster action effects: a presentation pairs an image library with
 * per-action layouts and a set of missing image indices, and frame records carry the texture,
 * blend, opacity and optional tint for one draw.
 */
using System.Collections.Generic;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed record MonsterActionEffectPresentation(
    MirImageLibrary Library,
    IReadOnlyDictionary<MonsterSpriteAction, MonsterActionEffectLayout> Actions,
    IReadOnlySet<int> MissingImageIndices);

internal readonly record struct MonsterEffectLight(int StartLevel, int EndLevel, Color4 StartColour, Color4 EndColour);

/// <summary>
/// Unless overridden, a layout draws with scaled additive blending at 0.7 opacity, with no tint, no
/// light and a zero frame offset.
/// </summary>
internal readonly record struct MonsterActionEffectLayout(
    MonsterAnimationLayout Animation,
    TextureBlend Blend = TextureBlend.ScaledAdditive,
    float Opacity = 0.7f,
    Color4? Colour = null,
    MonsterEffectLight? Light = null,
    int ActionFrameOffset = 0);

internal readonly record struct MonsterActionEffectFrame(
    GraphicsTexture Texture,
    TextureBlend Blend,
    float Opacity,
    Color4? Colour);

/// <summary>
/// Same fields as the action frame, kept as a separate type so the two cannot be mixed up.
/// </summary>
internal readonly record struct MonsterAmbientEffectFrame(
    GraphicsTexture Texture,
    TextureBlend Blend,
    float Opacity,
    Color4? Colour);
