/*
 * Maps a Mir2 armour shape or a Mir3 image number to the image range and opacity of its paper-doll
 * effect, and turns a tick into an image index inside that range. Both selectors return null when
 * the input has no effect, so callers get nothing to draw.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal readonly record struct PaperDollArmourEffectPresentation(
    int StartIndex,
    int FrameCount,
    float Opacity)
{
    /// <summary>
    /// The tick wraps into 0..FrameCount-1 and is offset from StartIndex: with StartIndex 400,
    /// FrameCount 15 and tick 32, the result is 400 + 2 = 402. Every presentation the selectors
    /// build has a FrameCount of at least 1, which the modulo needs.
    /// </summary>
    public int GetImageIndex(long tick)
        => StartIndex + (int)(tick % FrameCount);

    /// <summary>
    /// Only shapes 9 and 10 have an effect, and each is a single, fully opaque image. The gender's
    /// byte value picks one of two adjacent images, so shape 10 with a gender byte of 1 gives 1205.
    /// </summary>
    public static PaperDollArmourEffectPresentation? SelectMir2(
        int shape,
        CharacterGender gender) => shape switch
        {
            9 => new PaperDollArmourEffectPresentation(1202 + (byte)gender, 1, 1F),
            10 => new PaperDollArmourEffectPresentation(1204 + (byte)gender, 1, 1F),
            _ => null,
        };

    /// <summary>
    /// Image numbers come in pairs 10 apart, such as 962 and 972, whose start indices sit 20 apart.
    /// Every entry uses 0.8 opacity. Animated entries run 10, 13 or 15 frames, and the rest show
    /// one still image.
    /// </summary>
    public static PaperDollArmourEffectPresentation? SelectMir3(int image) => image switch
    {
        962 => new PaperDollArmourEffectPresentation(1700, 10, 0.8F),
        972 => new PaperDollArmourEffectPresentation(1720, 10, 0.8F),
        963 => new PaperDollArmourEffectPresentation(400, 15, 0.8F),
        973 => new PaperDollArmourEffectPresentation(420, 15, 0.8F),
        964 => new PaperDollArmourEffectPresentation(300, 15, 0.8F),
        974 => new PaperDollArmourEffectPresentation(320, 15, 0.8F),
        965 => new PaperDollArmourEffectPresentation(200, 15, 0.8F),
        975 => new PaperDollArmourEffectPresentation(220, 15, 0.8F),
        2007 => new PaperDollArmourEffectPresentation(500, 13, 0.8F),
        2017 => new PaperDollArmourEffectPresentation(520, 13, 0.8F),
        942 => new PaperDollArmourEffectPresentation(700, 1, 0.8F),
        952 => new PaperDollArmourEffectPresentation(720, 1, 0.8F),
        961 => new PaperDollArmourEffectPresentation(1600, 1, 0.8F),
        971 => new PaperDollArmourEffectPresentation(1620, 1, 0.8F),
        982 => new PaperDollArmourEffectPresentation(800, 1, 0.8F),
        992 => new PaperDollArmourEffectPresentation(820, 1, 0.8F),
        983 => new PaperDollArmourEffectPresentation(1200, 1, 0.8F),
        993 => new PaperDollArmourEffectPresentation(1220, 1, 0.8F),
        984 => new PaperDollArmourEffectPresentation(1100, 1, 0.8F),
        994 => new PaperDollArmourEffectPresentation(1120, 1, 0.8F),
        1022 => new PaperDollArmourEffectPresentation(900, 1, 0.8F),
        1032 => new PaperDollArmourEffectPresentation(920, 1, 0.8F),
        1023 => new PaperDollArmourEffectPresentation(1300, 1, 0.8F),
        1033 => new PaperDollArmourEffectPresentation(1320, 1, 0.8F),
        1002 => new PaperDollArmourEffectPresentation(1000, 1, 0.8F),
        1012 => new PaperDollArmourEffectPresentation(1020, 1, 0.8F),
        1003 => new PaperDollArmourEffectPresentation(1400, 1, 0.8F),
        1013 => new PaperDollArmourEffectPresentation(1420, 1, 0.8F),
        _ => null,
    };
}
