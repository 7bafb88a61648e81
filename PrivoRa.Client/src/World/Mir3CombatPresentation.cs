/*
 * Lists the non-projectile combat styles and gives each one a start frame index, a frame count and
 * a per-frame duration in milliseconds, through three separate lookups that are meant to be called
 * with the same style. None and any value not listed throw ArgumentOutOfRangeException in all
 * three lookups. For example, Combat5 plays 10 frames from index 880 at 60 ms each, which takes
 * 600 ms.
 */
namespace PrivoRa.Client.World;

/// <summary>
/// 从 3.0 Magic 表沉淀中列出的 .GL1 非投射体战斗表现。
/// </summary>
internal static class Mir3CombatPresentation
{
    /// <summary>没有原版 Combat++/Combat++a 覆盖此接触点。</summary>
    public const int None = 0;
    public const int Combat1 = 1;
    public const int Combat2 = 2;
    public const int Combat3 = 3;
    public const int Combat4 = 4;
    public const int Combat5 = 5;
    public const int Combat6 = 6;
    public const int Combat7 = 7;
    public const int Combat8 = 8;
    public const int Combat9 = 9;
    public const int Combat10 = 10;
    public const int Combat11 = 11;
    public const int Combat12 = 12;
    public const int Combat13 = 13;
    public const int Combat14 = 14;
    public const int Combat15 = 15;
    /// <summary>
    /// These three values sit apart from the Combat numbers and name the stages of one effect: the
    /// main run, a middle stage and an end stage.
    /// </summary>
    public const int DragonRepulse = 100;
    public const int DragonRepulseMiddle = 101;
    public const int DragonRepulseEnd = 102;

    /// <summary>
    /// Combat1 to Combat13 start 80 apart from 560. Combat15 starts lower, at 400. Combat14 and
    /// DragonRepulse share 1600.
    /// </summary>
    public static int GetStartIndex(int style) => style switch
    {
        Combat1 => 560,
        Combat2 => 640,
        Combat3 => 720,
        Combat4 => 800,
        Combat5 => 880,
        Combat6 => 960,
        Combat7 => 1040,
        Combat8 => 1120,
        Combat9 => 1200,
        Combat10 => 1280,
        Combat11 => 1360,
        Combat12 => 1440,
        Combat13 => 1520,
        Combat14 or DragonRepulse => 1600,
        DragonRepulseMiddle => 1605,
        DragonRepulseEnd => 1606,
        Combat15 => 400,
        _ => throw new ArgumentOutOfRangeException(nameof(style)),
    };

    /// <summary>
    /// The length of a style is this count times GetFrameMilliseconds. For example, Combat8 runs 6
    /// × 50 = 300 ms, and DragonRepulseMiddle holds its single frame for 1000 ms.
    /// </summary>
    public static int GetFrameCount(int style) => style switch
    {
        Combat1 or Combat2 => 5,
        Combat3 or Combat4 or Combat8 => 6,
        Combat5 or Combat6 or Combat7 => 10,
        Combat9 or Combat10 or Combat11 or Combat12 => 10,
        Combat13 or DragonRepulse => 6,
        DragonRepulseMiddle => 1,
        DragonRepulseEnd => 2,
        Combat14 => 8,
        Combat15 => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(style)),
    };

    public static int GetFrameMilliseconds(int style) => style switch
    {
        Combat1 or Combat2 => 120,
        Combat3 or Combat4 => 100,
        Combat5 or Combat6 => 60,
        Combat7 => 100,
        Combat8 => 50,
        Combat9 or Combat13 or Combat14 or DragonRepulse => 100,
        DragonRepulseMiddle => 1000,
        DragonRepulseEnd => 100,
        Combat10 or Combat11 or Combat12 => 60,
        Combat15 => 200,
        _ => throw new ArgumentOutOfRangeException(nameof(style)),
    };
}
