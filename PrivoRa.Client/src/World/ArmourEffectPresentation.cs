/*
 * Maps a character's armour to the sprite library and frame range of its glow effect, for both
 * sprite formats.
 */
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal readonly record struct Mir2ArmourEffectPresentation(String Library, Int32 Offset) {
    public static Mir2ArmourEffectPresentation? Select(CharacterAppearance appearance, Boolean mounted) {
        if (appearance.ArmourShape is not (9 or 10)) return null;
        Boolean killer = appearance.Class == CharacterClass.Assassin && !mounted;
        var frames = killer ? 728 : 1112;
        // Each shape holds a male block followed by a female block. Shape 10, female, not an
        // assassin: 1*1112*2 + 1112 = 3336.
        return new(killer ? "HumEffect_Killer" : "HumEffect", (appearance.ArmourShape - 9) * frames * 2 + (appearance.Gender == CharacterGender.Female ? frames : 0));
    }
}

internal readonly record struct Mir3ArmourEffectPresentation(Int32 StartIndex, Int32 FrameCount, Int32 DirectionStride, Single Opacity) {
    public static Mir3ArmourEffectPresentation? Select(Int32 armourImage) => armourImage switch {
        962 or 972 => new(820, 13, 0, .7f),
        963 or 973 => new(400, 15, 20, 1f),
        964 or 974 => new(200, 15, 20, 1f),
        965 or 975 => new(0, 15, 20, 1f),
        2007 or 2017 => new(600, 13, 20, 1f),
        _ => null,
    };
    /// <summary>
    /// For example, entry 963 facing a direction of value 2 at frame 5 gives 400 + 40 + 5 = 445.
    /// </summary>
    public Int32 GetImageIndex(MapDirection direction, Int32 frame) => StartIndex + (Int32)direction * DirectionStride + frame;
    /// <summary>
    /// Entries with zero stride never draw behind. The others draw behind when the character faces
    /// downward.
    /// </summary>
    public Boolean DrawBehind(MapDirection direction) => DirectionStride != 0 && direction is MapDirection.DownRight or MapDirection.Down or MapDirection.DownLeft;
    public static Boolean IsVisible(CharacterSpriteAction action) => action is not (CharacterSpriteAction.CreepStanding or CharacterSpriteAction.CreepWalking);
}
