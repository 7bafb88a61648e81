/*
 * Holds one magic effect's playback and lighting settings as an immutable value, and derives its
 * frame count, total duration and colours from those integer fields.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using PrivoRa.AssetLibrary;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal readonly record struct Mir3MagicPresentationDefinition(
    int StartFrame,
    int EndFrame,
    int FrameDelayMilliseconds,
    int ImageFileNumber,
    int EffectId,
    int SmallLightSize,
    int LargeLightSize,
    int SmallLightRed,
    int SmallLightGreen,
    int SmallLightBlue,
    int LargeLightRed,
    int LargeLightGreen,
    int LargeLightBlue,
    int EffectRed,
    int EffectGreen,
    int EffectBlue,
    int BlendKind,
    int Opacity,
    int DirectionDefinition,
    int Repeat,
    int Fixed,
    int ShowLight,
    int UseTarget,
    int UnknownPlaybackFlag)
{
    /// <summary>
    /// EndFrame is exclusive, so StartFrame 10 and EndFrame 16 give 6 frames.
    /// </summary>
    public int FrameCount => EndFrame - StartFrame;

    /// <summary>
    /// With 6 frames at 100 ms this is 600; an overflowing product throws OverflowException.
    /// </summary>
    public int DurationMilliseconds => checked(FrameCount * FrameDelayMilliseconds);

    public Color4 SmallLightColour => Colour(SmallLightRed, SmallLightGreen, SmallLightBlue);

    public Color4 LargeLightColour => Colour(LargeLightRed, LargeLightGreen, LargeLightBlue);

    public Color4 EffectColour => Colour(EffectRed, EffectGreen, EffectBlue);

    /// <summary>
    /// Each channel is divided by 255 with opaque alpha, so 128 becomes about 0.502; values are not
    /// clamped.
    /// </summary>
    private static Color4 Colour(int red, int green, int blue) =>
        new(red / 255f, green / 255f, blue / 255f, 1f);
}
