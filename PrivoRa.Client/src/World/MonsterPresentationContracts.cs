using System.Numerics;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Identifies the exact monster artwork selected for one profile, image number, and presentation form.
/// </summary>
internal readonly record struct MonsterPresentationKey(
    MirProfile Profile,
    ushort Image,
    MonsterForm Form = MonsterForm.Normal);

/// <summary>
/// Describes one monster-relative animation subsequence derived from authored action lengths.
/// </summary>
internal readonly record struct MonsterAnimationLayout(
    int StartIndex,
    int FrameCount,
    int DirectionStride,
    int FrameMilliseconds,
    bool Loop = false,
    int DirectionCount = 8,
    bool Reversed = false)
{
    /// <summary>
    /// Computes the absolute image-library index for one facing and playback frame.
    /// </summary>
    public int GetImageIndex(int imageOffset, MapDirection direction, int frame)
    {
        if ((byte)direction >= 8)
            throw new ArgumentOutOfRangeException(nameof(direction));

        // The unsigned cast rejects negative frames with the same comparison; a FrameCount of zero
        // or less rejects every frame.
        if ((uint)frame >= FrameCount)
            throw new ArgumentOutOfRangeException(nameof(frame));

        // Checked before the modulo below so a zero count cannot divide by zero.
        if (DirectionCount is < 1 or > 8)
            throw new InvalidDataException("The monster animation direction count is invalid.");

        // Facings beyond DirectionCount wrap back, so a single-direction layout always uses
        // direction index 0 and a four-direction layout reuses the first four blocks.
        int directionIndex = (byte)direction % DirectionCount;
        // Reversed playback counts down from the last authored frame, so frame 0 maps to step
        // FrameCount - 1.
        int frameStep = Reversed ? FrameCount - 1 - frame : frame;
        // Example: StartIndex 80, DirectionStride 10, east facing (2), frame 3 with imageOffset
        // 1000 gives 1000 + 80 + 20 + 3 = 1103; checked arithmetic throws on overflow instead of
        // wrapping to a wrong index.
        return checked(imageOffset + StartIndex + directionIndex * DirectionStride + frameStep);
    }
}

/// <summary>
/// Describes one optional glowing effect frame drawn immediately before a death burst.
/// </summary>
internal readonly record struct MonsterDeathEffectPresentation(
    MirImageLibrary? Library,
    int ImageOffset,
    MonsterAnimationLayout Animation,
    TextureBlend Blend = TextureBlend.ScaledAdditive,
    float Opacity = 0.7f,
    Color4? Colour = null,
    MonsterEffectLight? Light = null,
    int? AuthoredFrameCount = null);

/// <summary>
/// Identifies the exact glowing frame resolved for one animation frame.
/// </summary>
internal readonly record struct MonsterDeathEffectFrame(
    GraphicsTexture Texture,
    TextureBlend Blend,
    float Opacity,
    Color4? Colour);

/// <summary>
/// Describes one optional looping glow or colour effect drawn above a living monster sprite.
/// </summary>
internal readonly record struct MonsterAmbientEffectPresentation(
    MirImageLibrary Library,
    int ImageOffset,
    MonsterAnimationLayout Animation,
    TextureBlend Blend,
    float Opacity,
    Color4? Colour);
